/*
 * Runs the fsync tool as a separate process in a Sandbox and checks its exit code, its output
 * streams and the files it leaves. Fsync waits for the process to end, while Start returns a
 * running Process for the kill tests. The exit codes checked are 0 for success, 1 when compare
 * finds differences, 2 when a copy ends with errors, 3 for usage errors and refusals, and 130
 * after SIGINT. Tests that use FIFOs, Unix sockets, kill or LC_ALL return early except on Linux.
 */
using System.Diagnostics;

namespace FolderSync.Tests;

/// <summary>The fsync jobs, each run as its user runs it: a separate process with arguments.</summary>
public class CliTests
{
    [Fact]
    public void HelpVersionAndNoCommand()
    {
        using var s = new Sandbox();
        var help = s.Fsync("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("fsync copy", help.Out);
        var version = s.Fsync("--version");
        Assert.Equal(0, version.Code);
        Assert.StartsWith("fsync (FolderSync) 1.0.0", version.Out);
        // Without a command, fsync prints the usage to standard output and exits 3.
        var none = s.Fsync();
        Assert.Equal(3, none.Code);
        Assert.Contains("Usage:", none.Out);
    }

    [Theory]
    [InlineData("copy src dst --bogus", "Unknown option")]
    [InlineData("sync src dst", "Unknown command")]
    [InlineData("copy src dst -x", "needs a value")]
    [InlineData("copy src dst -t 0", "--threads")]
    [InlineData("copy src", "exactly two folders")]
    [InlineData("copy missing dst", "Folder not found")]
    [InlineData("compare src missing", "Folder not found")]
    [InlineData("copy src ./src/", "same folder")]
    [InlineData("copy src src/inner", "inside the other")]
    [InlineData("compare src dst -m slow", "Unknown compare mode")]
    public void UsageErrorsExitThree(string args, string message)
    {
        // Every case runs against src/a.txt and an empty dst.
        using var s = new Sandbox();
        s.Write("src/a.txt", "a");
        Directory.CreateDirectory(s.P("dst"));
        // Splitting on spaces means no argument in these cases can itself contain a space.
        var r = s.Fsync(args.Split(' '));
        Assert.Equal(3, r.Code);
        Assert.Contains(message, r.Err);
    }

    [Fact]
    public void CopyNewAndChangedKeepsOldVersionsInTheTrash()
    {
        using var s = new Sandbox();
        s.Write("src/a.txt", "new a");
        s.Write("src/sub/b.txt", "b");

        // The missing dst/backup is created, and copies keep the source file's modification time.
        var first = s.Fsync("copy", "src", "dst/backup");
        Assert.Equal(0, first.Code);
        Assert.Equal("new a", s.Read("dst/backup/a.txt"));
        Assert.Equal(File.GetLastWriteTimeUtc(s.P("src/sub/b.txt")), File.GetLastWriteTimeUtc(s.P("dst/backup/sub/b.txt")));

        // A second run over unchanged files finds nothing to copy.
        var second = s.Fsync("copy", "src", "dst/backup");
        Assert.Contains("Nothing to copy", second.Out);

        // The newer date makes a.txt changed. Its old version goes to the trash instead of being
        // overwritten in place.
        s.Write("src/a.txt", "newer a", DateTime.UtcNow);
        var third = s.Fsync("copy", "src", "dst/backup");
        Assert.Equal(0, third.Code);
        Assert.Contains("1 files copied", third.Out);
        Assert.Equal("newer a", s.Read("dst/backup/a.txt"));
        Assert.Equal("new a", File.ReadAllText(Path.Join(s.TrashFiles, "a.txt")));

        s.Write("src/a.txt", "newest a", DateTime.UtcNow.AddMinutes(1));
        // With --no-trash the old version is overwritten, so the trash still holds only the
        // earlier file.
        Assert.Equal(0, s.Fsync("copy", "src", "dst/backup", "--no-trash").Code);
        Assert.Equal("newest a", s.Read("dst/backup/a.txt"));
        Assert.Single(Directory.GetFiles(s.TrashFiles));
    }

    [Fact]
    public void OverwriteAllAndMirrorWithConfirmation()
    {
        using var s = new Sandbox();
        s.Write("src/a.txt", "a");
        s.Write("dst/a.txt", "a");
        s.Write("dst/extra/x.txt", "x");

        // Mode all copies a.txt even though it is identical.
        var all = s.Fsync("copy", "src", "dst", "-m", "all", "--no-trash");
        Assert.Contains("1 files copied", all.Out);

        // Mirror would delete dst/extra, so without --yes it exits 3 and removes nothing.
        var refused = s.Fsync("copy", "src", "dst", "-m", "mirror");
        Assert.Equal(3, refused.Code);
        Assert.Contains("--yes", refused.Err);
        Assert.True(File.Exists(s.P("dst/extra/x.txt")));

        var mirrored = s.Fsync("copy", "src", "dst", "-m", "mirror", "--yes");
        Assert.Equal(0, mirrored.Code);
        Assert.False(Directory.Exists(s.P("dst/extra")));
        // The mirrored-away folder keeps its relative path inside the trash.
        Assert.True(File.Exists(Path.Join(s.TrashFiles, "extra", "x.txt")));
    }

    [Fact]
    public void DryRunChangesNothingVerifyRereadsAndErrorsExitTwo()
    {
        using var s = new Sandbox();
        s.Write("src/a.txt", "a");
        // A dry run prints the planned actions but does not even create dst.
        var dry = s.Fsync("copy", "src", "dst", "--dry-run");
        Assert.Equal(0, dry.Code);
        Assert.Contains("+ new", dry.Out);
        Assert.False(Directory.Exists(s.P("dst")));

        var verified = s.Fsync("copy", "src", "dst", "--verify");
        Assert.Equal(0, verified.Code);
        Assert.Contains("1 verified OK", verified.Out);

        if (!OperatingSystem.IsLinux()) return;
        // A socket is listed like a file but cannot be opened for reading.
        using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
        // Binding creates the socket file inside src, where the copy finds it.
        socket.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(s.P("src/socket")));
        var failed = s.Fsync("copy", "src", "dst");
        // One unreadable file makes the run exit 2 and list the failing path on standard error.
        Assert.Equal(2, failed.Code);
        Assert.Contains("1 error(s):", failed.Err);
        Assert.Contains(s.P("src/socket"), failed.Err);
    }

    [Fact]
    public void CompareModesListsAndReport()
    {
        using var s = new Sandbox();
        // Same size and date, other content: only exact mode reads it.
        s.Write("sameDate/L/f.txt", "abc");
        s.Write("sameDate/R/f.txt", "xyz");
        // Same content, other date: fast mode calls it different, smart mode reads it.
        s.Write("otherDate/L/f.txt", "abc");
        s.Write("otherDate/R/f.txt", "abc", new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        int Code(string pair, string mode) => s.Fsync("compare", pair + "/L", pair + "/R", "-m", mode).Code;
        // sameDate differs only in content, so only exact reports it (1). otherDate differs only
        // in date: fast reports it, while smart and exact read the files and find them equal.
        Assert.Equal([0, 0, 1], new[] { Code("sameDate", "fast"), Code("sameDate", "smart"), Code("sameDate", "exact") });
        Assert.Equal([1, 0, 0], new[] { Code("otherDate", "fast"), Code("otherDate", "smart"), Code("otherDate", "exact") });

        var exact = s.Fsync("compare", "sameDate/L", "sameDate/R", "-m", "exact", "--report", "r.csv");
        Assert.Contains("different   f.txt", exact.Out);
        var csv = File.ReadAllLines(s.P("r.csv"));
        // The CSV may begin with a BOM, which is trimmed before the header check.
        Assert.StartsWith("Path,", csv[0].TrimStart('\uFEFF'));
        // The report row carries path, kind, status, reason and the size of 3 bytes.
        Assert.StartsWith("f.txt,File,Different,Content differs,3,", csv[1]);

        Assert.Contains("identical   f.txt", s.Fsync("compare", "otherDate/L", "otherDate/R", "--list", "all").Out);
        // With --list none no item lines are printed, though the difference still exists.
        Assert.DoesNotContain("f.txt", s.Fsync("compare", "sameDate/L", "sameDate/R", "-m", "exact", "--list", "none").Out);
    }

    [Fact]
    public void ExcludeThreadsQuietAndLogOptions()
    {
        using var s = new Sandbox();
        s.Write("src/a.txt", "a");
        s.Write("src/skip.tmp", "t");
        s.Write("src/cache/c.txt", "c");

        // The two exclude patterns skip skip.tmp and the cache folder. -q hides the "Log:" line,
        // and --log-files adds a line for each copied file.
        var r = s.Fsync("copy", "src", "dst", "-x", "*.tmp", "--exclude", "cache", "-t", "2", "-q", "--no-progress", "--log", "my.log", "--log-files");
        Assert.Equal(0, r.Code);
        Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(s.P("dst")).Select(Path.GetFileName));
        Assert.DoesNotContain("Log:", r.Out);
        var log = s.Read("my.log");
        Assert.Contains("START copy: Copy " + s.P("src"), log);
        Assert.Contains("Copied " + s.P("dst/a.txt"), log);
        Assert.Contains("END OK", log);

        s.Fsync("compare", "src", "dst", "--no-log");
        // The log directory still does not exist: the earlier run wrote to my.log and this one
        // used --no-log.
        Assert.False(Directory.Exists(s.LogDir));
    }

    [Fact]
    public void KilledOperationIsReportedOnceAtTheNextStart()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var s = new Sandbox();
        s.Write("src/a.txt", "a");
        // Opening a named pipe waits for a writer, which holds the copy in the middle.
        MakeFifo(s.P("src/pipe"));
        // A locale whose times are written with dots still gets a log that the next start reads.
        Environment.SetEnvironmentVariable("LC_ALL", "fi_FI.UTF-8");
        try
        {
            // A single thread reaches the pipe and blocks. The process is killed once a PROGRESS
            // line appears, or after 30 seconds.
            using (var running = s.Start("copy", "src", "dst", "-t", "1"))
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!LogText(s).Contains("PROGRESS Copying") && DateTime.UtcNow < deadline) Thread.Sleep(200);
                running.Kill();
                running.WaitForExit();
            }

            // Excluding the pipe keeps this run from blocking. It reports the killed copy and
            // names the pipe path from its last progress.
            var next = s.Fsync("compare", "src", "dst", "-x", "pipe");
            Assert.Contains("Previous copy did not finish", next.Err);
            Assert.Contains("src/pipe", next.Err);
            // The report appears only once: a second start prints nothing about it.
            Assert.DoesNotContain("did not finish", s.Fsync("compare", "src", "dst", "-x", "pipe").Err);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LC_ALL", null);
        }
    }

    [Fact]
    public void CtrlCCancelsWithExitCode130()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var s = new Sandbox();
        MakeFifo(s.P("src/pipe"));
        using var running = s.Start("copy", "src", "dst", "--no-log");
        var opening = Task.Run(() => new FileStream(s.P("src/pipe"), FileMode.Open, FileAccess.Write));
        Assert.True(opening.Wait(30_000), "fsync did not open the pipe");
        // After one byte and a pause, SIGINT is sent while the copy is still reading. The second
        // byte and closing the writer let the read return so that the cancel can take effect.
        using (var writer = opening.Result)
        {
            writer.WriteByte(1);
            writer.Flush();
            Thread.Sleep(300);
            Process.Start("kill", ["-INT", running.Id.ToString()])!.WaitForExit();
            Thread.Sleep(300);
            writer.WriteByte(2);
        }
        Assert.True(running.WaitForExit(30_000));
        Assert.Equal(130, running.ExitCode);
        Assert.Contains("Cancelled", running.StandardError.ReadToEnd());
        // A cancelled copy leaves no files in dst.
        Assert.Empty(Directory.GetFiles(s.P("dst")));
    }

    private static void MakeFifo(string path)
    {
        // mkfifo needs the parent folder to exist already.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Process.Start("mkfifo", [path])!.WaitForExit();
    }

    private static string LogText(Sandbox s) =>
        Directory.Exists(s.LogDir) ? string.Concat(Directory.GetFiles(s.LogDir).Select(f => File.ReadAllText(f))) : "";
}
