/*
 * Runs the window's two long operations, copying one folder tree onto another and comparing two
 * trees, and shows the comparison in a grid as an expandable tree or a flat file list.
 * CopyAllAsync and CompareAsync read their settings from the controls, then pass a work delegate
 * to RunOperationAsync. RunOperationAsync owns the shared _cts, _progress and _op state, disables
 * the inputs through SetBusy and resets everything in its finally block. A finished compare is
 * stored in _result and drawn by RefreshView, which rebuilds _rows from the visibility map filled
 * by ComputeVisibility. ToggleExpand then inserts or removes rows in _rows in place, and key and
 * click handlers route to these methods.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using FolderSync.Core;
namespace FolderSync.Views;
/// <summary>The application window: the comparison grid, filters, and background copy/compare operations
/// with a progress bar and cooperative cancellation.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate (null) checkbox counts as unchecked.
    /// </summary>
    private bool PreviewFirst => PreviewBox.IsChecked == true;

    // ---------- background operations ----------

    async Task RunOperationAsync(string name, string description, IEnumerable<string> details, Func<OperationProgress, CancellationToken, Task<string?>> work)
    {
        // _cts also serves as the busy flag, so a second request such as F5 during a copy returns
        // silently without running its work.
        if (_cts != null) return; // one operation at a time

        _cts = new CancellationTokenSource();
        _progress = new OperationProgress();
        _op = OperationLog.Start(name, description, _progress, details);
        // This must follow the assignment of _cts, because UpdateActionButtons inside SetBusy
        // reads _cts to decide that the window is busy.
        SetBusy(true);
        _timer.Start();
        string? finalMessage = null;

        try
        {
            // The delegate's string becomes the status text; a null return logs "<name> finished"
            // and leaves StatusText as the last progress update set it.
            finalMessage = await work(_progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            finalMessage = name + " cancelled.";
            _op.Cancelled();
        }
        catch (Exception ex)
        {
            finalMessage = name + " failed: " + ex.Message;
            _op.Failed(ex);
            // This shows the full exception text, and because it is awaited, the finally block and
            // the re-enabling of controls wait until the dialog closes.
            await Dialogs.Info(this, name + " failed", ex.ToString());
        }
        finally
        {
            // The success flag comes only from the per-file errors collected in _progress, not
            // from whether the work threw.
            _op.Finish(finalMessage ?? name + " finished", _progress.Errors.IsEmpty);
            _op.Dispose();
            _op = null;
            _timer.Stop();
            // The spread copies the errors, so _lastErrors keeps this run's list after the next
            // run replaces _progress.
            _lastErrors = [.. _progress.Errors];
            ErrorsButton.Content = $"⚠ {_lastErrors.Count:N0} errors";
            ErrorsButton.IsVisible = _lastErrors.Count > 0;
            _cts.Dispose();
            _cts = null;
            // _cts is already null here, so UpdateActionButtons inside SetBusy sees the window as
            // idle again.
            SetBusy(false);
            if (finalMessage != null) StatusText.Text = finalMessage;
        }
    }

    void SetBusy(bool busy)
    {
        Progress.IsVisible = busy;
        CancelButton.IsVisible = busy;
        // These are the setting inputs; the result-action buttons are enabled separately by
        // UpdateActionButtons, which SetBusy calls next.
        Control[] toggle = [
            CopyAllButton, CompareButton, LeftBrowse, RightBrowse, SwapButton, LeftPath, RightPath,
            ExcludeBox, CopyModeBox, CompareModeBox, ThreadsBox, VerifyBox, LeftRecent, RightRecent,
            PreviewBox, TrashBox,
        ];
        foreach (var c in toggle) c.IsEnabled = !busy;
        UpdateActionButtons();
        UpdateUndoButton();
    }

    void UpdateProgress()
    {
        var p = _progress;
        // _progress is null until the first operation starts.
        if (p is null) return;
        Progress.IsIndeterminate = p.Indeterminate;
        Progress.Value = p.Fraction;
        var sb = new StringBuilder(p.Phase);
        // File counts appear only when progress is determinate and has a file total, giving text
        // like "Phase: 12 / 40 files, done / total size, rate/s, ~eta left — current item".
        if (!p.Indeterminate && p.TotalFiles > 0)
        {
            sb.Append($": {p.DoneFiles:N0} / {p.TotalFiles:N0} files");
            if (p.TotalBytes > 0) sb.Append($", {Format.Size(p.DoneBytes)} / {Format.Size(p.TotalBytes)}");
            if (p.BytesPerSecond > 0) sb.Append($", {Format.Size((long)p.BytesPerSecond)}/s");
            if (p.Eta is { } eta) sb.Append($", ~{Format.Duration(eta)} left");
        }
        if (!string.IsNullOrEmpty(p.Current)) sb.Append(" — ").Append(p.Current);
        StatusText.Text = sb.ToString();
    }

    async Task CopyAllAsync()
    {
        var folders = await GetFoldersAsync(rightMustExist: false);
        if (folders is null) return;
        var (a, b) = folders.Value;

        // Every setting is captured here on the UI thread, because the planning and execution
        // below run inside Task.Run, where Avalonia controls must not be touched.
        var mode = SelectedCopyMode;
        var filter = Filter;
        var threads = Threads;
        var verify = VerifyAfterCopy;
        var useTrash = UseTrash;
        var preview = PreviewFirst;
        var details = Log.CopyDetails(a, b, mode, verify, useTrash, threads, ExcludeBox.Text, "FolderSync app");

        await RunOperationAsync("Copy", $"Copy {a} → {b}", details, async (p, ct) =>
        {
            // Passing ct to Task.Run as well means an already cancelled token stops the plan
            // before it starts.
            var job = await Task.Run(() => Copier.PlanFolderCopyAsync(a, b, mode, filter, p, ct), ct);
            job.Verify = verify;
            job.UseTrash = useTrash;
            Log.DescribeCopyJob(_op, job);
            // Returning here happens before any UndoEntry exists, so an empty plan adds nothing to
            // History.
            if (job.IsEmpty)
            {
                ShowBanner(true, $"✓ Nothing to copy — the right folder is already up to date ({job.Skipped:N0} files checked by size + date).");
                return "Nothing to copy.";
            }

            // Preview first: the planned operations in full, before a byte is written or deleted.
            if (preview)
            {
                p.Phase               = "Waiting for preview";
                p.Current             = "";
                // The preview closing with no job, or returning an empty one, cancels the copy;
                // otherwise the job it returns replaces the planned one.
                if (await new PreviewWindow(job, "Start copy").ShowAsync(this) is not { } previewed || previewed.IsEmpty)
                    return "Copy cancelled in the preview.";
                job = previewed;
                // _op cannot be null inside the work delegate, because RunOperationAsync sets it
                // before calling the delegate and clears it only in its finally block.
                _op!.Note("Preview confirmed: " + job.Summary);
            }
            else if (job.DeleteCount > 0)
            {
                // The sample lists files first, then directories, capped at 15 lines; for example,
                // 40 deletions show 15 names and "… and 25 more".
                var sample = string.Join("\n", job.FilesToDelete.Concat(job.DirsToDelete).Take(15))
                           + (job.DeleteCount > 15 ? $"\n… and {job.DeleteCount - 15:N0} more" : "");
                var what = useTrash ? $"move {job.DeleteCount:N0} item(s) to the {Trash.Name}" : $"permanently DELETE {job.DeleteCount:N0} item(s)";
                // The last argument is true only when deletion is permanent rather than a move to
                // the trash.
                if (!await Dialogs.Confirm(this, "Mirror: delete extra items?",
                        $"Mirror mode will {what} from the right folder that do not exist in the left folder:\n\n{sample}",
                        "Delete and copy", "Cancel", !useTrash))
                    return "Copy cancelled.";
            }

            // Restarting here makes elapsed time start at execution, excluding planning and time
            // spent in the preview or confirmation dialog.
            p.Stopwatch.Restart();
            var undo = new UndoEntry(job.Description);
            CopySummary summary;
            try
            {
                // undo is handed to execution to be filled as it runs; if ExecuteAsync throws, the
                // finally still pushes it, and the exception then reaches RunOperationAsync.
                summary = await Task.Run(() => Copier.ExecuteAsync(job, threads, p, ct, undo), ct);
            }
            finally
            {
                History.Push(undo); // even a partial execution is recorded — Undo is exactly how you take it back
            }
            // A copy counts as clean only with zero copy errors and zero verification failures.
            var ok = summary.Errors == 0 && summary.VerifyFailures == 0;
            ShowBanner(ok, (ok ? "✓ Copy finished: " : "⚠ Copy finished with problems: ") + summary + (verify ? "" : ". Press Compare / Validate to check the result."));
            if (_result != null) { _result = null; RefreshView(); }   // the grid shows a result of the trees it compared
            return "Copy finished: " + summary;
        });
    }

    async Task CompareAsync()
    {
        var folders = await GetFoldersAsync(rightMustExist: true);
        if (folders is null) return;
        var (a, b) = folders.Value;

        var mode    = SelectedCompareMode;
        var filter  = Filter;
        var threads = Threads;
        var details = Log.CompareDetails(a, b, mode, threads, ExcludeBox.Text, "FolderSync app");

        await RunOperationAsync("Compare", $"Compare / validate {a} ↔ {b}", details, async (p, ct) =>
        {
            var result = await Task.Run(() => FolderComparer.CompareAsync(a, b, mode, filter, threads, p, ct), ct);
            // This marking runs before WarningCount is read on the next line.
            Copier.MarkPossiblyBadCopies(result);
            if (result.WarningCount > 0) p.Warning($"{result.WarningCount} potentially bad copies recorded (different content despite same size and date).");
            result.Elapsed = p.Stopwatch.Elapsed;
            Report.LogResult(_op, result, 1000);
            // The await above resumes on the UI thread, so the result can be stored and the grid
            // refreshed directly from here.
            _result = result;
            RefreshView();
            UpdateSummary();
            var c = Report.Count(result.Root);
            return $"Compare finished: {c.Different:N0} differ, {c.LeftOnly:N0} left-only, {c.RightOnly:N0} right-only, {c.Identical:N0} identical." +
                   (result.WarningCount > 0 ? $" ⚠ {result.WarningCount} potentially bad copies." : "");
        });
    }

    // ---------- grid: visible rows, filters ----------

    bool StatusVisible(ItemStatus s) => s switch
    {
        ItemStatus.Identical     => ShowIdentical.IsChecked == true,
        ItemStatus.Different     => ShowDifferent.IsChecked == true,
        ItemStatus.LeftOnly      => ShowLeftOnly.IsChecked == true,
        ItemStatus.RightOnly     => ShowRightOnly.IsChecked == true,
        _                        => true,
    };

    /// <summary>
    /// Null text becomes empty, which turns off name filtering in Matches.
    /// </summary>
    string SearchText => SearchBox.Text?.Trim() ?? "";

    /// <summary>
    /// The search is a case-insensitive substring test on the node's own name, not its path.
    /// </summary>
    bool Matches(CompareNode n) => StatusVisible(n.Status)
        && (SearchText.Length == 0 || n.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

    /// <summary>Computes visibility for the whole subtree (matching files plus their ancestors); returns whether the subtree is visible.</summary>
    bool ComputeVisibility(CompareNode n)
    {
        var anyChild = false;
        // The |= operator is not short-circuiting, so every child is visited and the whole subtree
        // gets an entry in _visible.
        foreach (var c in n.Children) anyChild |= ComputeVisibility(c);
        // A directory with children is visible on its own only while a search is active, so a
        // matching folder name shows. Otherwise it appears only through visible descendants. For
        // example, with Identical hidden and no search, a folder holding only identical files is
        // hidden.
        var self = Matches(n) && (!n.IsDirectory || n.Children.Count == 0 || SearchText.Length > 0);
        return _visible[n] = anyChild || self;
    }

    void RefreshView()
    {
        // The selection is remembered because replacing ItemsSource below clears it.
        var restoreSelection = ResultsGrid.SelectedItem as CompareNode;
        var rows = new List<CompareNode>();
        _visible.Clear();
        if (_result != null)
        {
            var flat = FlatViewToggle.IsChecked == true;
            if (flat)
            {
                // Flat view: every visible file, shown with its full path
                foreach (var n in _result.Root.SelfAndDescendants())
                    if (n.Parent != null && (!n.IsDirectory || n.Children.Count == 0) && Matches(n))
                    { n.ShowFullPath = true; rows.Add(n); }
            }
            else
            {
                // This must run before AddVisible, which treats any node missing from _visible as
                // hidden.
                ComputeVisibility(_result.Root);
                foreach (var c in _result.Root.Children) AddVisible(c, rows);
            }
            // Sorting is allowed only in flat view, because tree view depends on parents coming
            // before their descendants in _rows, which ToggleExpand uses when it inserts and
            // removes by index.
            ResultsGrid.CanUserSortColumns = flat;
        }
        // Node objects are reused across rebuilds, so every row is told to re-notify before
        // display.
        foreach (var r in rows) r.NotifyAll();
        _rows = new ObservableCollection<CompareNode>(rows);
        ResultsGrid.ItemsSource = _rows;

        EmptyHint.IsVisible = rows.Count == 0;
        EmptyHint.Text = _result == null
            ? "Drop two folders above and press Compare / Validate (F5).\nDifferences will appear here as a folder tree."
            : (_result.Root.Status == ItemStatus.Identical && ShowIdentical.IsChecked != true
                  ? "✓ No differences. Toggle \"= Identical\" to see all files."
                  : "Nothing matches the current filter.");

        // The old selection is restored only if that node is still among the new rows.
        if (restoreSelection != null && _rows.Contains(restoreSelection))
        {
            ResultsGrid.SelectedItem = restoreSelection;
            ResultsGrid.ScrollIntoView(restoreSelection, null);
        }
        UpdateFilterCounts();
        UpdateActionButtons();
    }

    /// <summary>Adds a node and, if expanded, its children, keeping rows in display order.</summary>
    void AddVisible(CompareNode n, List<CompareNode> rows)
    {
        // Children of a collapsed node are skipped here, but ComputeVisibility has already
        // recorded their visibility, so expanding them later needs no recompute.
        if (!_visible.TryGetValue(n, out var vis) || !vis) return;
        n.ShowFullPath = false;
        rows.Add(n);
        if (n.IsExpanded)
            foreach (var c in n.Children) AddVisible(c, rows);
    }

    void ToggleExpand(CompareNode node, bool? expand = null)
    {
        if (!node.CanExpand) return;
        var want = expand ?? !node.IsExpanded;
        // Asking for the current state is a no-op, which lets key handlers pass an explicit true
        // or false freely.
        if (want == node.IsExpanded) return;
        node.IsExpanded = want;
        node.NotifyAll();
        var i = _rows.IndexOf(node);
        // A node that is not displayed only has its flag changed; its rows appear at the next
        // RefreshView.
        if (i < 0) return;

        if (want)
        {
            var added = new List<CompareNode>();
            // Expansion reuses _visible from the last RefreshView, so the filter state at that
            // refresh decides which children appear.
            foreach (var c in node.Children) AddVisible(c, added);
            for (var k = 0; k < added.Count; k++) { added[k].NotifyAll(); _rows.Insert(i + 1 + k, added[k]); }
        }
        else
        {
            while (i + 1 < _rows.Count && _rows[i + 1].Depth > node.Depth) _rows.RemoveAt(i + 1);
        }
    }

    void SetExpandedAll(bool expanded)
    {
        if (_result == null) return;
        // The root has no Parent and is skipped; it is never a row.
        foreach (var n in _result.Root.SelfAndDescendants())
            if (n.Parent != null && n.IsDirectory) n.IsExpanded = expanded;
        RefreshView();
    }

    void UpdateFilterCounts()
    {
        var c = _result == null ? null : Report.Count(_result.Root);
        ShowDifferent.Content = $"≠ Different ({c?.Different ?? 0:N0})";
        ShowLeftOnly.Content  = $"◀ Only left ({c?.LeftOnly ?? 0:N0})";
        ShowRightOnly.Content = $"▶ Only right ({c?.RightOnly ?? 0:N0})";
        ShowIdentical.Content = $"= Identical ({c?.Identical ?? 0:N0})";
    }

    void UpdateSummary()
    {
        if (_result is not { } r)
        {
            SummaryBanner.IsVisible = false;
            return;
        }
        var c = Report.Count(r.Root);
        ShowBanner(c.AllIdentical, Report.Describe(c, r.Mode));
    }

    void ShowBanner(bool ok, string text)
    {
        SummaryBanner.IsVisible = true;
        SummaryBanner.Background = new SolidColorBrush(Color.Parse(ok ? "#262E9D5B" : "#26E08A00"));
        SummaryText.Foreground = ok ? Palette.Identical : Palette.Different;
        SummaryText.Text = text;
    }

    // expander button inside the grid: single (and repeat) click toggles this row
    void OnGridButtonClick(object? _, RoutedEventArgs e)
    {
        // The button must carry the "expand" tag and be bound to a node, so other buttons in the
        // grid are ignored.
        if (e.Source is Button { Tag: "expand", DataContext: CompareNode node })
        {
            ToggleExpand(node);
            e.Handled = true;
        }
    }

    void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Each click on the expander already toggles it, so a double tap there would otherwise
        // toggle a third time.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) != null) return; // expander button
        var node = ResultsGrid.SelectedItem as CompareNode;
        if (node == null) return;
        // Files open the diff; directories that cannot expand do nothing.
        if (node.CanExpand) ToggleExpand(node);
        else if (!node.IsDirectory) OpenDiff();
    }

    async void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        var n = ResultsGrid.SelectedItem as CompareNode;
        // Meta counts as Control so the Command key works the same way on macOS.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        switch (e.Key)
        {
            case Key.Left when ctrl:
                // Handled is set before the await, because event routing finishes synchronously
                // and would otherwise pass the key on.
                e.Handled = true;
                await CopySelectedAsync(Side.Right);
                break;
            case Key.Right when ctrl:
                e.Handled = true;
                await CopySelectedAsync(Side.Left);
                break;
            // The ctrl cases come first in the switch, so Ctrl plus an arrow copies instead of
            // expanding or collapsing.
            case Key.Right when n?.CanExpand == true:
                ToggleExpand(n, true);
                e.Handled = true;
                break;
            case Key.Left when n != null:
                // Left collapses an expanded node; otherwise it selects the parent, but never the
                // root and only if the parent is shown.
                if (n is { CanExpand: true, IsExpanded: true }) ToggleExpand(n, false);
                else if (n.Parent is { Parent: not null } p && _rows.Contains(p))
                {
                    ResultsGrid.SelectedItem = p;
                    ResultsGrid.ScrollIntoView(p, null);
                }
                e.Handled = true;
                break;
            case Key.Enter:
                if (n != null) { if (n.IsDirectory) ToggleExpand(n); else OpenDiff(); e.Handled = true; }
                break;
        }
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by a focused control, such as the grid's arrows, are not processed
        // again.
        if (e.Handled) return;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        if (e.Key == Key.F5)
        {
            e.Handled = true;
            await CompareAsync();
        }
        else if (e.Key == Key.Escape && _cts != null)
        {
            e.Handled = true;
            _cts.Cancel();
        }
        else if (ctrl && e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.C)
        {
            e.Handled = true;
            await CopyAllAsync();
        }
        else if (ctrl && e.Key == Key.F)
        {
            e.Handled = true;
            SearchBox.Focus();
        }
        else if (ctrl && e.Key == Key.Z)
        {
            e.Handled = true;
            await UndoLastAsync();
        }
    }

    // ---------- selection and action buttons ----------

    List<CompareNode> SelectedNodes() => ResultsGrid.SelectedItems?.OfType<CompareNode>().ToList() ?? [];

    /// <summary>The selected nodes without those whose ancestor is selected as well.</summary>
    List<CompareNode> SelectedTopNodes()
    {
        var nodes = SelectedNodes();
        var set = new HashSet<CompareNode>(nodes);
        // Each node's ancestor chain is checked against the selection. For example, selecting
        // folder A and A/x.txt yields only A, so an action does not process x.txt twice.
        return nodes.Where(n =>
        {
            for (var p = n.Parent; p != null; p = p.Parent)
                if (set.Contains(p)) return false;
            return true;
        }).ToList();
    }

    void UpdateActionButtons()
    {
        var busy = _cts != null;
        var sel = SelectedNodes();
        var can = sel.Count > 0 && !busy && _result != null;
        // A copy button needs at least one selected item that exists on the source side and is not
        // identical.
        CopyToRightButton.IsEnabled = can && sel.Any(n => n.Left != null && n.Status != ItemStatus.Identical);
        CopyToLeftButton.IsEnabled  = can && sel.Any(n => n.Right != null && n.Status != ItemStatus.Identical);
        DiffButton.IsEnabled        = can && sel.Count == 1 && !sel[0].IsDirectory;
        DeleteLeftButton.IsEnabled  = can && sel.Any(n => n.Left != null);
        DeleteRightButton.IsEnabled = can && sel.Any(n => n.Right != null);
        OpenLeftButton.IsEnabled    = can && sel.Count == 1 && sel[0].Left != null;
        OpenRightButton.IsEnabled   = can && sel.Count == 1 && sel[0].Right != null;
        ExportButton.IsEnabled      = _result != null && !busy;
        // Expand All and Collapse All depend only on having a result, not on whether an operation
        // is running.
        ExpandAllButton.IsEnabled = CollapseAllButton.IsEnabled = _result != null;
    }

    /// <summary>
    /// Callers must have a result; the action buttons that lead here are disabled while _result is
    /// null.
    /// </summary>
    string RootOf(Side side) => side == Side.Left ? _result!.LeftRoot : _result!.RightRoot;

    static FileMeta? MetaOf(CompareNode n, Side side) => side == Side.Left ? n.Left : n.Right;

    static Side Other(Side s) => s == Side.Left ? Side.Right : Side.Left;

    static string SideName(Side s) => s == Side.Left ? "left" : "right";
}
