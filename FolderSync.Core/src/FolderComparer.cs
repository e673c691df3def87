/*
 * Compares two folder trees. Both roots are scanned at the same time into maps from relative path
 * to metadata, and the maps are merged into one sorted tree of nodes. Each non-root node is then
 * classified by which sides have it, its kind, its size and its date. Files that still need proof
 * are read byte by byte in parallel. Folder statuses and sizes are rolled up from the children
 * last, so RecomputeFolders must run after every file status is set. The public Reclassify,
 * GetOrCreateNode and RecomputeFolders let a caller patch an existing tree after single files
 * change.
 */
namespace FolderSync.Core;

/// <summary>Compares two folder trees and produces the nested comparison list.</summary>
public static class FolderComparer
{
    /// <summary>Timestamps within this window are considered the same (covers MTP/FAT date rounding).</summary>
    public static readonly TimeSpan DateTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Duration makes the check symmetric: 10:00:00 against 10:00:02 counts as the same time, but
    /// 10:00:03 does not.
    /// </summary>
    public static bool SameDate(DateTime a, DateTime b) => (a - b).Duration() <= DateTolerance;

    public static async Task<CompareResult> CompareAsync(string leftRoot, string rightRoot,
        CompareMode mode, ExcludeFilter filter, int threads, OperationProgress progress, CancellationToken ct)
    {
        leftRoot = Scanner.NormalizeRoot(leftRoot);
        rightRoot = Scanner.NormalizeRoot(rightRoot);

        progress.Phase = "Scanning";
        progress.Indeterminate = true;
        // Each scan callback writes its own counter and reads both, so every progress message
        // shows the latest count for each side.
        int leftCount = 0, rightCount = 0;
        Task<Dictionary<string, FileMeta>> leftTask = Task.Run(
            () => Scanner.Scan(leftRoot, filter, ct, n => { leftCount = n; progress.Current = $"{leftCount:N0} left / {rightCount:N0} right items found"; }), ct);
        Task<Dictionary<string, FileMeta>> rightTask = Task.Run(
            () => Scanner.Scan(rightRoot, filter, ct, n => { rightCount = n; progress.Current = $"{leftCount:N0} left / {rightCount:N0} right items found"; }), ct);
        // Both scans are started before either is awaited, so the two trees are scanned
        // concurrently.
        var left = await leftTask;
        var right = await rightTask;

        var root = BuildTree(left, right);

        var needsContent = new List<CompareNode>();
        foreach (var node in root.SelfAndDescendants())
        {
            if (node.Parent == null) continue; // root handled by RecomputeFolders
            ClassifyNode(node, mode, needsContent);
        }

        if (needsContent.Count > 0)
        {
            progress.Phase = "Comparing contents";
            progress.Indeterminate = false;
            progress.ResetDone();
            // The byte total can use Left.Size alone because only files with equal sizes on both
            // sides are queued.
            progress.SetTotals(needsContent.Count, needsContent.Sum(n => n.Left!.Size));

            // Math.Max keeps at least one worker when threads is zero or negative.
            await Parallel.ForEachAsync(needsContent,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct },
                async (node, token) =>
                {
                    progress.Current = node.RelativePath;
                    try
                    {
                        bool same = FilesEqual(
                            Path.Join(leftRoot, node.RelativePath),
                            Path.Join(rightRoot, node.RelativePath),
                            token);
                        node.Status = same ? ItemStatus.Identical : ItemStatus.Different;
                        node.Note = same ? null : "Content differs";
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        node.Status = ItemStatus.Error;
                        node.Note = ex.Message;
                        progress.Error(node.RelativePath, ex);
                    }
                    // This runs after both a result and an error, so the done counters reach the
                    // totals set above. It does not run on cancellation.
                    progress.FileDone(node.Left!.Size);
                });
        }

        // recompute folders bottom-up.
        RecomputeFolders(root);

        return new CompareResult { Root = root, LeftRoot = leftRoot, RightRoot = rightRoot, Mode = mode };
    }

    /// <summary>Initial classification; leaves files whose content must be verified pending.</summary>
    private static void ClassifyNode(CompareNode node, CompareMode mode, List<CompareNode> needsContent)
    {
        // Clearing the note first keeps an earlier note from surviving when Reclassify reuses this
        // method.
        node.Note = null;
        if (node.Left == null) { node.Status = ItemStatus.RightOnly; return; }
        if (node.Right == null) { node.Status = ItemStatus.LeftOnly; return; }

        if (node.Left.IsDirectory != node.Right.IsDirectory)
        {
            node.Status = ItemStatus.Different;
            node.Note = "File on one side, folder on the other";
            return;
        }
        // Both sides are known to be the same kind here, so this check catches folders present on
        // both sides.
        if (node.IsDirectory) return; // recomputed from children

        var l = node.Left!;
        var r = node.Right!;
        // A size mismatch decides Different in every mode without opening either file.
        if (l.Size != r.Size)
        {
            node.Status = ItemStatus.Different;
            node.Note = "Size differs";
            return;
        }

        bool dateEqual = SameDate(l.LastWriteUtc, r.LastWriteUtc);

        // Fast trusts an equal size with an equal date. Smart reads content only when the dates
        // differ. Exact reads every non-empty file. A zero-length file is Identical in Smart and
        // Exact because there is nothing to read, but Fast still compares its dates.
        switch (mode)
        {
            case CompareMode.Fast:
                node.Status = dateEqual ? ItemStatus.Identical : ItemStatus.Different;
                node.Note = dateEqual ? null : (l.LastWriteUtc > r.LastWriteUtc ? "Left is newer" : "Right is newer");
                break;
            case CompareMode.Smart:
                if (dateEqual || l.Size == 0)
                    node.Status = ItemStatus.Identical;
                else
                    needsContent.Add(node);
                break;
            case CompareMode.Exact:
                if (l.Size == 0)
                    node.Status = ItemStatus.Identical;
                else
                    needsContent.Add(node);
                break;
        }
    }

    /// <summary>Reclassify a single node after a file changes.</summary>
    public static void Reclassify(CompareNode node)
    {
        // The method returns when both sides are present and of the same kind, or both are absent.
        // A folder on one side only goes on to be marked LeftOnly or RightOnly.
        if (node.IsDirectory && node.Left?.IsDirectory == node.Right?.IsDirectory) return;
        var list = new List<CompareNode>();
        // In Fast mode, an equal-size file whose dates differ by more than the tolerance becomes
        // Different with a newer-side note.
        ClassifyNode(node, CompareMode.Fast, list); // never queue content compare, done already
    }

    public static CompareNode BuildTree(Dictionary<string, FileMeta> left, Dictionary<string, FileMeta> right)
    {
        // The root has an empty path and is stored under the key "", so a top-level item whose
        // GetDirectoryName is "" resolves to it.
        var root = new CompareNode("", "", null) { IsExpanded = true };
        var map = new Dictionary<string, CompareNode>(Scanner.PathComparer) { [""] = root };

        // Recursion creates any missing ancestors as placeholder nodes with no Left or Right.
        // Lookups use Scanner.PathComparer, so paths that differ only in ways that comparer
        // ignores share one node.
        CompareNode GetOrCreate(string rel)
        {
            if (map.TryGetValue(rel, out var existing)) return existing;
            string parent = Path.GetDirectoryName(rel) ?? "";
            var parentNode = GetOrCreate(parent);
            var node = new CompareNode(Path.GetFileName(rel), rel, parentNode);
            parentNode.Children.Add(node);
            map[rel] = node;
            return node;
        }

        // A path present on both sides ends up as one node carrying both metadata entries.
        foreach (var (rel, meta) in left)
            GetOrCreate(rel).Left = meta;
        foreach (var (rel, meta) in right)
            GetOrCreate(rel).Right = meta;

        SortChildren(root);
        return root;
    }

    /// <summary>Get an existing node or create a placeholder for a directory that only exists on one side.</summary>
    public static CompareNode GetOrCreateNode(CompareNode root, string relativePath)
    {
        // An empty path is the root and ends the recursion.
        if (relativePath.Length == 0) return root;
        var parent = GetOrCreateNode(root, Path.GetDirectoryName(relativePath) ?? "");
        string name = Path.GetFileName(relativePath);
        var comparer = Scanner.PathComparer;
        foreach (var c in parent.Children)
            if (comparer.Equals(c.Name, name)) return c;
        var node = new CompareNode(name, relativePath, parent);
        parent.Children.Add(node);
        // The sort order is the same as in SortChildren, so the new node lands where a full
        // rebuild would put it.
        parent.Children.Sort((a, b) => a.IsDirectory == b.IsDirectory
            ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            : a.IsDirectory ? -1 : 1);
        return node;
    }

    public static void SortChildren(CompareNode node)
    {
        // Folders come before files, and names are ordered case-insensitively within each group.
        node.Children.Sort((a, b) => a.IsDirectory == b.IsDirectory
            ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            : a.IsDirectory ? -1 : 1);
        foreach (var c in node.Children)
            if (c.Children.Count > 0) SortChildren(c);
    }

    /// <summary>Roll statuses and sizes up from the leaves.</summary>
    public static void RecomputeFolders(CompareNode node)
    {
        // Files return at once. The root is always processed even though it has no metadata to
        // mark it as a directory.
        if (!node.IsDirectory && node.Parent != null) return;

        long ls = 0, rs = 0;
        bool allSame = true;
        foreach (var c in node.Children)
        {
            RecomputeFolders(c);
            // A subfolder adds its own recomputed totals, and a file adds its metadata size, with
            // a missing side counting as 0. For example, a left-only 100-byte file plus a
            // subfolder totalling 50 left and 70 right gives 150 left and 70 right.
            if (c.IsDirectory) { ls += c.LeftSize; rs += c.RightSize; }
            else { ls += c.Left?.Size ?? 0; rs += c.Right?.Size ?? 0; }
            // Any child that is not Identical, including a one-sided one, makes this folder
            // Different.
            if (c.Status != ItemStatus.Identical) allSame = false;
        }
        node.LeftSize = ls;
        node.RightSize = rs;

        // The root has no metadata, so only its children decide its status.
        if (node.Parent == null)
        {
            node.Status = allSame ? ItemStatus.Identical : ItemStatus.Different;
            return;
        }
        // A folder present on one side only takes that status whatever its children hold.
        if (node.Left == null) { node.Status = ItemStatus.RightOnly; return; }
        if (node.Right == null) { node.Status = ItemStatus.LeftOnly; return; }
        if (node.Left.IsDirectory != node.Right.IsDirectory) { node.Status = ItemStatus.Different; return; }
        node.Status = allSame ? ItemStatus.Identical : ItemStatus.Different;
    }

    public static bool FilesEqual(string a, string b, CancellationToken ct)
    {
        const int bufSize = 1024 * 1024;
        // A FileStream buffer size of 1 leaves the reading to the 1 MB pooled buffers. The sharing
        // flags let other processes keep both files open or delete them while they are read.
        using var fa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        using var fb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        // Lengths are checked again on the opened streams because a file may have changed since
        // the scan.
        if (fa.Length != fb.Length) return false;

        // Rent can return larger arrays, so every span below is cut to bufSize.
        var bufA = System.Buffers.ArrayPool<byte>.Shared.Rent(bufSize);
        var bufB = System.Buffers.ArrayPool<byte>.Shared.Rent(bufSize);
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // ReadAtLeast fills the whole chunk unless the stream ends, so both files are read
                // in aligned chunks and a short read is not mistaken for a difference.
                int ra = fa.ReadAtLeast(bufA.AsSpan(0, bufSize), bufSize, throwOnEndOfStream: false);
                int rb = fb.ReadAtLeast(bufB.AsSpan(0, bufSize), bufSize, throwOnEndOfStream: false);
                if (ra != rb) return false;
                // Both streams ended together and every chunk matched.
                if (ra == 0) return true;
                if (!bufA.AsSpan(0, ra).SequenceEqual(bufB.AsSpan(0, rb))) return false;
            }
        }
        finally
        {
            // Returning the buffers in finally covers both the early returns and any exceptions.
            System.Buffers.ArrayPool<byte>.Shared.Return(bufA);
            System.Buffers.ArrayPool<byte>.Shared.Return(bufB);
        }
    }
}
