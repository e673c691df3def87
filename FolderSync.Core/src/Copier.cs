/*
 * Plans and runs folder copies and mirrors. PlanFolderCopyAsync scans both roots and decides, for
 * each relative path, whether to copy, skip, create or delete, producing a sorted CopyJob.
 * ExecuteAsync then removes items (to the trash or permanently), creates folders, copies files in
 * parallel and optionally verifies them, filling a CopySummary and an UndoEntry. DeleteItems and
 * WriteWithUndo do single deletions and writes with the same undo bookkeeping. All progress,
 * errors and file logging go through the shared OperationProgress.
 */
namespace FolderSync.Core;

/// <summary>
/// Overwrites is true when a file already stood at Target at planning time; Size and LastWriteUtc
/// come from the source scan, and LastWriteUtc is stamped onto the target after copying.
/// </summary>
public sealed record FileCopy(string Source, string Target, long Size, DateTime LastWriteUtc, bool Overwrites = false);

/// Result of planning a folder copy.
public sealed class CopyJob
{
    public string Description { get; set; } = "Copy";
    public string SourceRoot { get; set; }
    public string TargetRoot { get; set; }
    public List<string> DirsToCreate { get; } = new();
    public List<FileCopy> Files { get; } = new();
    public List<string> FilesToDelete { get; } = new();
    public List<string> DirsToDelete { get; } = new();
    public bool UseTrash { get; set; } = true;
    public bool Verify { get; set; }
    public int Skipped { get; set; }
    /// <summary>
    /// Skipped is not counted, so a job whose files are all unchanged is still empty.
    /// </summary>
    public bool IsEmpty => Files.Count == 0 && DirsToCreate.Count == 0 && FilesToDelete.Count == 0 && DirsToDelete.Count == 0;
    public int DeleteCount => FilesToDelete.Count + DirsToDelete.Count;
    public int OverwriteCount => Files.Count(f => f.Overwrites);
    public long NewBytes => Files.Where(f => !f.Overwrites).Sum(f => f.Size);
    public long OverwriteBytes => Files.Where(f => f.Overwrites).Sum(f => f.Size);

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Counts the files that are not overwrites; e.g. 10 files with 3 overwrites gives "7
            // new file(s)" and "3 overwritten", while all counts at zero give "Nothing to do".
            int created = Files.Count - OverwriteCount;
            if (created > 0) parts.Add($"{created:N0} new file(s) ({Format.Size(NewBytes)})");
            if (OverwriteCount > 0) parts.Add($"{OverwriteCount:N0} overwritten ({Format.Size(OverwriteBytes)})");
            if (DirsToCreate.Count > 0) parts.Add($"{DirsToCreate.Count:N0} folder(s) created");
            if (DeleteCount > 0) parts.Add($"{DeleteCount:N0} deleted");
            if (Skipped > 0) parts.Add($"{Skipped:N0} unchanged skipped");
            return parts.Count == 0 ? "Nothing to do" : string.Join(" · ", parts);
        }
    }
}

public sealed class CopySummary
{
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public int Skipped { get; set; }
    public int Deleted { get; set; }
    public int Trashed { get; set; }
    public int Verified { get; set; }
    public int VerifyFailures { get; set; }
    public int Errors { get; set; }
    public TimeSpan Elapsed { get; set; }

    public override string ToString()
    {
        var parts = new List<string> { $"{FilesCopied:N0} files copied ({Format.Size(BytesCopied)})" };
        if (Skipped > 0) parts.Add($"{Skipped:N0} unchanged skipped");
        if (Deleted > 0) parts.Add($"{Deleted:N0} deleted");
        if (Trashed > 0) parts.Add($"{Trashed:N0} moved to {Trash.Name}");
        if (Verified > 0 || VerifyFailures > 0) parts.Add($"{Verified:N0} verified" + (VerifyFailures > 0 ? $", {VerifyFailures} FAILED" : " OK"));
        if (Errors > 0) parts.Add($"{Errors:N0} errors");
        // The rate is shown only above 0.1 s, where dividing BytesCopied by the seconds gives a
        // meaningful bytes-per-second figure.
        string speed = Elapsed.TotalSeconds > 0.1 ? " — " + Format.Size((long)(BytesCopied / Elapsed.TotalSeconds)) + "/s" : "";
        return string.Join(", ", parts) + " in " + Format.Duration(Elapsed) + speed;
    }

    /// How this operation can be undone (written files deleted or restored, trash entries put back, created folders removed).
    public UndoEntry Undo { get; set; } = new("Copy");
}

public static class Copier
{
    /// Scan both sides and compute what a copy/mirror A→B would do.
    public static async Task<CopyJob> PlanFolderCopyAsync(string source, string target, CopyMode mode,
        ExcludeFilter filter, OperationProgress progress, CancellationToken ct)
    {
        // Both roots are normalized before they are joined with relative names below.
        source = Scanner.NormalizeRoot(source);
        target = Scanner.NormalizeRoot(target);
        progress.Phase = "Scanning";
        progress.Indeterminate = true;

        // Both scans run concurrently and only the source reports its item count; each result is
        // looked up by relative path.
        var srcTask = Task.Run(() => Scanner.Scan(source, filter, ct, n => progress.Current = $"{n:N0} source items found"), ct);
        var dstTask = Task.Run(() => Scanner.Scan(target, filter, ct, null), ct);
        var src = await srcTask;
        var dst = await dstTask;

        var job = new CopyJob { SourceRoot = source, TargetRoot = target,
            Description = "Copy " + Path.GetFileName(source) + " → " + Path.GetFileName(target) + (mode == CopyMode.Mirror ? " (mirror)" : "") };
        // A missing target root is planned as a folder, and the length sort in SortJob puts it
        // first.
        if (!Directory.Exists(target)) job.DirsToCreate.Add(target);

        foreach (var (name, s) in src)
        {
            dst.TryGetValue(name, out var d);
            if (s.IsDirectory)
            {
                // The folder is planned when nothing is there or when a file stands in its place;
                // ExecuteAsync removes such a file before creating the folder.
                if (d == null || !d.IsDirectory) job.DirsToCreate.Add(Path.Join(target, name));
                continue;
            }
            // Copying is needed in OverwriteAll mode, or when the target is absent, is a folder,
            // differs in size, or differs in date as judged by FolderComparer.SameDate; otherwise
            // the file only counts as skipped.
            bool needs = mode == CopyMode.OverwriteAll
                         || d == null || d.IsDirectory || d.Size != s.Size
                         || !FolderComparer.SameDate(d.LastWriteUtc, s.LastWriteUtc);
            if (needs)
                job.Files.Add(new FileCopy(Path.Join(source, name), Path.Join(target, name), s.Size, s.LastWriteUtc, d != null && !d.IsDirectory));
            else
                job.Skipped++;
        }

        if (mode == CopyMode.Mirror)
        {
            foreach (var (name, d) in dst)
            {
                // Mirror removal handles only target entries missing from the source, or present
                // there as the other kind (file versus folder).
                if (src.TryGetValue(name, out var s) && s.IsDirectory == d.IsDirectory) continue; // exists on both as same kind
                var parent = Path.GetDirectoryName(name);
                // An entry whose parent is not a folder in the source is left out, because the
                // parent itself is listed; e.g. for "old/a.txt" with no "old" in the source, only
                // "old" is removed.
                if (!string.IsNullOrEmpty(parent) && (!src.TryGetValue(parent, out var ps) || !ps.IsDirectory)) continue; // covered by a parent removal
                if (d.IsDirectory)
                    job.DirsToDelete.Add(Path.Join(target, name));
                else
                    job.FilesToDelete.Add(Path.Join(target, name));
            }
        }

        SortJob(job);
        return job;
    }

    public static void SortJob(CopyJob job)
    {
        // A parent path is a prefix of its children and so always shorter; e.g. "T/a" sorts before
        // "T/a/b".
        job.DirsToCreate.Sort((a, b) => a.Length.CompareTo(b.Length)); // parents before children
        // Putting large files first keeps a large file from starting last and leaving one thread
        // working alone.
        job.Files.Sort((a, b) => b.Size.CompareTo(a.Size));            // biggest files first, for best parallelism
    }

    /// Execute a copy job: deletions first, then folders, then parallel copying with optional verification.
    public static async Task<CopySummary> ExecuteAsync(CopyJob job, int threads, OperationProgress progress, CancellationToken ct, UndoEntry? undo = null)
    {
        // A caller can pass an existing UndoEntry to collect this run into it.
        undo ??= new UndoEntry(job.Description);
        var summary = new CopySummary { Skipped = job.Skipped, Undo = undo };
        // progress.Errors may already hold earlier errors, so the summary later counts only those
        // added during this run.
        int errorsBefore = progress.Errors.Count;
        // A private copy of the file list, so overwrite targets that could not be backed up can be
        // dropped without changing the job.
        var files = job.Files.ToList();

        // The removal list holds planned deletions, files standing where folders must go, and,
        // with the trash, every existing overwrite target, so its old content is kept as a backup.
        var toRemove = job.FilesToDelete.Concat(job.DirsToDelete)
            .Concat(job.DirsToCreate.Where(File.Exists)) // a folder that exists as a file is replaced
            .Concat(job.UseTrash ? files.Where(f => f.Overwrites && File.Exists(f.Target)).Select(f => f.Target) : Enumerable.Empty<string>())
            .Distinct(Scanner.PathComparer) // a mirror lists a file that stands where a folder goes both for deletion and for replacing
            .ToList();
        if (toRemove.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            progress.Phase = job.UseTrash ? "Moving to " + Trash.Name : "Deleting";
            if (job.UseTrash)
            {
                // MoveToTrash reports each failure through progress.Error and returns entries only
                // for the items it moved.
                var trashed = await Task.Run(() => Trash.MoveToTrash(toRemove, job.TargetRoot, progress.Error, progress), ct);
                undo.Trashed.AddRange(trashed);
                summary.Trashed = trashed.Count;
                if (progress.FileLogger is { } log) foreach (var t in trashed) log("Moved to " + Trash.Describe(t) + ": " + t.OriginalPath);
                var deletedSet = new HashSet<string>(job.FilesToDelete.Concat(job.DirsToDelete), Scanner.PathComparer);
                // Only trashed items that were planned deletions count as deleted; trashed
                // overwrite backups and displaced files do not.
                summary.Deleted = trashed.Count(t => deletedSet.Contains(t.OriginalPath));
                // An overwrite target that still exists after trashing is one the trash could not
                // take.
                var stillThere = new HashSet<string>(job.Files.Where(f => f.Overwrites).Select(f => f.Target).Where(File.Exists), Scanner.PathComparer);
                if (stillThere.Count > 0) files.RemoveAll(f => stillThere.Contains(f.Target)); // couldn't move to the trash: left untouched rather than overwritten without a backup
            }
            else
            {
                foreach (var p in toRemove)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Errors on one path are recorded and the loop continues; only
                        // cancellation stops it.
                        if (Directory.Exists(p)) DeleteDirectory(p); else DeleteFile(p);
                        summary.Deleted++;
                        if (progress.FileLogger is { } log2) log2("Deleted permanently " + p);
                    }
                    catch (Exception ex) { progress.Error(p, ex); }
                }
                // Permanent deletions cannot be undone, so they are counted as irreversible.
                undo.Irreversible += summary.Deleted;
            }
        }
        // Without the trash, every overwrite counts as irreversible, even when there was nothing
        // to remove.
        if (!job.UseTrash)
            undo.Irreversible += files.Count(f => f.Overwrites); // overwritten in place, old content not recoverable

        progress.Phase = "Creating folders";
        // Folders that already exist are skipped, so CreatedDirs lists only folders made by this
        // run, parents before children.
        foreach (var dir in job.DirsToCreate)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (Directory.Exists(dir)) continue;
                Directory.CreateDirectory(dir);
                undo.CreatedDirs.Add(dir);
            }
            catch (Exception ex) { progress.Error(dir, ex); }
        }

        progress.Phase = "Copying";
        progress.Indeterminate = false;
        // The done counters are reset so the copy phase reports against its own totals.
        progress.ResetDone();
        progress.SetTotals(files.Count, files.Sum(f => f.Size));
        long bytes = 0;
        int copied = 0;
        var succeeded = new System.Collections.Concurrent.ConcurrentBag<FileCopy>();
        try
        {
            // At least one worker runs even when threads is zero or negative; the body is
            // synchronous and ends with a completed ValueTask.
            await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct }, async (f, token) =>
            {
                progress.Current = f.Source;
                // done is local to each file; for files of 32 MiB or more the current line shows a
                // percentage, e.g. 16 MiB of 64 MiB gives 25%.
                long done = 0;
                try
                {
                    CopyFile(f, delta =>
                    {
                        done += delta;
                        progress.AddBytes(delta);
                        if (f.Size >= 32L * 1024 * 1024 && f.Size > 0)
                            progress.Current = $"{f.Source} — {Math.Clamp(done * 100 / f.Size, 0, 100)}% of {Format.Size(f.Size)}";
                    }, token);
                    if (progress.FileLogger is { } log) log($"{(f.Overwrites ? "Overwrote" : "Copied")} {f.Target} ({Format.Size(f.Size)})");
                    // Interlocked updates are needed because several files copy at once; bytes
                    // adds the planned size of each finished file.
                    Interlocked.Add(ref bytes, f.Size);
                    Interlocked.Increment(ref copied);
                    // Each file that was copied is collected for the undo record and for
                    // verification.
                    succeeded.Add(f);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { progress.Error(f.Source, ex); }
                // Runs after both success and a recorded error, but not after cancellation, which
                // is rethrown so ForEachAsync stops.
                progress.FileCompleted();
                await ValueTask.CompletedTask;
            });
        }
        finally
        {
            // Record whatever was actually written, even when cancelled, so the operation can be undone.
            undo.WrittenFiles.AddRange(succeeded.Select(f => f.Target));
            summary.FilesCopied = copied;
            summary.BytesCopied = bytes;
        }

        // Only files copied without error are verified, by comparing source and target contents; a
        // cancelled copy phase throws before reaching this point.
        if (job.Verify && !succeeded.IsEmpty)
        {
            progress.Phase = "Verifying";
            progress.ResetDone();
            progress.SetTotals(succeeded.Count, succeeded.Sum(f => f.Size));
            int verified = 0, failures = 0;
            await Parallel.ForEachAsync(succeeded, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct }, async (f, token) =>
            {
                progress.Current = f.Target;
                try
                {
                    if (FolderComparer.FilesEqual(f.Source, f.Target, token))
                    {
                        Interlocked.Increment(ref verified);
                        progress.FileLogger?.Invoke("Verified OK " + f.Target);
                    }
                    else
                    {
                        Interlocked.Increment(ref failures);
                        progress.ErrorMessage(f.Target + ": VERIFY FAILED — content differs from source");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Interlocked.Increment(ref failures); progress.Error(f.Target, ex); }
                progress.FileDone(f.Size);
                await ValueTask.CompletedTask;
            });
            summary.Verified = verified;
            summary.VerifyFailures = failures;
        }

        summary.Errors = progress.Errors.Count - errorsBefore;
        // The elapsed time comes from the shared progress stopwatch, not from a timer started
        // here.
        summary.Elapsed = progress.Stopwatch.Elapsed;
        return summary;
    }

    /// <summary>
    /// Copies through NativeCopy and retries once in two cases: the target's parent folder is
    /// really missing, or an existing target is read-only. Other errors propagate. The source's
    /// scanned write time is then set on the target, so that a later plan sees equal dates and
    /// skips the file.
    /// </summary>
    public static void CopyFile(FileCopy f, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        try
        {
            NativeCopy.Copy(f.Source, f.Target, f.Size, onBytes, ct);
        }
        catch (DirectoryNotFoundException) when (!Directory.Exists(Path.GetDirectoryName(f.Target)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f.Target)!);
            NativeCopy.Copy(f.Source, f.Target, f.Size, onBytes, ct);
        }
        catch (UnauthorizedAccessException) when (File.Exists(f.Target))
        {
            // read-only existing target: clear the flag and retry
            var attrs = File.GetAttributes(f.Target);
            // Access was denied for a reason other than the read-only flag, so the original error
            // is rethrown.
            if ((attrs & FileAttributes.ReadOnly) == 0) throw;
            File.SetAttributes(f.Target, attrs & ~FileAttributes.ReadOnly);
            NativeCopy.Copy(f.Source, f.Target, f.Size, onBytes, ct);
        }
        // A failure to set the date is ignored, and the copy still counts as done.
        try { File.SetLastWriteTimeUtc(f.Target, f.LastWriteUtc); } catch { /* best effort */ }
    }

    /// Delete (or trash) an explicit list of paths. Each folder in the list already contains everything under it.
    public static UndoEntry DeleteItems(string description, IReadOnlyList<string> paths, bool useTrash, string root, OperationProgress progress, CancellationToken ct)
    {
        // With the trash, the result is returned right after MoveToTrash; the loop below, with its
        // cancellation checks and per-item progress, runs only for permanent deletion.
        var undo = new UndoEntry(description);
        progress.SetTotals(paths.Count, 0);
        if (useTrash)
        {
            undo.Trashed.AddRange(Trash.MoveToTrash(paths, root, progress.Error, progress));
            return undo;
        }

        progress.Phase = "Deleting";
        foreach (var p in paths)
        {
            ct.ThrowIfCancellationRequested();
            progress.Current = p;
            try
            {
                if (Directory.Exists(p)) DeleteDirectory(p); else DeleteFile(p);
                // Only successful deletions are counted as irreversible; a failure is recorded and
                // the loop moves on.
                undo.Irreversible++;
            }
            catch (Exception ex) { progress.Error(p, ex); }
            // The byte total is zero, so each item advances only the item count.
            progress.FileDone(0);
        }
        return undo;
    }

    /// Write a file (text editor saves, compare sync), recording how to undo: move the old version (if any)
    /// to the trash and delete what's written, or note the change is irreversible when deleting permanently.
    public static UndoEntry WriteWithUndo(string description, string path, Action<string> write, bool useTrash, string root)
    {
        // The old file is moved to the trash before write runs; if that fails, the method throws
        // and the file is never written.
        var undo = new UndoEntry(description);
        UnixFileMode? existingMode = null;
        if (File.Exists(path))
        {
            // Remember the file's Unix permissions so the newly written file keeps them.
            if (!OperatingSystem.IsWindows()) { try { existingMode = File.GetUnixFileMode(path); } catch { } }
            if (useTrash)
            {
                // Fail rather than delete it permanently when the user asked for the safety net.
                Exception? error = null;
                // MoveToTrash reports errors through its callback instead of throwing, so the last
                // error is captured here and raised.
                undo.Trashed.AddRange(Trash.MoveToTrash([path], root, (_, ex) => error = ex, null));
                if (error != null)
                    throw new IOException("Could not move the old version to the " + Trash.Name + ": " + error.Message, error);
            }
            else
                undo.Irreversible++;
        }
        else
        {
            // A new file may go into a folder that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }
        write(path);
        undo.WrittenFiles.Add(path);
        if (existingMode is { } mode && !OperatingSystem.IsWindows())
        {
            // The saved Unix permissions are applied after writing, because write may have
            // replaced the file with default ones.
            try { File.SetUnixFileMode(path, mode); } catch { /* best effort */ }
        }
        return undo;
    }

    /// Marks the files whose contents differ although size and date match: possibly bad copies.
    public static void MarkPossiblyBadCopies(CompareResult result)
    {
        var count = 0;
        // Every node of the tree is checked; the count replaces any earlier WarningCount rather
        // than adding to it.
        foreach (var n in result.Root.SelfAndDescendants())
        {
            // Only a content check tells such files apart, so this finds them in the modes that read contents.
            if (n is { Status: ItemStatus.Different, Left: { IsDirectory: false } l, Right: { IsDirectory: false } r }
                && l.Size == r.Size && FolderComparer.SameDate(l.LastWriteUtc, r.LastWriteUtc))
            {
                n.Note = "Content differs although size and date match — possibly a bad copy";
                count++;
            }
        }
        result.WarningCount = count;
    }

    public static void DeleteFile(string path)
    {
        // Only the read-only bit is cleared, since File.Delete can fail on read-only files; other
        // attributes stay as they are.
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    public static void DeleteDirectory(string path)
    {
        // If recursive deletion is denied, every file in the tree, hidden and system ones included
        // (AttributesToSkip is None), is reset to Normal and the deletion retried once; a second
        // failure propagates.
        try { Directory.Delete(path, true); }
        catch (UnauthorizedAccessException)
        {
            foreach (var f in Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None }))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(path, true);
        }
    }
}
