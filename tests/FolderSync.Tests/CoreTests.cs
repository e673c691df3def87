/*
 * Tests for the FolderSync.Core rules: how two folders are compared in each mode, how mirror
 * copies are planned and carried out, where overwritten files go and how undo brings them back,
 * exclude patterns, path helpers, file copy with cancellation, and CSV quoting. Each test builds
 * its files in a Sandbox temporary tree. Sandbox.Write stamps every file with one fixed default
 * time, so only files written with Other differ by date.
 */
using FolderSync.Core;

namespace FolderSync.Tests;

/// <summary>The library rules the jobs rest on.</summary>
public class CoreTests
{
    /// <summary>
    /// A UTC write time that differs from Sandbox.Write's default, so a file written with it
    /// differs from its twin only by date.
    /// </summary>
    private static readonly DateTime Other = new(2021, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// In each row, the last two values are the statuses expected for a same-content file with
    /// another date and for a same-size, same-date file with other content: Fast goes by date,
    /// Smart reports both as Identical, and only Exact reads content.
    /// </summary>
    [Theory]
    [InlineData(CompareMode.Fast, ItemStatus.Different, ItemStatus.Identical)]
    [InlineData(CompareMode.Smart, ItemStatus.Identical, ItemStatus.Identical)]
    [InlineData(CompareMode.Exact, ItemStatus.Identical, ItemStatus.Different)]
    public async Task ClassifiesEachItemByMode(CompareMode mode, ItemStatus otherDateSameContent, ItemStatus sameDateOtherContent)
    {
        // Each pair isolates one difference: size (1 vs 2 bytes), date only, content only (3 bytes
        // each, same date), a folder and a file present on one side only, and "kind", which is a
        // file on the left and a folder on the right.
        using var s = new Sandbox();
        s.Write("L/same.txt", "same"); s.Write("R/same.txt", "same");
        s.Write("L/size.txt", "1"); s.Write("R/size.txt", "22");
        s.Write("L/date.txt", "abc"); s.Write("R/date.txt", "abc", Other);
        s.Write("L/content.txt", "abc"); s.Write("R/content.txt", "xyz");
        s.Write("L/dir/left.txt", "l");
        s.Write("R/right.txt", "r");
        s.Write("L/kind", "file"); Directory.CreateDirectory(s.P("R/kind"));

        var result = await FolderComparer.CompareAsync(s.P("L"), s.P("R"), mode, ExcludeFilter.None, 2, new OperationProgress(), default);
        // The root is left out by its null Parent, and the remaining nodes are keyed by relative
        // path.
        var status = result.Root.SelfAndDescendants().Where(n => n.Parent != null).ToDictionary(n => n.RelativePath, n => n.Status);

        Assert.Equal(ItemStatus.Identical, status["same.txt"]);
        Assert.Equal(ItemStatus.Different, status["size.txt"]);
        Assert.Equal(otherDateSameContent, status["date.txt"]);
        Assert.Equal(sameDateOtherContent, status["content.txt"]);
        // A folder present on one side only is LeftOnly, and so is each item below it.
        Assert.Equal(ItemStatus.LeftOnly, status["dir"]);
        Assert.Equal(ItemStatus.LeftOnly, status[Path.Join("dir", "left.txt")]);
        Assert.Equal(ItemStatus.RightOnly, status["right.txt"]);
        Assert.Equal(ItemStatus.Different, status["kind"]);
        // The root reports Different because at least one item below it differs.
        Assert.Equal(ItemStatus.Different, result.Root.Status);

        // Files whose content differs although size and date match are flagged as possibly bad copies.
        Copier.MarkPossiblyBadCopies(result);
        // A warning appears only in the Exact row, where content.txt has the same size and date
        // but different content.
        Assert.Equal(sameDateOtherContent == ItemStatus.Different ? 1 : 0, result.WarningCount);

        var counts = Report.Count(result.Root);
        // Two LeftOnly items are counted: "dir" and "dir/left.txt".
        Assert.Equal(2, counts.LeftOnly);
        Assert.False(counts.AllIdentical);
    }

    [Fact]
    public async Task MirrorPlanDeletesOnlyTheTopOfExtraTrees()
    {
        using var s = new Sandbox();
        // "was-file" is a folder in the source but a plain file in the target, and "old/deep" is a
        // nested tree that exists only in the target.
        s.Write("src/keep.txt", "k");
        Directory.CreateDirectory(s.P("src/was-file"));
        s.Write("dst/keep.txt", "k");
        s.Write("dst/old/deep/x.txt", "x");
        s.Write("dst/extra.txt", "e");
        s.Write("dst/was-file", "f");

        var mirror = await Copier.PlanFolderCopyAsync(s.P("src"), s.P("dst"), CopyMode.Mirror, ExcludeFilter.None, new OperationProgress(), default);
        // Only the top folder "dst/old" is listed; "old/deep" and x.txt are not listed separately.
        Assert.Equal([s.P("dst/old")], mirror.DirsToDelete);
        // The list is sorted before comparing because the test does not rely on its order.
        Assert.Equal([s.P("dst/extra.txt"), s.P("dst/was-file")], mirror.FilesToDelete.Order());
        // The file that blocks the path is deleted and a folder is created in its place.
        Assert.Equal([s.P("dst/was-file")], mirror.DirsToCreate);
        // keep.txt is identical on both sides and is the one skipped item.
        Assert.Equal(1, mirror.Skipped);

        // NewAndChanged leaves extra target items in place, so its plan deletes nothing.
        var plain = await Copier.PlanFolderCopyAsync(s.P("src"), s.P("dst"), CopyMode.NewAndChanged, ExcludeFilter.None, new OperationProgress(), default);
        Assert.Equal(0, plain.DeleteCount);

        // The file where the source has a folder is deleted once, with no false error.
        mirror.UseTrash = false;
        var summary = await Copier.ExecuteAsync(mirror, 2, new OperationProgress(), default);
        Assert.Equal(0, summary.Errors);
        // The three deletions are dst/old, extra.txt and the was-file file.
        Assert.Equal(3, summary.Deleted);
        Assert.True(Directory.Exists(s.P("dst/was-file")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OverwriteGoesToTheTrashOrTheBackupFolderAndUndoRestores(bool trashReachable)
    {
        using var s = new Sandbox();
        // XDG_DATA_HOME is process-wide and was set at module load, so it is saved here and
        // restored in finally for the other tests.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A Trash below a plain file cannot be created, so the backup folder in the target takes over.
        var blocker = s.Write("blocker", "");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", trashReachable ? s.P("data") : Path.Join(blocker, "data"));
        try
        {
            s.Write("src/a.txt", "new");
            // Only the dates differ, so the target file counts as changed and is overwritten.
            s.Write("dst/a.txt", "old", Other);
            var job = await Copier.PlanFolderCopyAsync(s.P("src"), s.P("dst"), CopyMode.NewAndChanged, ExcludeFilter.None, new OperationProgress(), default);
            var summary = await Copier.ExecuteAsync(job, 2, new OperationProgress(), default);

            Assert.Equal("new", s.Read("dst/a.txt"));
            // Exactly one overwritten file was moved aside, and its entry records where it went
            // and by which method.
            var trashed = Assert.Single(summary.Undo.Trashed);
            Assert.Equal(trashReachable ? TrashKind.FreedesktopTrash : TrashKind.Backup, trashed.Kind);
            Assert.Equal("old", File.ReadAllText(trashed.TrashPath!));
            if (!trashReachable) Assert.StartsWith(s.P("dst/.FolderSync-Trash"), trashed.TrashPath);

            // Running undo gives an empty result and moves the old file back over the new one.
            Assert.Empty(summary.Undo.Execute());
            Assert.Equal("old", s.Read("dst/a.txt"));
            Assert.False(File.Exists(trashed.TrashPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void ExcludePatternsMatchNamesAnywhereAndPathsFromTheRoot()
    {
        // Patterns can be separated by ';' or ',' with spaces. As the asserts below show, matching
        // ignores case, a leading '/' anchors a pattern to the compare root, and a pattern without
        // '/' must match the whole name at any depth.
        var filter = new ExcludeFilter("*.LOG; cache, /src/bin/");
        Assert.True(filter.IsExcluded("app.log", Path.Join("deep", "app.log")));
        Assert.True(filter.IsExcluded("cache", Path.Join("a", "cache")));
        Assert.True(filter.IsExcluded("bin", Path.Join("src", "bin")));
        Assert.False(filter.IsExcluded("bin", Path.Join("lib", "bin")));
        Assert.False(filter.IsExcluded("cache.txt", "cache.txt"));
        // Even the empty filter excludes the ".fstmp" temporary copies and the backup folder, so
        // they never take part in a compare or copy.
        Assert.True(ExcludeFilter.None.IsExcluded("a.txt.fstmp", "a.txt.fstmp"));
        Assert.True(ExcludeFilter.None.IsExcluded(".FolderSync-Trash", ".FolderSync-Trash"));
    }

    [Fact]
    public void PathRelations()
    {
        // A shared text prefix is not enough ("/data2"), and a folder does not count as inside
        // itself, even when written with a trailing slash.
        Assert.False(PathUtil.IsInside("/data", "/data2"));
        Assert.False(PathUtil.IsInside("/data", "/data/"));
        Assert.True(PathUtil.IsInside("/data/", "/data/x"));
        Assert.True(PathUtil.IsInside("/", "/x"));
        // RelativeTo gives "" for the same folder and null for a path outside it.
        Assert.Equal("", PathUtil.RelativeTo("/data", "/data"));
        Assert.Equal(Path.Join("x", "y"), PathUtil.RelativeTo("/data", "/data/x/y"));
        Assert.Null(PathUtil.RelativeTo("/data", "/other"));
        // The mount point of a path that does not exist yet is the one of its nearest existing parent.
        var missing = Path.Join(Path.GetTempPath(), "no", "such", "folder");
        Assert.True(PathUtil.SameVolume(Path.GetTempPath(), missing));
    }

    [Fact]
    public void FileCopyCreatesItsFolderAndACancelledCopyLeavesNothing()
    {
        using var s = new Sandbox();
        // 3 MiB of 'x' is written to the source.
        var source = s.Write("src/a.bin", new string('x', 3 * 1024 * 1024));
        // The target folder "dst/new" does not exist yet, and the copy gets the write time passed
        // in FileCopy rather than the source's time.
        Copier.CopyFile(new FileCopy(source, s.P("dst/new/a.bin"), 3 * 1024 * 1024, Other));
        Assert.Equal(3 * 1024 * 1024, new FileInfo(s.P("dst/new/a.bin")).Length);
        Assert.Equal(Other, File.GetLastWriteTimeUtc(s.P("dst/new/a.bin")));

        using var cts = new CancellationTokenSource();
        var target = s.P("dst/cancelled.bin");
        // The progress callback cancels the token on its first call, so the copy must throw a
        // cancellation exception.
        Assert.ThrowsAny<OperationCanceledException>(() => NativeCopy.Copy(source, target, 3 * 1024 * 1024, _ => cts.Cancel(), cts.Token));
        // The earlier copy is the only entry left in dst/new.
        Assert.Equal(["a.bin"], Directory.GetFileSystemEntries(s.P("dst/new")).Select(Path.GetFileName));
        Assert.False(File.Exists(target));
        // Neither the target nor its ".fstmp" temporary file remains after cancelling.
        Assert.False(File.Exists(target + ".fstmp"));
    }

    [Fact]
    public void CsvQuotesFieldsThatNeedIt()
    {
        var root = new CompareNode("", "", null);
        // The name holds a comma and double quotes, which both force CSV quoting.
        var node = new CompareNode("a,\"b\".txt", "a,\"b\".txt", root) { Left = new FileMeta(false, 5, Other), Status = ItemStatus.LeftOnly };
        root.Children.Add(node);
        var csv = Report.ToCsv(new CompareResult { Root = root, LeftRoot = "/l", RightRoot = "/r" }, includeIdentical: false).Split(Environment.NewLine);
        // The field is wrapped in quotes with each inner quote doubled, and it is followed by the
        // kind, the status, an empty field and the size 5.
        Assert.StartsWith("\"a,\"\"b\"\".txt\",File,LeftOnly,,5,", csv[1]);
    }
}
