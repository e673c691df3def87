/*
 * Implements the main window's user actions on a folder comparison: copying selected items to the
 * other side, deleting them, undoing the last step, opening, revealing and diffing entries,
 * exporting a CSV report, the log menu, the interrupted-operation notice and saving settings.
 * Copy, delete and undo share one path: build a plan from the compare tree held in _result,
 * confirm it in a dialog, run it through RunOperationAsync on a worker task, push or pop an undo
 * entry in History, then re-read only the touched nodes from disk. A non-null _cts makes the
 * file-changing actions return at once and disables the undo button. After any change,
 * RefreshNodesFromDisk restats nodes, prunes vanished ones and recomputes folder state before the
 * view is redrawn.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using FolderSync.Core;

namespace FolderSync.Views;

public partial class MainWindow : Window
{
    // ------------------------------- copy

    private async Task CopySelectedAsync(Side from)
    {
        // Does nothing without a comparison result or while _cts is set.
        if (_result == null || _cts != null) return;
        var to = Other(from);
        var src = RootOf(from);
        var dst = RootOf(to);
        var tops = SelectedTopNodes();

        // The description names the item when one top node is selected, otherwise gives an
        // N0-formatted count, e.g. "Copy 1,234 items → " followed by the side name.
        var job = new CopyJob
        {
            Verify = VerifyAfterCopy,
            UseTrash = UseTrash,
            SourceRoot = src,
            TargetRoot = dst,
            Description = tops.Count == 1
                ? $"Copy {tops[0].Name} → {SideName(to)}"
                : $"Copy {tops.Count:N0} items → {SideName(to)}"
        };
        // Collects every node whose disk state the job may change, so only those are restatted at
        // the end instead of rescanning both trees.
        var affected = new HashSet<CompareNode>();

        foreach (var top in tops)
        {
            // the parent folders of the selected item must exist on the target side
            for (var p = top.Parent; p != null && p.Parent != null; p = p.Parent)
                if (MetaOf(p, to) == null) { job.DirsToCreate.Add(Path.Join(dst, p.RelativePath)); affected.Add(p); }

            foreach (var n in top.SelfAndDescendants())
            {
                var m = MetaOf(n, from);
                var existing = MetaOf(n, to);
                // Items that exist only on the target side have nothing to copy from and are
                // skipped.
                if (m == null) continue;
                if (m.IsDirectory)
                {
                    // A folder is created unless the target already holds a directory at that
                    // path, so a file of the same name there does not count.
                    if (existing is not { IsDirectory: true }) { job.DirsToCreate.Add(Path.Join(dst, n.RelativePath)); affected.Add(n); }
                }
                else if (n.Status != ItemStatus.Identical || existing == null)
                {
                    // Files are copied when they differ or are missing on the target; the last
                    // argument records that a file already sits at the target path.
                    job.Files.Add(new FileCopy(
                        Path.Join(src, n.RelativePath),
                        Path.Join(dst, n.RelativePath),
                        m.Size, m.LastWriteUtc,
                        existing is { IsDirectory: false }));
                    affected.Add(n);
                }
            }
        }
        // A parent path is always shorter than any path below it, so sorting by length creates
        // parents before their children.
        job.DirsToCreate.Sort((a, b) => a.Length.CompareTo(b.Length));
        // The comparison snapshot can be stale, so folders that already exist on disk are dropped
        // from the plan here.
        job.DirsToCreate.RemoveAll(Directory.Exists);

        // An empty plan means every selected file is identical and present, or nothing selected
        // exists on the source side.
        if (job.Files.Count == 0 && job.DirsToCreate.Count == 0)
        {
            await Dialogs.Info(this, "Nothing to copy", $"The selected items are identical or do not exist on the {SideName(from)} side.");
            return;
        }

        if (PreviewFirst)
        {
            // The preview may hand back an edited job; null or an empty job counts as cancel.
            var preview = new PreviewWindow(job, $"Copy → {SideName(to)}");
            var previewed = await preview.ShowAsync(this);
            if (previewed is null || previewed.IsEmpty) return;
            job = previewed;
        }
        else if (job.OverwriteCount > 0)
        {
            // Without a preview, only a plan that replaces existing files asks for confirmation,
            // styled as dangerous when old versions are not kept in the trash.
            var oldVersions = job.UseTrash ? $"The old versions go to the {Trash.Name} (undo with Ctrl+Z)." : "They will be overwritten permanently.";
            if (!await Dialogs.Confirm(this, "Overwrite files?",
                    $"Copy {job.Files.Count:N0} file(s) ({Format.Size(job.Files.Sum(f => f.Size))}) from {SideName(from)} to {SideName(to)}?\n\n" +
                    $"{job.OverwriteCount:N0} existing file(s) on the {SideName(to)} side will be replaced. {oldVersions}",
                    "Copy", "Cancel", danger: !job.UseTrash))
                return;
        }

        // The thread count is read once here and captured, so a later change in the UI does not
        // affect this run.
        var threads = Threads;
        var undo = new UndoEntry(job.Description);
        var details = new List<string>
        {
            $"Source: {src}",
            $"Target: {dst}",
            $"Plan: {job.Summary}",
            $"Recycle bin/undo: {(job.UseTrash ? "yes" : "no")}, verify: {(job.Verify ? "yes" : "no")}, threads: {threads}"
        };
        details.AddRange(tops.Take(20).Select(t => $"Selected: {t.RelativePath}"));
        if (tops.Count > 20) details.Add($"… and {tops.Count - 20:N0} more selected item(s)");

        await RunOperationAsync("Copy", $"{job.Description} ({src} → {dst})", details,
            async (p, ct) =>
            {
                try
                {
                    // Task.Run keeps the copy off the UI thread; the job records reversible steps
                    // into undo as it goes.
                    var summary = await Task.Run(() => Copier.ExecuteAsync(job, threads, p, ct, undo), ct);
                    return "Copy finished: " + summary;
                }
                finally
                {
                    // Pushed in finally, so a failed or cancelled copy still leaves an undo entry
                    // for the files already written.
                    History.Push(undo);
                }
            });

        // Runs after the operation has completed or failed, so the tree reflects whatever actually
        // reached the disk.
        RefreshNodesFromDisk(affected);
    }

    // ------------------------------- delete

    private async Task DeleteSelectedAsync(Side side)
    {
        if (_result == null || _cts != null) return;
        // Only selected items that exist on the chosen side are deletion targets.
        var targets = SelectedTopNodes().Where(n => MetaOf(n, side) != null).ToList();
        if (targets.Count == 0) return;

        var root = RootOf(side);
        var useTrash = UseTrash;
        // The dialog lists at most 15 items, marking folders with an icon, and summarises the rest
        // as a count.
        var preview = string.Join("\n", targets.Take(15).Select(n => (n.IsDirectory ? "📁 " : "") + n.RelativePath));
        if (targets.Count > 15) preview += $"\n… and {targets.Count - 15:N0} more";

        // The trash and permanent variants differ in wording and button text; the last argument
        // marks the permanent one as dangerous.
        bool ok = useTrash
            ? await Dialogs.Confirm(this, $"Delete from {SideName(side)}?",
                $"Move {targets.Count:N0} item(s) from the {SideName(side)} folder to the {Trash.Name}?\n" +
                $"You can undo this with Ctrl+Z.\n\n{preview}", $"Move to {Trash.Name}", "Cancel", false)
            : await Dialogs.Confirm(this, $"Delete from {SideName(side)}?",
                $"PERMANENTLY delete {targets.Count:N0} item(s) from the {SideName(side)} folder?\n" +
                $"Folders are deleted including all their contents. This cannot be undone.\n\n{preview}",
                "Delete permanently", "Cancel", true);
        if (!ok) return;

        // Deleting a folder removes everything below it, so all descendants are refreshed too.
        var affected = new HashSet<CompareNode>(targets.SelectMany(t => t.SelfAndDescendants()));
        var paths = targets.Select(n => Path.Join(root, n.RelativePath)).ToList();
        var description = targets.Count == 1
            ? $"Delete {targets[0].Name} ({SideName(side)})"
            : $"Delete {targets.Count:N0} items ({SideName(side)})";

        var details = paths.Take(50).Select(x => "Item: " + x).ToList();
        if (paths.Count > 50) details.Add($"… and {paths.Count - 50:N0} more");
        // Inserted at index 0 so the delete mode heads the details list.
        details.Insert(0, useTrash ? $"To: {Trash.Name} (undoable)" : "PERMANENT delete");

        await RunOperationAsync("Delete", description, details, async (p, ct) =>
        {
            // The undo entry is pushed only after DeleteItems returns; if it throws, History is
            // left unchanged.
            var undo = await Task.Run(() => Copier.DeleteItems(description, paths, useTrash, root, p, ct), ct);
            History.Push(undo);
            // Counts paths that no longer exist on disk, so the message reports what was really
            // removed rather than what was requested.
            var gone = paths.Count(x => !File.Exists(x) && !Directory.Exists(x));
            return useTrash
                ? $"Moved {gone:N0} item(s) to the {Trash.Name}. Press Ctrl+Z to undo."
                : $"Deleted {gone:N0} item(s) permanently.";
        });

        RefreshNodesFromDisk(affected);
    }

    // ------------------------------- undo

    private void UpdateUndoButton()
    {
        var last = History.Last;
        // Undo stays disabled while an operation holds _cts; the tooltip still shows the last
        // entry and the history size.
        UndoButton.IsEnabled = last != null && _cts == null;
        ToolTip.SetTip(UndoButton, last == null
            ? "Nothing to undo"
            : $"Undo: {last.Description} ({last.Time:HH:mm:ss})  —  Ctrl+Z\n{History.Entries.Count} step(s) in history");
    }

    private async Task UndoLastAsync()
    {
        if (_cts != null) return;
        var entry = History.Last;
        if (entry == null) return;
        if (!await Dialogs.Confirm(this, "Undo",
                $"Undo \"{entry.Description}\" ({entry.Time:HH:mm:ss})?\n\nThis will {entry.Summary}",
                "Undo", "Cancel", false)) return;

        // The entry is popped before it runs, so it leaves History even when some items fail to
        // restore.
        History.Pop();
        var errors = new List<string>();
        await RunOperationAsync("Undo", $"Undo \"{entry.Description}\" (from {entry.Time:yyyy-MM-dd HH:mm:ss})",
            new[] { "Will " + entry.Summary.Replace("\n", " ") }, (p, ct) => Task.Run(() =>
            {
                // An undo runs to the end once started, so it never leaves an entry half reversed.
                errors.AddRange(entry.Execute());
                // errors is filled on the worker thread and read again on the UI thread after the
                // await, once the task has finished.
                foreach (var problem in errors) p.ErrorMessage(problem);
                return errors.Count == 0 ? "Undo finished OK." : $"Undo finished with {errors.Count} problem(s). See the log.";
            }, ct));
        // Refreshes the paths the entry touched, on either side.
        RefreshPathsFromDisk(entry.AffectedPaths);
        if (errors.Count > 0)
            await Dialogs.ShowText(this, "Undo — some items could not be restored", string.Join(Environment.NewLine, errors));
    }

    private void RefreshPathsFromDisk(IEnumerable<string> fullPaths)
    {
        if (_result == null) return;
        var nodes = new HashSet<CompareNode>();
        var f = Filter;
        foreach (var full in fullPaths)
        {
            // Resolves the path against the left root first, then the right; paths outside both
            // roots or equal to a root give null or empty and are skipped.
            var rel = PathUtil.RelativeTo(_result.LeftRoot, full) ?? PathUtil.RelativeTo(_result.RightRoot, full);
            if (string.IsNullOrEmpty(rel)) continue;
            var n = FolderComparer.GetOrCreateNode(_result.Root, rel);
            // Adds the node and its ancestors up to, but not including, the root so folder states
            // can be recomputed.
            for (var p = n; p.Parent != null; p = p.Parent) nodes.Add(p);
            foreach (var c in n.SelfAndDescendants()) nodes.Add(c);
            // also reveal files that the action put in place
            foreach (var root in new[] { _result.LeftRoot, _result.RightRoot })
            {
                var sub = Path.Join(root, rel);
                if (Directory.Exists(sub))
                {
                    try
                    {
                        // Rescans a restored folder to create nodes for files the undo put back
                        // that the tree has never seen; scan errors are ignored and the rest still
                        // refreshes.
                        foreach (var rp in Scanner.Scan(sub, f, CancellationToken.None).Keys)
                            nodes.Add(FolderComparer.GetOrCreateNode(_result.Root, Path.Join(rel, rp)));
                    }
                    catch { }
                }
            }
        }
        RefreshNodesFromDisk(nodes);
    }

    private void RefreshNodesFromDisk(IEnumerable<CompareNode> nodes)
    {
        if (_result == null) return;
        foreach (var n in nodes)
        {
            // Both sides are restatted because an action may have changed either root.
            n.Left = Stat(Path.Join(_result.LeftRoot, n.RelativePath));
            n.Right = Stat(Path.Join(_result.RightRoot, n.RelativePath));
            // Reclassification is skipped when both sides agree on being a folder or both are
            // gone; e.g. left folder and right missing gives true vs null, so it is reclassified.
            if (n.IsDirectory && n.Left?.IsDirectory == n.Right?.IsDirectory) continue;
            FolderComparer.Reclassify(n);
        }
        // Nodes missing on both sides are pruned, then children are re-sorted and folder states
        // recomputed before redrawing.
        Prune(_result.Root);
        FolderComparer.SortChildren(_result.Root);
        FolderComparer.RecomputeFolders(_result.Root);
        RefreshView();
        UpdateSummary();
    }

    private static void Prune(CompareNode node)
    {
        // Children are removed before the recursion, so removed subtrees are never visited.
        node.Children.RemoveAll(c => c.Left == null && c.Right == null);
        foreach (var c in node.Children) Prune(c);
    }

    private static FileMeta? Stat(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A file is checked first; a folder is reported with size 0. Any exception yields
            // null, the same as a missing path.
            if (fi.Exists) return new FileMeta(false, fi.Length, fi.LastWriteTimeUtc);
            var di = new DirectoryInfo(path);
            if (di.Exists) return new FileMeta(true, 0, di.LastWriteTimeUtc);
        }
        catch { }
        return null;
    }

    // ------------------------------- misc

    private void OpenDiff()
    {
        if (_result == null) return;
        // Only a selected file opens a diff; folders and an empty selection do nothing.
        if (ResultsGrid.SelectedItem is not CompareNode { IsDirectory: false } n) return;
        var win = new DiffWindow(n.RelativePath, Path.Join(_result.LeftRoot, n.RelativePath), Path.Join(_result.RightRoot, n.RelativePath), _result.LeftRoot, _result.RightRoot, () => UseTrash);
        // When the diff window changes either file, only that node is re-read.
        win.FilesChanged += () => RefreshNodesFromDisk(new[] { n });
        win.Show(this);
    }

    private async Task OpenSelectedAsync(Side side)
    {
        // Requires the selected item to exist on the requested side.
        if (_result == null || ResultsGrid.SelectedItem is not CompareNode n || MetaOf(n, side) == null) return;
        var path = Path.Join(RootOf(side), n.RelativePath);
        bool ok;
        if (n.IsDirectory) ok = await TopLevel.GetTopLevel(this)!.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
        else ok = await TopLevel.GetTopLevel(this)!.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        if (!ok) StatusText.Text = "Could not open " + path;
    }

    private void RevealSelected(Side side)
    {
        if (_result == null || ResultsGrid.SelectedItem is not CompareNode node) return;
        while (node.Parent != null && MetaOf(node, side) == null) node = node.Parent;
        // The loop above climbs to the nearest ancestor present on that side; reaching the root
        // reveals the root folder itself.
        var target = node.Parent == null ? RootOf(side) : Path.Join(RootOf(side), node.RelativePath);
        try
        {
            // Windows and macOS can highlight the item in the file manager; xdg-open cannot
            // select, so it opens the folder itself or the folder containing the file.
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", "/select,\"" + target + "\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { "-R", target });
            else
                Process.Start(new ProcessStartInfo("xdg-open", Directory.Exists(target) ? target : Path.GetDirectoryName(target)!) { UseShellExecute = false });
        }
        catch (Exception ex) { StatusText.Text = "Could not open file manager: " + ex.Message; }
    }

    private async Task CopyPathAsync()
    {
        var paths = SelectedNodes().Select(n => n.RelativePath).ToList();
        // Nothing happens when the selection is empty or no clipboard is available.
        if (paths.Count == 0 || Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, paths));
        StatusText.Text = paths.Count == 1 ? "Copied " + paths[0] : $"Copied {paths.Count:N0} relative paths";
    }

    private async Task ExportReportAsync()
    {
        if (_result == null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export comparison report",
            SuggestedFileName = $"folder-compare-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV file") { Patterns = new[] { "*.csv" } } }
        });
        if (file == null) return;
        await using var stream = await file.OpenWriteAsync();
        // UTF8Encoding(true) writes a byte order mark at the start of the CSV.
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true));
        // Identical entries are included, so the report covers the whole comparison.
        await writer.WriteAsync(Report.ToCsv(_result, includeIdentical: true));
        StatusText.Text = "Report exported to " + file.Name;
    }

    private void ShowLogMenu()
    {
        var menu = new MenuFlyout();
        var open = new MenuItem { Header = "Open today's log file" };
        open.Click += async (_, _) =>
        {
            // Flushes pending entries so the opened file shows the latest lines.
            Log.Flush();
            if (File.Exists(Log.CurrentFile)) await TopLevel.GetTopLevel(this)!.Launcher.LaunchFileInfoAsync(new FileInfo(Log.CurrentFile));
            else StatusText.Text = "No log yet today (" + Log.CurrentFile + ")";
        };
        var folder = new MenuItem { Header = "Open log folder" };
        folder.Click += async (_, _) =>
        {
            // Creates the folder first so there is something to open even before any log has been
            // written.
            Directory.CreateDirectory(Log.Directory);
            await TopLevel.GetTopLevel(this)!.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Log.Directory));
        };
        // The flyout is rebuilt on each call, so the check mark always reflects the current
        // setting.
        var detailed = new MenuItem { Header = (Log.Detailed ? "✓ " : "    ") + "Log every file (detailed, large log files)" };
        detailed.Click += (_, _) =>
        {
            Log.Detailed = !Log.Detailed;
            Log.Info("Detailed file logging turned " + (Log.Detailed ? "on" : "off"));
            StatusText.Text = "Detailed file logging is " + (Log.Detailed ? "on" : "off") + ".";
            // The toggle is persisted immediately together with the other settings.
            SaveSettings();
        };
        // A disabled item that only shows where the logs are stored.
        var where = new MenuItem { Header = Log.Directory, IsEnabled = false };
        menu.Items.Add(open);
        menu.Items.Add(folder);
        menu.Items.Add(new Separator());
        menu.Items.Add(detailed);
        menu.Items.Add(new Separator());
        menu.Items.Add(where);
        menu.ShowAt(LogButton);
    }

    private async Task ReportInterruptedAsync()
    {
        // Returns the operations the log shows as started but not finished; an empty list shows no
        // dialog.
        var interrupted = Log.FindInterrupted();
        if (interrupted.Count == 0) return;
        var detail = string.Join("\n\n", interrupted.Select(m => $"• {m.Kind}: {m.Description}\n" +
            $"   started:  {m.Started:yyyy-MM-dd HH:mm:ss}\n" +
            $"   last log: {m.LastUpdate:yyyy-MM-dd HH:mm:ss} — {m.LastProgress}"));
        if (await Dialogs.Confirm(this, "Previous operation did not finish",
                "FolderSync was closed unexpectedly while it was working (crash, power failure, restart or shutdown):\n\n" + detail +
                "\n\nThe target folder may be incomplete. Run Compare / Validate, or start the copy again — only missing and changed files will be copied.",
                "Open log", "Close"))
        {
            // Opens today's log only if it exists.
            if (File.Exists(Log.CurrentFile))
                await TopLevel.GetTopLevel(this)!.Launcher.LaunchFileInfoAsync(new FileInfo(Log.CurrentFile));
        }
    }

    private void SaveSettings()
    {
        // Copies the current UI state into _settings before writing it, storing null text fields
        // as empty strings.
        _settings.LeftFolder = LeftPath.Text ?? "";
        _settings.RightFolder = RightPath.Text ?? "";
        _settings.Exclude = ExcludeBox.Text ?? "";
        _settings.CompareMode = SelectedCompareMode;
        _settings.CopyMode = SelectedCopyMode;
        _settings.VerifyAfterCopy = VerifyAfterCopy;
        _settings.PreviewBeforeCopy = PreviewFirst;
        _settings.UseTrash = UseTrash;
        _settings.DetailedLog = Log.Detailed;
        _settings.Threads = Threads;
        _settings.Save();
    }
}
