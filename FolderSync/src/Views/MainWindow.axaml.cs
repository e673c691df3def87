/*
 * Main window of a two-folder compare-and-sync tool. The constructor restores saved settings into
 * the controls and wires every button, menu, drop zone and grid event to its handler; settings are
 * saved again when the window closes. Folder paths reach the text boxes by typing, browsing,
 * dropping or picking a recent entry, and GetFoldersAsync validates and normalizes them before an
 * operation uses them. The last comparison lives in _result, and Swap mirrors it along with the
 * paths. A running operation is tracked through _cts, which both the Cancel button and window
 * closing cancel, while _timer drives progress updates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FolderSync.Core;
using System.Collections.ObjectModel;

namespace FolderSync.Views;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Holds the last comparison and stays null until one exists; Swap mirrors this model and does
    /// nothing more when it is null.
    /// </summary>
    private CompareResult? _result;
    /// <summary>
    /// Closing treats a non-null value as an operation still in progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Each tick calls UpdateProgress, so progress is refreshed about every 150 ms while the timer
    /// runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private OperationProgress? _progress;
    private OperationLog? _op;
    private readonly Dictionary<CompareNode, bool> _visible = new();
    /// <summary>
    /// The grid is bound to this instance in the constructor, so rows are shown through this
    /// collection.
    /// </summary>
    private ObservableCollection<CompareNode> _rows = new();
    /// <summary>
    /// The Errors button lists these one per line, with their count in the dialog title.
    /// </summary>
    private List<string> _lastErrors = new();

    public MainWindow()
    {
        InitializeComponent();

        // restore settings
        LeftPath.Text = _settings.LeftFolder;
        RightPath.Text = _settings.RightFolder;
        ExcludeBox.Text = _settings.Exclude;
        // The enum value is used directly as the list index, so the combo box items must follow
        // the enum's order.
        CompareModeBox.SelectedIndex = (int)_settings.CompareMode;
        CopyModeBox.SelectedIndex = (int)_settings.CopyMode;
        VerifyBox.IsChecked = _settings.VerifyAfterCopy;
        ThreadsBox.Value = _settings.Threads;
        PreviewBox.IsChecked = _settings.PreviewBeforeCopy;
        TrashBox.IsChecked = _settings.UseTrash;
        TrashBox.Content = "Use " + Trash.Name + " (undo)";
        Log.Detailed = _settings.DetailedLog;

        SetupDropZone(LeftDrop, LeftPath, true);
        SetupDropZone(RightDrop, RightPath, false);

        LeftBrowse.Click += async (_, _) => await BrowseAsync(LeftPath);
        RightBrowse.Click += async (_, _) => await BrowseAsync(RightPath);
        LeftRecent.Click += (_, _) => ShowRecent(LeftRecent, LeftPath);
        RightRecent.Click += (_, _) => ShowRecent(RightRecent, RightPath);
        SwapButton.Click += (_, _) => Swap();
        CopyAllButton.Click += async (_, _) => await CopyAllAsync();
        CompareButton.Click += async (_, _) => await CompareAsync();
        // Only signals cancellation; the null-conditional makes the button a no-op when no token
        // source exists.
        CancelButton.Click += (_, _) => _cts?.Cancel();
        UndoButton.Click += async (_, _) => await UndoLastAsync();
        LogButton.Click += (_, _) => ShowLogMenu();
        Opened += async (_, _) => await ReportInterruptedAsync();
        History.Changed += UpdateUndoButton;
        ErrorsButton.Click += async (_, _) => await Dialogs.ShowText(this, $"Errors ({_lastErrors.Count})",
            string.Join(Environment.NewLine, _lastErrors));

        // Each status filter and the flat-view toggle, along with the search text, rebuild the
        // visible rows on every change.
        foreach (var toggle in new ToggleButton[] { ShowDifferent, ShowLeftOnly, ShowRightOnly, ShowIdentical, FlatViewToggle })
            toggle.IsCheckedChanged += (_, _) => RefreshView();
        SearchBox.TextChanged += (_, _) => RefreshView();
        ExpandAllButton.Click += (_, _) => SetExpandedAll(true);
        CollapseAllButton.Click += (_, _) => SetExpandedAll(false);
        ExportButton.Click += async (_, _) => await ExportReportAsync();

        CopyToRightButton.Click += async (_, _) => await CopySelectedAsync(Side.Left);
        CopyToLeftButton.Click += async (_, _) => await CopySelectedAsync(Side.Right);
        DiffButton.Click += (_, _) => OpenDiff();
        DeleteLeftButton.Click += async (_, _) => await DeleteSelectedAsync(Side.Left);
        DeleteRightButton.Click += async (_, _) => await DeleteSelectedAsync(Side.Right);
        OpenLeftButton.Click += async (_, _) => await OpenSelectedAsync(Side.Left);
        OpenRightButton.Click += async (_, _) => await OpenSelectedAsync(Side.Right);
        ResultsGrid.ContextMenu = BuildContextMenu();

        ResultsGrid.ItemsSource = _rows;
        // Direct and Bubble routing lets clicks on buttons inside grid cells reach
        // OnGridButtonClick.
        ResultsGrid.AddHandler(Button.ClickEvent, OnGridButtonClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ResultsGrid.DoubleTapped += OnGridDoubleTapped;
        // Tunnel routing lets OnGridKeyDown see key presses before the grid and its cells handle
        // them.
        ResultsGrid.AddHandler(KeyDownEvent, OnGridKeyDown, RoutingStrategies.Tunnel);
        ResultsGrid.SelectionChanged += (_, _) => UpdateActionButtons();
        _timer.Tick += (_, _) => UpdateProgress();
        // A running operation is logged as cancelled before its token is cancelled; settings are
        // saved whether or not anything was running.
        Closing += (_, _) =>
        {
            if (_cts is { })
            {
                _op?.Warn("Window closed while the operation was still running — cancelling");
                _op?.Cancelled();
                _cts.Cancel();
            }
            SaveSettings();
        };

        // Sets the action buttons for the initial state, where nothing is selected.
        UpdateActionButtons();
    }

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        // Wraps one action in a menu item; synchronous actions are adapted by returning
        // Task.CompletedTask.
        void add(string text, Func<Task> run)
        {
            var item = new MenuItem { Header = text };
            item.Click += async (_, _) => await run();
            menu.Items.Add(item);
        }
        // Side names the source, so Side.Left copies from left to right.
        add("Copy → right", async () => await CopySelectedAsync(Side.Left));
        add("Copy ← left", async () => await CopySelectedAsync(Side.Right));
        add("Compare side by side", () => { OpenDiff(); return Task.CompletedTask; });
        menu.Items.Add(new Separator());
        add("Open left", async () => await OpenSelectedAsync(Side.Left));
        add("Open right", async () => await OpenSelectedAsync(Side.Right));
        add("Show left in file manager", () => { RevealSelected(Side.Left); return Task.CompletedTask; });
        add("Show right in file manager", () => { RevealSelected(Side.Right); return Task.CompletedTask; });
        add("Copy relative path", async () => await CopyPathAsync());
        menu.Items.Add(new Separator());
        add("Delete left…", async () => await DeleteSelectedAsync(Side.Left));
        add("Delete right…", async () => await DeleteSelectedAsync(Side.Right));
        return menu;
    }

    // ---- public API ----

    public void SetFolders(string left, string right)
    {
        // Only fills the path boxes; no comparison starts here.
        LeftPath.Text = left;
        RightPath.Text = right;
    }

    // ---- drag & drop ----

    private void SetupDropZone(Border zone, TextBox target, bool isLeft)
    {
        // Only drags carrying files show the copy effect, and the "dragover" class highlights the
        // zone; handledEventsToo keeps this working when a child control has already handled the
        // event.
        zone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
            zone.Classes.Set("dragover", true);
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        zone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => zone.Classes.Set("dragover", false),
            RoutingStrategies.Bubble, handledEventsToo: true);

        zone.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            zone.Classes.Set("dragover", false);
            // Local paths only: a dropped file becomes its containing folder, so dropping
            // C:\a\x.txt yields C:\a, while a dropped folder is kept as is.
            var paths = e.Data.GetFiles()?
                .Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => File.Exists(p!) ? Path.GetDirectoryName(p!) : p!)
                .ToList() ?? new List<string>();
            // Nothing usable was dropped, so the event is left unhandled.
            if (paths.Count == 0) return;

            // Two or more items fill both sides, whichever zone received them, and any extra items
            // are ignored.
            if (paths.Count >= 2)
            {
                LeftPath.Text = paths[0];
                RightPath.Text = paths[1];
            }
            else
            {
                target.Text = paths[0];
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    // ---- folders ----

    private async Task BrowseAsync(TextBox target)
    {
        IStorageFolder? start = null;
        // The picker starts at the current path only when the text names an existing directory.
        if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
            start = await StorageProvider.TryGetFolderFromPathAsync(target.Text);

        var picks = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select folder",
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        if (picks.Count > 0)
        {
            var path = picks[0].TryGetLocalPath();
            // A pick without a local path leaves the text unchanged.
            if (path != null) target.Text = path;
        }
    }

    private void ShowRecent(Button anchor, TextBox target)
    {
        var flyout = new MenuFlyout();
        // An empty list still opens, showing a disabled placeholder item.
        if (_settings.RecentFolders.Count == 0)
        {
            flyout.Items.Add(new MenuItem { Header = "(no recent folders)", IsEnabled = false });
        }
        foreach (var folder in _settings.RecentFolders)
        {
            var item = new MenuItem { Header = folder };
            // Each handler captures its own folder, because a foreach variable is fresh in every
            // iteration.
            item.Click += (_, _) => target.Text = folder;
            flyout.Items.Add(item);
        }
        flyout.ShowAt(anchor);
    }

    private void Swap()
    {
        (LeftPath.Text, RightPath.Text) = (RightPath.Text, LeftPath.Text);
        // Without a comparison, only the path texts are swapped.
        if (_result == null) return;
        // swap the model too, because copy/delete direction is side-dependent
        foreach (var n in _result.Root.SelfAndDescendants())
        {
            (n.Left, n.Right) = (n.Right, n.Left);
            (n.LeftSize, n.RightSize) = (n.RightSize, n.LeftSize);
            // LeftOnly and RightOnly trade places; every other status stays the same.
            n.Status = n.Status == ItemStatus.LeftOnly ? ItemStatus.RightOnly
                     : n.Status == ItemStatus.RightOnly ? ItemStatus.LeftOnly : n.Status;
            // Notes are swapped only when they match these exact texts.
            if (n.Note == "Left is newer") n.Note = "Right is newer";
            else if (n.Note == "Right is newer") n.Note = "Left is newer";
        }
        // The node tree was changed in place, so only the root paths are exchanged in the new
        // result object.
        _result = new CompareResult
        {
            Root = _result.Root,
            LeftRoot = _result.RightRoot,
            RightRoot = _result.LeftRoot,
            Mode = _result.Mode,
            Elapsed = _result.Elapsed
        };
        RefreshView();
        UpdateSummary();
    }

    /// <summary>
    /// Returns null after telling the user what is wrong; passing false for rightMustExist lets a
    /// caller accept a right folder that does not exist yet.
    /// </summary>
    private async Task<(string Left, string Right)?> GetFoldersAsync(bool rightMustExist)
    {
        // Surrounding whitespace and then quotes are removed, so a pasted "  \"D:\\Photos\" "
        // becomes D:\Photos.
        string left = (LeftPath.Text ?? "").Trim().Trim('"');
        string right = (RightPath.Text ?? "").Trim().Trim('"');

        if (left.Length == 0 || right.Length == 0)
        {
            await Dialogs.Info(this, "Folders missing", "Please select both a left and a right folder.");
            return null;
        }
        if (!Directory.Exists(left))
        {
            await Dialogs.Info(this, "Folder not found", "The left folder does not exist:\n" + left);
            return null;
        }
        if (rightMustExist && !Directory.Exists(right))
        {
            await Dialogs.Info(this, "Folder not found", "The right folder does not exist:\n" + right);
            return null;
        }
        // Normalizing first lets the equality and nesting checks compare like with like.
        left = Scanner.NormalizeRoot(left);
        right = Scanner.NormalizeRoot(right);

        if (Scanner.PathComparer.Equals(left, right))
        {
            await Dialogs.Info(this, "Same folder", "Left and right point to the same folder.");
            return null;
        }
        // Nesting is rejected in either direction, whichever side is the parent.
        if (PathUtil.IsInside(left, right) || PathUtil.IsInside(right, left))
        {
            await Dialogs.Info(this, "Nested folders", "One folder is inside the other. Please choose two separate folders.");
            return null;
        }

        // Only paths that passed every check are added to the recent list.
        _settings.AddRecent(left);
        _settings.AddRecent(right);
        return (left, right);
    }

    /// <summary>
    /// A new filter is built on each access, so it always reflects the current exclude text.
    /// </summary>
    private ExcludeFilter Filter => new(ExcludeBox.Text);

    /// <summary>
    /// An empty numeric box falls back to 8 threads.
    /// </summary>
    private int Threads => (int)(ThreadsBox.Value ?? 8);

    /// <summary>
    /// With no selection the index is -1, which is clamped to 0, the first enum value.
    /// </summary>
    private CompareMode SelectedCompareMode => (CompareMode)Math.Max(0, CompareModeBox.SelectedIndex);
    private CopyMode SelectedCopyMode => (CopyMode)Math.Max(0, CopyModeBox.SelectedIndex);
    private bool VerifyAfterCopy => VerifyBox.IsChecked == true;
    private bool UseTrash => TrashBox.IsChecked == true;
}
