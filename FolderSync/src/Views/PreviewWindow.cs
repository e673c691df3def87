/*
 * Builds a reviewable list of a copy job's planned deletions, folder creations and file copies,
 * then returns a new job that holds only the entries the user kept. The constructor flattens the
 * job into PreviewItem rows, wires the controls, and runs the filter and summary once. Each row's
 * PropertyChanged refreshes the summary. Bulk changes set _suppressSummary so the summary is
 * rebuilt once afterwards. Awaiting ShowAsync gives the result, which depends on _accepted, and
 * only the Start button sets that.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using FolderSync.Core;

namespace FolderSync.Views;

public partial class PreviewWindow : Window
{
    /// <summary>
    /// Holds every row in build order: directory deletions, file deletions, folder creations, then
    /// copies sorted by target path. The grid only ever shows a filtered list built from it.
    /// </summary>
    private readonly List<PreviewItem> _items = [];
    private readonly CopyJob _job;
    /// <summary>
    /// Set only by the Start button. Closing any other way leaves it false, so ShowAsync returns
    /// null.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// While true, UpdateSummary returns at once, so a bulk change of N rows causes one summary
    /// rebuild instead of N.
    /// </summary>
    private bool _suppressSummary;

    public PreviewWindow() : this(new CopyJob(), "") { }

    public PreviewWindow(CopyJob job, string actionName)
    {
        InitializeComponent();
        _job = job;
        Title = "Preview — " + job.Description;

        // Shows the path relative to the target root when one is set and RelativeTo yields a
        // value. Otherwise the full path is kept, so an empty TargetRoot leaves every path
        // unchanged.
        string Rel(string p) => job.TargetRoot is { } r && r.Length > 0 && PathUtil.RelativeTo(r, p) is { } x ? x : p;

        foreach (string dir in job.DirsToDelete)
            _items.Add(new PreviewItem(PreviewAction.Delete, dir, Rel(dir), 0, true, null));
        foreach (string file in job.FilesToDelete)
            _items.Add(new PreviewItem(PreviewAction.Delete, file, Rel(file), SafeSize(file), false, null));
        foreach (string dir in job.DirsToCreate)
            _items.Add(new PreviewItem(PreviewAction.CreateFolder, dir, Rel(dir), 0, true, null));
        // Only copy rows carry a FileCopy. Later code uses a non-null Copy to tell copies apart
        // from folders and deletions.
        foreach (FileCopy f in job.Files.OrderBy(f => f.Target, StringComparer.OrdinalIgnoreCase))
            _items.Add(new PreviewItem(f.Overwrites ? PreviewAction.Overwrite : PreviewAction.NewFile,
                                       f.Target, Rel(f.Target), f.Size, false, f));

        foreach (PreviewItem it in _items) it.PropertyChanged += (_, _) => UpdateSummary();

        RootsText.Text = job.SourceRoot + "  →  " + job.TargetRoot;
        int deletes = job.DeleteCount, overwrites = job.OverwriteCount;
        // The New count is derived as total copies minus overwrites, so 10 files with 3 overwrites
        // shows "New (7)".
        ShowNew.Content = $"+ New ({job.Files.Count - overwrites:N0})";
        ShowOverwrite.Content = $"~ Overwrite ({overwrites:N0})";
        ShowFolders.Content = $"Folders ({job.DirsToCreate.Count:N0})";
        ShowDelete.Content = $"− Delete ({deletes:N0})";
        ShowDelete.IsVisible = deletes > 0;
        ShowOverwrite.IsVisible = overwrites > 0;

        TrashInfo.Text = job.UseTrash
            ? (deletes + overwrites > 0
                ? "♻ Overwritten and deleted items are moved to the " + Trash.Name + " — this copy can be undone."
                : "This copy can be undone (new files and folders are removed again).")
            : (deletes + overwrites > 0
                ? $"⚠ {Trash.Name} is turned off: {overwrites:N0} overwrite(s) and {deletes:N0} deletion(s) are PERMANENT."
                : "");
        TrashInfo.Foreground = job.UseTrash ? Palette.Identical : Palette.Error;

        StartButton.Content = actionName;

        foreach (ToggleButton tb in new[] { ShowNew, ShowOverwrite, ShowFolders, ShowDelete })
            tb.IsCheckedChanged += (_, _) => ApplyFilter();
        SearchBox.TextChanged += (_, _) => ApplyFilter();
        IncludeAllButton.Click += (_, _) => IncludeShown(true);
        ExcludeAllButton.Click += (_, _) => IncludeShown(false);
        StartButton.Click += (_, _) => { _accepted = true; Close(); };
        CancelButton.Click += (_, _) => Close();
        // Tunnel routing lets the window see Space before the grid handles the key itself.
        ItemsGrid.AddHandler(KeyDownEvent, OnGridKeyDown, RoutingStrategies.Tunnel);

        ApplyFilter();
        UpdateSummary();
    }

    /// <summary>Shows the dialog; returns the job trimmed to what the user kept, or null if cancelled.</summary>
    public async Task<CopyJob?> ShowAsync(Window owner)
    {
        await ShowDialog(owner);
        if (!_accepted) return null;

        var result = new CopyJob
        {
            Description = _job.Description,
            SourceRoot = _job.SourceRoot,
            TargetRoot = _job.TargetRoot,
            Verify = _job.Verify,
            UseTrash = _job.UseTrash,
            Skipped = _job.Skipped + _items.Count(i => !i.Include && i.Copy is not null),
        };
        foreach (PreviewItem i in _items.Where(i => i.Include))
        {
            switch (i.Action)
            {
                case PreviewAction.NewFile or PreviewAction.Overwrite:
                    result.Files.Add(i.Copy!);
                    break;
                case PreviewAction.CreateFolder:
                    result.DirsToCreate.Add(i.FullPath);
                    break;
                case PreviewAction.Delete:
                    (i.IsDirectory ? result.DirsToDelete : result.FilesToDelete).Add(i.FullPath);
                    break;
            }
        }
        // The trimmed lists were filled in preview order, so the job is passed through
        // Copier.SortJob before it is returned.
        Copier.SortJob(result);
        return result;
    }

    private static long SafeSize(string path)
    {
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    private bool Visible(PreviewItem i)
    {
        // Any action other than the three named ones, which here is Delete, follows the Delete
        // toggle.
        bool shown = i.Action switch
        {
            PreviewAction.NewFile => ShowNew.IsChecked == true,
            PreviewAction.Overwrite => ShowOverwrite.IsChecked == true,
            PreviewAction.CreateFolder => ShowFolders.IsChecked == true,
            _ => ShowDelete.IsChecked == true,
        };
        // The search is trimmed and matched case-insensitively against the relative path. A null
        // or blank search matches every row.
        string? search = SearchBox.Text?.Trim();
        return shown && (string.IsNullOrEmpty(search) || i.RelativePath.Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    private void ApplyFilter()
    {
        ItemsGrid.ItemsSource = _items.Where(Visible).ToList();
    }

    private void IncludeShown(bool include)
    {
        _suppressSummary = true;
        // Only rows that pass the current toggles and search change, and hidden rows keep their
        // state.
        foreach (PreviewItem i in _items.Where(Visible)) i.Include = include;
        _suppressSummary = false;
        UpdateSummary();
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        var selected = ItemsGrid.SelectedItems.OfType<PreviewItem>().ToList();
        if (selected.Count == 0) return;
        // The new state is the opposite of the first selected row and is applied to all of them,
        // so a mixed selection becomes uniform instead of each row flipping.
        bool include = !selected[0].Include;
        _suppressSummary = true;
        foreach (PreviewItem i in selected) i.Include = include;
        _suppressSummary = false;
        UpdateSummary();
        // Marked handled so the grid does not also act on the Space key.
        e.Handled = true;
    }

    private void UpdateSummary()
    {
        if (_suppressSummary) return;
        var kept = _items.Where(i => i.Include).ToList();
        int files = kept.Count(i => i.Copy is not null);
        // Bytes are summed over copy rows only, so sizes of files to delete are not counted.
        long bytes = kept.Where(i => i.Copy is not null).Sum(i => i.Size);
        int deletes = kept.Count(i => i.Action == PreviewAction.Delete);
        int folders = kept.Count(i => i.Action == PreviewAction.CreateFolder);
        // Counts every unticked row, whatever its action.
        int excluded = _items.Count - kept.Count;

        var parts = new List<string> { $"{files:N0} file(s) to copy ({Format.Size(bytes)})" };
        if (folders > 0) parts.Add($"{folders:N0} folder(s) to create");
        if (deletes > 0) parts.Add($"{deletes:N0} item(s) to delete");
        if (_job.Skipped > 0) parts.Add($"{_job.Skipped:N0} unchanged skipped");
        if (excluded > 0) parts.Add($"{excluded:N0} excluded by you");
        SummaryText.Text = string.Join(" · ", parts);
        // Start is disabled when nothing is kept, for example after Exclude all with every row
        // shown.
        StartButton.IsEnabled = kept.Count > 0;
    }
}
