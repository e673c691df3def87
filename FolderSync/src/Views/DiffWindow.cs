/*
 * Shows two text files side by side with DiffPlex's SideBySideDiffBuilder, and lets the user edit
 * single lines, push whole difference blocks across, undo and redo, and save either side. When the
 * window opens, LoadAsync checks both paths. It either shows a message (binary, too large,
 * unreadable) or reads them into the two TextDoc objects and calls Rediff. Rediff rebuilds the row
 * list and the difference blocks and binds them to the Lines list, whose item template calls
 * BuildRow and records every text cell in _cells. Every edit follows the same order: snapshot both
 * documents with PushUndo, change the document's Lines, mark it Dirty, then Rediff, which discards
 * all existing rows and cells. Saves and whole-file copies go through Copier.WriteWithUndo, are
 * pushed onto MainWindow.History, and raise FilesChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using FolderSync.Core;

namespace FolderSync.Views;

/// <summary>
/// Side-by-side file comparison with merging: differences are highlighted, word/character level where possible,
/// and a whole difference can be pushed to the other side (Alt+Right / Alt+Left). Lines can be edited in place,
/// both files can be saved (the previous version optionally going to the trash), and edits can be undone or redone.
///
/// The whole file is shown, not only the difference blocks, with each side's line numbers in a gutter next to its text.
/// </summary>
public partial class DiffWindow : Window
{
    /// <summary>
    /// 30L &lt;&lt; 20 is 30 × 1,048,576 = 31,457,280 bytes. It is compared with the larger of the
    /// two file sizes; a missing file counts as 0.
    /// </summary>
    private const long MaxTextSize = 30L << 20; // 30 MB per file — above that, warn before loading
    /// <summary>
    /// Once the undo list grows past this count, PushUndo drops its oldest entry.
    /// </summary>
    private const int MaxEditHistory = 200;

    private readonly string _leftPath;
    private readonly string _rightPath;
    /// <summary>Root of the folder pair — used for undo-recovery records of "Copy whole file" / merges.</summary>
    private readonly string _leftRoot;
    private readonly string _rightRoot;
    /// <summary>
    /// Called at the moment of each save or copy rather than once here, so a change to the setting
    /// after the window opened still applies.
    /// </summary>
    private readonly Func<bool> _useTrash;

    private TextDoc _left = new();
    private TextDoc _right = new();
    private List<DiffRow> _rows = new();
    /// <summary>
    /// For example, (4, 7) covers rows 4, 5 and 6. Blocks never overlap and are stored in row
    /// order, which GoToDiff and TakeBlock rely on.
    /// </summary>
    private List<(int Start, int End)> _blocks = new();   // difference blocks in the unified model (End exclusive)
    /// <summary>
    /// Filled by AddCell as rows are rendered and cleared by Rediff, because the old Borders belong
    /// to discarded rows. BeginEditAt looks up the cell to open here.
    /// </summary>
    private readonly Dictionary<(int Row, Side Side), Border> _cells = new();
    /// <summary>
    /// Each entry holds snapshots of both documents. Undo therefore restores the two sides
    /// together, even when an edit changed only one of them.
    /// </summary>
    private readonly List<((List<string> Lines, bool Trailing) Left, (List<string> Lines, bool Trailing) Right)> _undo = new();
    private readonly List<((List<string> Lines, bool Trailing) Left, (List<string> Lines, bool Trailing) Right)> _redo = new();
    private bool _textMode;    // false while a message (binary / loading / too large) is shown instead
    private bool _forceLoad;   // "Load anyway" was clicked
    /// <summary>
    /// Stops a second cell from opening an editor while one is already open.
    /// </summary>
    private bool _editing;     // a cell is currently an editor
    /// <summary>
    /// Starts on the right until the user clicks a cell or edits one.
    /// </summary>
    private Side _activeSide = Side.Right;   // set with each click / edit, used by keyboard shortcuts

    /// <summary>
    /// A monospaced fallback chain, so characters line up across the two columns on each platform.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono,Consolas,Menlo,SF Mono,DejaVu Sans Mono,Liberation Mono,monospace");

    /// <summary>
    /// Subscribers are told that files on disk changed, after a save or a whole-file copy.
    /// </summary>
    public event Action? FilesChanged;   // "Copy whole file →" / merging can change files

    /// <summary>
    /// Empty paths and an always-true trash setting; the designer never calls LoadAsync on real
    /// files.
    /// </summary>
    public DiffWindow() : this("", "", "", "", "", () => true) { }   // for the XAML designer

    public DiffWindow(string relativePath, string leftPath, string rightPath, string leftRoot, string rightRoot, Func<bool> useTrash)
    {
        InitializeComponent();
        Title = "Compare — " + relativePath;
        _leftPath = leftPath;
        _rightPath = rightPath;
        _leftRoot = leftRoot;
        _rightRoot = rightRoot;
        _useTrash = useTrash;
        LeftHeader.Text = leftPath;
        RightHeader.Text = rightPath;

        PrevButton.Click += (_, _) => GoToDiff(-1);
        NextButton.Click += (_, _) => GoToDiff(1);
        // Both checkboxes rebuild the model: whitespace handling changes the diff itself, and
        // wrapping is read in BuildText as each row is rebuilt.
        IgnoreWsBox.IsCheckedChanged += (_, _) => Rediff(keepIndex: true);
        WrapBox.IsCheckedChanged += (_, _) => Rediff(keepIndex: true);
        TakeLeftButton.Click += (_, _) => TakeBlock(Side.Left);
        TakeRightButton.Click += (_, _) => TakeBlock(Side.Right);
        SaveLeftButton.Click += async (_, _) => await SaveAsync(Side.Left);
        SaveRightButton.Click += async (_, _) => await SaveAsync(Side.Right);
        UndoEditButton.Click += (_, _) => UndoEdit();
        RedoEditButton.Click += (_, _) => RedoEdit();
        // _forceLoad is never reset, so later reloads in this window also skip the size warning.
        LoadAnywayButton.Click += async (_, _) => { _forceLoad = true; await LoadAsync(); };

        // The merge buttons depend on whether the selected row lies inside a block, so they are
        // refreshed on every selection change.
        Lines.SelectionChanged += (_, _) => UpdateButtons();
        // A recycled container is cleared with a null item, which gets no row.
        Lines.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<DiffRow>((row, _) => row is null ? null : BuildRow(row));
        // The line menu's edit entries act on Lines.SelectedIndex and _activeSide at the moment
        // they are clicked.
        Lines.ContextMenu = BuildLineMenu();

        MoreButton.Flyout = BuildFileMenu();

        // Guard against losing unsaved edits when the window is closed.
        Closing += async (_, e) =>
        {
            // The Closing event cannot wait for an async dialog, so the close is cancelled first
            // and repeated after confirmation. Clearing Dirty makes that second Closing pass
            // straight through here.
            if (!_left.Dirty && !_right.Dirty)
            {
                return;
            }
            e.Cancel = true;
            if (await Dialogs.Confirm(this, "Unsaved changes", "Discard the unsaved changes?", "Discard", "Keep editing", danger: true))
            {
                _left.Dirty = _right.Dirty = false;
                Close();
            }
        };
        // Tunnel routing lets the window see shortcuts before the focused list or cell handles the
        // key.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Loading waits for Opened so the message dialogs and the list have a visible window to
        // belong to.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// These helpers map a Side to that side's document, path, root and display name, so the
    /// editing code can be written once for both sides.
    /// </summary>
    private TextDoc Doc(Side side) => side == Side.Left ? _left : _right;
    private string PathOf(Side side) => side == Side.Left ? _leftPath : _rightPath;
    private string RootOf(Side side) => side == Side.Left ? _leftRoot : _rightRoot;
    private static string SideName(Side side) => side == Side.Left ? "left" : "right";

    // ------------------------------------------------------------------------------------- menus

    private MenuFlyout BuildFileMenu()
    {
        var menu = new MenuFlyout();
        // A local helper that wires each entry to an async action and adds it to this flyout.
        void Item(string header, Func<Task> action)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += async (_, _) => await action();
            menu.Items.Add(mi);
        }

        Item("Copy whole file → right", () => CopyWholeFileAsync(Side.Left));
        Item("Copy whole file ← left", () => CopyWholeFileAsync(Side.Right));
        menu.Items.Add(new Separator());
        Item("Open left in default app", () => LaunchAsync(_leftPath));
        Item("Open right in default app", () => LaunchAsync(_rightPath));
        Item("Reload from disk", ReloadAsync);
        return menu;
    }

    private ContextMenu BuildLineMenu()
    {
        var menu = new ContextMenu();
        MenuItem Item(string header, Action action)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
            return mi;
        }

        // The four edit entries are kept in fields so UpdateMenuHeaders can rename them whenever
        // the active side changes.
        _menuEdit = Item("Edit line (F2)", () => BeginEditAt(Lines.SelectedIndex, _activeSide));
        _menuInsertAbove = Item("Insert line above", () => InsertLine(Lines.SelectedIndex, _activeSide, below: false));
        _menuInsertBelow = Item("Insert line below (Ctrl+Enter)", () => InsertLine(Lines.SelectedIndex, _activeSide, below: true));
        _menuDelete = Item("Delete line (Ctrl+D)", () => DeleteLine(Lines.SelectedIndex, _activeSide));
        menu.Items.Add(new Separator());
        Item("Use left block →  (Alt+Right)", () => TakeBlock(Side.Left));
        Item("← Use right block  (Alt+Left)", () => TakeBlock(Side.Right));
        menu.Items.Add(new Separator());
        Item("Undo edit (Ctrl+Z)", UndoEdit);
        Item("Redo edit (Ctrl+Y)", RedoEdit);
        UpdateMenuHeaders();
        return menu;
    }

    /// <summary>The edit entries always act on the side the user clicked last, so their headers say which one.</summary>
    private void UpdateMenuHeaders()
    {
        var s = SideName(_activeSide);
        // Returns early if the menu items have not been created yet.
        if (_menuEdit == null)
        {
            return;
        }
        _menuEdit.Header = $"Edit {s} line (F2)";
        _menuInsertAbove!.Header = $"Insert {s} line above";
        _menuInsertBelow!.Header = $"Insert {s} line below (Ctrl+Enter)";
        _menuDelete!.Header = $"Delete {s} line (Ctrl+D)";
    }
    private MenuItem? _menuEdit, _menuInsertAbove, _menuInsertBelow, _menuDelete;

    private async Task ReloadAsync()
    {
        // The dialog is shown only when something is unsaved; otherwise reloading goes ahead at
        // once.
        if ((_left.Dirty || _right.Dirty) &&
            !await Dialogs.Confirm(this, "Reload", "Discard unsaved changes and reload both files from disk?", "Reload", "Cancel", danger: true))
        {
            return;
        }
        // Undo snapshots describe the previous content, so they are dropped before the files are
        // read again.
        _undo.Clear();
        _redo.Clear();
        await LoadAsync();
    }

    // -------------------------------------------------------------------------- loading & diffing

    private async Task LoadAsync()
    {
        LeftInfo.Text = Describe(_leftPath);
        RightInfo.Text = Describe(_rightPath);

        bool leftExists = File.Exists(_leftPath);
        bool rightExists = File.Exists(_rightPath);
        // A missing file counts as size 0, so only the larger existing file decides whether the
        // size warning appears.
        long maxSize = Math.Max(leftExists ? new FileInfo(_leftPath).Length : 0, rightExists ? new FileInfo(_rightPath).Length : 0);

        // The binary check reads from disk, so it runs on a worker thread. If either side is
        // binary, no text comparison is attempted.
        if (await Task.Run(() => (leftExists && IsBinary(_leftPath)) || (rightExists && IsBinary(_rightPath))))
        {
            // When both files exist, a byte comparison tells whether they are identical. Otherwise
            // the message names the side the file exists on.
            var extra = leftExists && rightExists
                ? (await Task.Run(() => FolderComparer.FilesEqual(_leftPath, _rightPath, default))
                    ? "✓ The binary files are byte-for-byte identical."
                    : "≠ The binary files are different.")
                : "The file only exists on the " + (leftExists ? "left" : "right") + " side.";
            ShowMessage("Binary file — a text comparison is not possible.\n\n" + extra, showLoadAnyway: false);
            return;
        }

        // This check comes after the binary check, so a large binary file still gets the binary
        // message rather than "Load anyway".
        if (maxSize > MaxTextSize && !_forceLoad)
        {
            ShowMessage($"This file is large ({Format.Size(maxSize)}). Showing a text comparison may be slow.", showLoadAnyway: true);
            return;
        }

        StatusText.Text = "Loading…";
        try
        {
            // Both files are read on a worker thread, and a missing side is passed as null. If
            // either read throws, neither document is replaced.
            var (left, right) = await Task.Run(() => (TextDoc.Load(leftExists ? _leftPath : null), TextDoc.Load(rightExists ? _rightPath : null)));
            _left = left;
            _right = right;
        }
        catch (Exception e)
        {
            ShowMessage("Could not read the files:\n" + e.Message, showLoadAnyway: false);
            return;
        }

        // Must be set before Rediff, which does nothing while _textMode is false.
        _textMode = true;
        MessagePanel.IsVisible = false;
        Lines.IsVisible = true;
        Rediff(keepIndex: false);
        if (_blocks.Count > 0)
        {
            // With no row selected (index -1), "Start > -1" matches, so GoToDiff(1) jumps to the
            // first block.
            GoToDiff(1);
        }
    }

    private void ShowMessage(string text, bool showLoadAnyway)
    {
        // The editing, merging and undo actions all check _textMode, so they are inert while a
        // message is shown.
        _textMode = false;
        Lines.IsVisible = false;
        MessagePanel.IsVisible = true;
        MessageText.Text = text;
        LoadAnywayButton.IsVisible = showLoadAnyway;
        CountText.Text = "";
        StatusText.Text = "";
        UpdateButtons();
    }

    private static string Describe(string path)
    {
        var fi = new FileInfo(path);
        // The size and modification time are read fresh on each call, which is why SaveAsync calls
        // this again after writing.
        return fi.Exists ? Format.Size(fi.Length) + " · modified " + Format.Date(fi.LastWriteTimeUtc) : "(file does not exist)";
    }

    /// <summary>Heuristic: a NUL byte in the first 8 KB means binary (UTF-16 text, which has NUL bytes, is detected first).</summary>
    private static bool IsBinary(string path)
    {
        // The share flags let other processes keep writing to or deleting the file while it is
        // sampled.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the first 8000 bytes are sampled, so a NUL byte later in the file does not make it
        // binary.
        Span<byte> buffer = stackalloc byte[8000];
        int n = fs.Read(buffer);
        // FF FE and FE FF are the UTF-16 little- and big-endian byte order marks; such files count
        // as text despite their NUL bytes.
        if (n >= 2 && ((buffer[0] == 0xFF && buffer[1] == 0xFE) || (buffer[0] == 0xFE && buffer[1] == 0xFF)))
        {
            return false;
        }
        // Only the n bytes actually read are searched, so an empty file (n = 0) counts as text.
        return buffer[..n].IndexOf((byte)0) >= 0;
    }

    /// <summary>Recomputes the side-by-side model from the current documents and rebuilds the display rows.</summary>
    private void Rediff(bool keepIndex, int? selectIndex = null)
    {
        if (!_textMode)
        {
            return;
        }
        // An explicit selectIndex wins over the current selection, letting edits select the row
        // they touched.
        int selectedRow = selectIndex ?? Lines.SelectedIndex;

        // Left is passed as the old text and right as the new one. The checkbox sets DiffPlex's
        // ignore-whitespace flag.
        var model = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(_left.JoinedForDiff, _right.JoinedForDiff, IgnoreWsBox.IsChecked == true);
        // If one side's line list is shorter, the missing entries are filled with Imaginary pieces
        // that have no Position, so every row has both sides.
        int count = Math.Max(model.OldText.Lines.Count, model.NewText.Lines.Count);
        var rows = new List<DiffRow>(count);
        for (int i = 0; i < count; i++)
        {
            var liLeft = i < model.OldText.Lines.Count ? model.OldText.Lines[i] : new DiffPiece(null, ChangeType.Imaginary);
            var liRight = i < model.NewText.Lines.Count ? model.NewText.Lines[i] : new DiffPiece(null, ChangeType.Imaginary);
            rows.Add(new DiffRow(i, liLeft, liRight));
        }
        _rows = rows;

        // Group consecutive changed rows into difference blocks ("Take →" replaces a whole block).
        _blocks = new List<(int, int)>();
        // For example, Changed flags F, T, T, F, T give the blocks (1, 3) and (4, 5); the inner
        // loop swallows each run so the outer i continues after it.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Changed)
            {
                int start = i;
                while (i + 1 < rows.Count && rows[i + 1].Changed)
                {
                    i++;
                }
                _blocks.Add((start, i + 1));
            }
        }

        _cells.Clear();
        // Any open editor belonged to a row that has just been discarded, so the editing flag is
        // reset with it.
        _editing = false;
        Lines.ItemsSource = _rows;

        CountText.Text = _blocks.Count == 0 ? "✓ No differences" : $"{_blocks.Count:N0} difference{(_blocks.Count == 1 ? "" : "s")}";
        CountText.Foreground = _blocks.Count == 0 ? Palette.Identical : Palette.Different;
        // Only the left document's encoding is shown, and only when it is not UTF-8.
        StatusText.Text = $"{_left.Lines.Count:N0} lines left · {_right.Lines.Count:N0} lines right" +
                          (_left.Encoding.WebName == "utf-8" ? "" : " · encoding " + _left.Encoding.WebName);

        // With keepIndex false and no selectIndex, no row is selected; LoadAsync relies on this
        // before calling GoToDiff(1).
        if (keepIndex || selectIndex != null)
        {
            if (selectedRow >= 0 && _rows.Count > 0)
            {
                // Clamped for when the diff now has fewer rows. For example, row 120 of a new
                // 100-row model becomes row 99.
                int row = Math.Min(selectedRow, _rows.Count - 1);
                Lines.SelectedIndex = row;
                Lines.ScrollIntoView(row);
            }
        }
        UpdateButtons();
    }

    // ------------------------------------------------------------------------------------- rows

    /// <summary>One side-by-side row. Every cell is editable (double-click / F2); the line-number gutter always shows
    /// that side's own number so the editor can be placed on the right line.</summary>
    private Control BuildRow(DiffRow row)
    {
        // The five columns are: left gutter, left text, 1-pixel spacer, right gutter, right text.
        // AddCell puts the text in numberColumn + 1.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,1,48,*") };
        AddCell(grid, row, Side.Left, numberColumn: 0);

        // A blank spacer tinted like the gutter, so the two File A / File B columns are visibly apart.
        grid.Children.Add(new Border { Background = Palette.LineNumber, Opacity = 0.35, [Grid.ColumnProperty] = 2 });

        AddCell(grid, row, Side.Right, numberColumn: 3);
        return grid;
    }

    private void AddCell(Grid grid, DiffRow row, Side side, int numberColumn)
    {
        var piece = row.Of(side);
        var isLeft = side == Side.Left;
        var number = new TextBlock
        {
            Text = piece.Position?.ToString() ?? "",
            FontFamily = Mono, FontSize = 12, Foreground = Palette.LineNumber,
            TextAlignment = TextAlignment.Right, Padding = new Thickness(0, 1, 8, 1),
        };
        // The gutter and the text cell share this brush, so a whole half-row carries the colour of
        // its change type.
        IBrush gutter = piece.Type switch
        {
            ChangeType.Deleted => Palette.DiffDeletedLine,
            ChangeType.Inserted => Palette.DiffInsertedLine,
            ChangeType.Modified => Palette.DiffModifiedLine,
            ChangeType.Imaginary => Palette.DiffEmptyLine,
            _ => Brushes.Transparent,
        };

        var cell = new Border { Background = gutter, Child = BuildText(piece, isLeft), ClipToBounds = true, MinHeight = 18, [Grid.ColumnProperty] = numberColumn + 1 };
        var num = new Border { Background = gutter, Child = number, [Grid.ColumnProperty] = numberColumn };
        // Pressing either the number or the text sets which side keyboard and menu edits will
        // target.
        cell.PointerPressed += (_, _) => SetActiveSide(side);
        num.PointerPressed += (_, _) => SetActiveSide(side);
        cell.DoubleTapped += (_, e) => { BeginEdit(cell, row, side); e.Handled = true; };
        // A re-rendered row replaces the earlier entry for the same row and side.
        _cells[(row.Index, side)] = cell;
        grid.Children.Add(num);
        grid.Children.Add(cell);
    }

    private TextBlock BuildText(DiffPiece piece, bool isLeft)
    {
        var tb = new TextBlock { FontFamily = Mono, FontSize = 12, TextWrapping = WrapBox.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Padding = new Thickness(4, 1), VerticalAlignment = VerticalAlignment.Top };
        // Modified lines with sub-pieces are drawn as runs, so only the differing words or
        // characters are highlighted: deleted colour on the left, inserted colour on the right.
        if (piece.Type == ChangeType.Modified && piece.SubPieces.Count > 0)
        {
            var inlines = new Avalonia.Controls.Documents.InlineCollection();
            foreach (var sub in piece.SubPieces)
            {
                // Imaginary and empty sub-pieces add nothing visible, so they get no run.
                if (sub.Type == ChangeType.Imaginary || string.IsNullOrEmpty(sub.Text))
                {
                    continue;
                }
                var run = new Avalonia.Controls.Documents.Run(Display(sub.Text!));
                if (sub.Type != ChangeType.Unchanged)
                {
                    run.Background = isLeft ? Palette.DiffDeletedWord : Palette.DiffInsertedWord;
                }
                inlines.Add(run);
            }
            tb.Inlines = inlines;
        }
        else
        {
            tb.Text = Display(piece.Text);
        }
        return tb;
    }

    /// <summary>
    /// Tabs are expanded only for display; the editor starts from the raw line in the document.
    /// </summary>
    private static string Display(string? s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\t", "    ");

    // -------------------------------------------------------------------------- editing (inline)

    /// <summary>Edits from the keyboard and the context menu target the side the user clicked last; the menu headers name it.</summary>
    private void SetActiveSide(Side side)
    {
        if (_activeSide == side)
        {
            return;
        }
        _activeSide = side;
        UpdateMenuHeaders();
    }

    /// <summary>Selects a row and opens it for editing on the given side (F2 / "Edit line" menu entry).</summary>
    private void BeginEditAt(int rowIndex, Side side)
    {
        if (!_textMode || rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return;
        }
        SetActiveSide(side);
        Lines.SelectedIndex = rowIndex;
        Lines.ScrollIntoView(rowIndex);
        // The cell markup only exists once the row has been rendered, so wait for the layout pass.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_cells.TryGetValue((rowIndex, side), out var cell) && rowIndex < _rows.Count && TopLevel.GetTopLevel(cell) != null)
            {
                BeginEdit(cell, _rows[rowIndex], side);
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>Replaces one cell's content with a by-line text editor for that side's row.
    /// Enter applies, Shift+Enter inserts a line break, Escape cancels.</summary>
    private void BeginEdit(Border cell, DiffRow row, Side side)
    {
        if (!_textMode || _editing)
        {
            return;
        }
        SetActiveSide(side);

        var doc = Doc(side);
        var piece = row.Of(side);
        // A filler row has no Position, so pos becomes 0 and the editor starts empty; committing
        // it inserts new lines instead of replacing one.
        int pos = piece.Position ?? 0;
        // The text comes from the document line, not from the displayed piece, so tabs and other
        // characters are edited exactly as stored.
        string original = pos > 0 && pos - 1 < doc.Lines.Count ? doc.Lines[pos - 1] : "";
        var oldChild = cell.Child;
        var box = new TextBox
        {
            Text = original, FontFamily = Mono, FontSize = 12,
            AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 0, Padding = new Thickness(3, 1), BorderThickness = new Thickness(1),
        };
        _editing = true;
        cell.Child = box;

        // Enter can commit and then the focus loss that follows calls Finish again; this flag
        // makes only the first call count.
        bool finished = false;
        void Finish(bool commit)
        {
            if (finished)
            {
                return;
            }
            finished = true;
            _editing = false;
            var text = box.Text ?? "";
            // When the text is unchanged or the edit is cancelled, the old content comes back and
            // no undo entry is made.
            if (commit && text != original)
            {
                // Apply after the editor's own event has finished, since rebuilding the rows replaces this cell.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyLineEdit(row.Index, side, text));
            }
            else
            {
                cell.Child = oldChild;
                Lines.Focus();
            }
        }
        // Tunnel routing catches Enter before the TextBox, which accepts returns, adds a line
        // break; Shift+Enter is let through so it does insert one.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                Finish(true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(false);
            }
        }, RoutingStrategies.Tunnel);
        // Clicking elsewhere commits the edit, the same as Enter.
        box.LostFocus += (_, _) => Finish(true);
        // Focus can only be taken once the box is in the visual tree; the caret goes to the end of
        // the text.
        box.AttachedToVisualTree += (_, _) =>
        {
            box.Focus();
            box.CaretIndex = original.Length;
        };
        StatusText.Text = $"Editing {SideName(side)} line — Enter = apply, Shift+Enter = new line, Esc = cancel";
    }

    /// <summary>
    /// Always called before a document is changed, so the snapshot holds the state that undo
    /// returns to. Any new edit empties the redo list.
    /// </summary>
    private void PushUndo()
    {
        _undo.Add((_left.Snapshot(), _right.Snapshot()));
        if (_undo.Count > MaxEditHistory)
        {
            _undo.RemoveAt(0);
        }
        _redo.Clear();
    }

    /// <summary>Where in <paramref name="side"/>'s lines a new line belongs, for the given display row: right after the
    /// nearest line above it that exists on that side, or at the start.</summary>
    private int InsertionPoint(int rowIndex, Side side)
    {
        for (int j = rowIndex - 1; j >= 0; j--)
        {
            if (_rows[j].Of(side).Position is int p)
            {
                return p;
            }
        }
        return 0;
    }

    private void ApplyLineEdit(int rowIndex, Side side, string text)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return;
        }
        PushUndo();
        var doc = Doc(side);
        // All line-break styles become \n, so an edit containing Shift+Enter breaks give several
        // lines. For example, "a\r\nb" becomes ["a", "b"], and empty text gives [""], which
        // empties the line instead of removing it.
        var newLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Position is 1-based, so line p sits at index p - 1 and is replaced in place by the new
        // lines.
        if (_rows[rowIndex].Of(side) is { Position: int p } && p - 1 < doc.Lines.Count)
        {
            doc.Lines.RemoveAt(p - 1);
            doc.Lines.InsertRange(p - 1, newLines);
        }
        else
        {
            // A filler row has no line to replace, so the text is inserted after the nearest line
            // above.
            doc.Lines.InsertRange(InsertionPoint(rowIndex, side), newLines);
        }
        doc.Dirty = true;
        Rediff(keepIndex: true, selectIndex: rowIndex);
        Lines.Focus();
    }

    /// <summary>Inserts an empty line above or below the given row's content on the given side and opens it for editing.</summary>
    private void InsertLine(int rowIndex, Side side, bool below)
    {
        if (!_textMode || rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return;
        }
        PushUndo();
        var doc = Doc(side);
        // Below line p means index p, and above it means index p - 1. A filler row uses the
        // insertion point found from the rows above.
        int at = _rows[rowIndex].Of(side) switch
        {
            { Position: int p } => below ? p : p - 1,
            _ => InsertionPoint(rowIndex, side),
        };
        // The clamp keeps the index within 0 and Count, the range List.Insert accepts.
        doc.Lines.Insert(Math.Clamp(at, 0, doc.Lines.Count), "");
        doc.Dirty = true;

        // The new line is expected one row below when inserting below. Rediff may place it
        // differently, and the Min keeps the row index within the new row list.
        int newRow = below ? rowIndex + 1 : rowIndex;
        Rediff(keepIndex: true, selectIndex: newRow);
        BeginEditAt(Math.Min(newRow, _rows.Count - 1), side);
    }

    private void DeleteLine(int rowIndex, Side side)
    {
        if (!_textMode || rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return;
        }
        var doc = Doc(side);
        // Filler rows have no line on this side to delete; the status bar says so instead.
        if (_rows[rowIndex].Of(side) is not { Position: int p } || p - 1 >= doc.Lines.Count)
        {
            StatusText.Text = "There is no " + SideName(side) + " line on this row.";
            return;
        }
        PushUndo();
        doc.Lines.RemoveAt(p - 1);
        // Keeps the document from ending up with zero lines after a delete.
        if (doc.Lines.Count == 0)
        {
            doc.Lines.Add("");
        }
        doc.Dirty = true;
        Rediff(keepIndex: true, selectIndex: rowIndex);
    }

    private void UndoEdit()
    {
        if (_undo.Count == 0 || !_textMode)
        {
            return;
        }
        // The current state goes to the redo list before the last undo snapshot replaces it;
        // RedoEdit mirrors this the other way.
        _redo.Add((_left.Snapshot(), _right.Snapshot()));
        var (l, r) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _left.Restore(l);
        _right.Restore(r);
        Rediff(keepIndex: true);
        StatusText.Text = "Edit undone.";
    }

    private void RedoEdit()
    {
        if (_redo.Count == 0 || !_textMode)
        {
            return;
        }
        _undo.Add((_left.Snapshot(), _right.Snapshot()));
        var (l, r) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _left.Restore(l);
        _right.Restore(r);
        Rediff(keepIndex: true);
        StatusText.Text = "Edit redone.";
    }

    // ------------------------------------------------------------------------- block merging

    /// <summary>Index of the difference block containing the currently selected row, or -1 if none.</summary>
    private int CurrentBlockIndex()
    {
        // With no selection, no block can contain it.
        int sel = Lines.SelectedIndex;
        if (sel < 0)
        {
            return -1;
        }
        for (int i = 0; i < _blocks.Count; i++)
        {
            if (sel >= _blocks[i].Start && sel < _blocks[i].End)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Jumps to the next / previous difference after / before the selected row, wrapping around at the ends.</summary>
    private void GoToDiff(int direction)
    {
        if (_blocks.Count == 0)
        {
            return;
        }
        int sel = Lines.SelectedIndex;
        int target;
        if (direction > 0)
        {
            // Forward finds the first block starting after the selection, backward the last block
            // ending at or before it. With blocks (2, 4) and (10, 12) and row 3 selected, forward
            // gives block 1; backward finds none and wraps to the last block.
            target = _blocks.FindIndex(b => b.Start > sel);
        }
        else
        {
            target = _blocks.FindLastIndex(b => b.End <= sel);
        }
        if (target < 0)
        {
            target = direction > 0 ? 0 : _blocks.Count - 1;
        }
        var (start, end) = _blocks[target];
        // Scrolls first to a few rows past the end, then to a few rows before the start, to bring
        // the block and some context into view.
        Lines.ScrollIntoView(Math.Min(_rows.Count - 1, end + 8));
        Lines.ScrollIntoView(Math.Max(0, start - 3));
        Lines.SelectedIndex = start;
        StatusText.Text = $"Difference {target + 1} of {_blocks.Count}";
    }

    /// <summary>
    /// This is async void because it is an event handler, and only the save shortcut awaits
    /// anything.
    /// </summary>
    private async void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // The editor cells have their own key handling; everything below is for the diff itself.
        if (e.Source is TextBox)
        {
            return;
        }
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // Meta counts as Ctrl, so the Command key combinations work on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        int selected = Lines.SelectedIndex;

        switch (e.Key)
        {
            case Key.F7: e.Handled = true; GoToDiff(shift ? -1 : 1); break;
            case Key.Down when alt: e.Handled = true; GoToDiff(1); break;
            case Key.Up when alt: e.Handled = true; GoToDiff(-1); break;
            case Key.Right when alt: e.Handled = true; TakeBlock(Side.Left); break;    // the left block is pushed to the right
            case Key.Left when alt: e.Handled = true; TakeBlock(Side.Right); break;
            case Key.F2: e.Handled = true; BeginEditAt(selected, _activeSide); break;
            // Edits land on the side the user clicked last (shown in the menu).
            case Key.Z when ctrl && shift: e.Handled = true; RedoEdit(); break;
            case Key.Z when ctrl: e.Handled = true; UndoEdit(); break;
            case Key.Y when ctrl: e.Handled = true; RedoEdit(); break;
            // Only the sides with unsaved changes are written.
            case Key.S when ctrl: e.Handled = true; if (_left.Dirty) await SaveAsync(Side.Left); if (_right.Dirty) await SaveAsync(Side.Right); break;
            case Key.Enter when ctrl: e.Handled = true; InsertLine(selected, _activeSide, below: true); break;
            case Key.D when ctrl: e.Handled = true; DeleteLine(selected, _activeSide); break;
            // Closing still goes through the unsaved-changes check in the Closing handler.
            case Key.Escape: e.Handled = true; Close(); break;
        }
    }

    private void TakeBlock(Side from)
    {
        if (!_textMode)
        {
            return;
        }
        // Merging always acts on the block that contains the selected row.
        int b = CurrentBlockIndex();
        if (b < 0)
        {
            StatusText.Text = "Select a highlighted difference first (use ↑ / ↓ to jump).";
            return;
        }
        var (start, end) = _blocks[b];
        var to = from == Side.Left ? Side.Right : Side.Left;
        var source = Doc(from);
        var target = Doc(to);

        // Collect the block's content lines and the positions they occupy in the target file, then swap them in.
        var newLines = new List<string>();
        var oldPositions = new List<int>();
        // For each block row, this collects the source side's real lines and the 0-based target
        // indexes they will replace; filler rows contribute to neither list.
        for (int i = start; i < end; i++)
        {
            if (_rows[i].Of(from).Position is int sp && sp - 1 < source.Lines.Count)
            {
                newLines.Add(source.Lines[sp - 1]);
            }
            if (_rows[i].Of(to).Position is int tp)
            {
                oldPositions.Add(tp - 1);
            }
        }

        PushUndo();
        // For example, if the block's target lines are 8 and 9 (indexes 7 and 8) and the source
        // has two lines, both are removed from index 7 and the two source lines go in their place.
        // A block with no target lines is inserted at the insertion point instead.
        int insertAt = oldPositions.Count > 0 ? oldPositions.Min() : InsertionPoint(start, to);
        // The Math.Min keeps the removal count from running past the end of the target's line
        // list.
        target.Lines.RemoveRange(insertAt, Math.Min(oldPositions.Count, target.Lines.Count - insertAt));
        target.Lines.InsertRange(insertAt, newLines);
        if (target.Lines.Count == 0)
        {
            target.Lines.Add("");
        }
        if (!target.Exists)
        {
            // The target didn't exist yet — give it the source file's formatting.
            target.TrailingNewLine = source.TrailingNewLine;
            target.NewLine = source.NewLine;
            target.Encoding = source.Encoding;
        }
        target.Dirty = true;

        Rediff(keepIndex: true);
        // The merged block is gone after Rediff, so the selection moves to the first block at or
        // after where it started.
        int next = _blocks.FindIndex(x => x.Start >= start);
        if (next >= 0)
        {
            Lines.SelectedIndex = _blocks[next].Start;
            Lines.ScrollIntoView(_blocks[next].Start);
        }
        StatusText.Text = $"Merged block into the {SideName(to)} file — remember to save (Ctrl+S).";
    }

    // ------------------------------------------------------------------------------------- saving & files

    private async Task SaveAsync(Side side)
    {
        var doc = Doc(side);
        var path = PathOf(side);
        try
        {
            bool useTrash = _useTrash();
            // doc.WriteTo is handed over as the writer, and the root goes into the recovery
            // record. Pushing the record into the main window's history lets Ctrl+Z there undo the
            // save.
            var undo = Copier.WriteWithUndo($"Save {Path.GetFileName(path)} ({SideName(side)})", path, doc.WriteTo, useTrash, RootOf(side));
            MainWindow.History.Push(undo);
            Log.Info($"Saved edited file {path}" + (useTrash ? $" (previous version moved to the {Trash.Name})" : " (previous version overwritten)"));
            // Marking the file as existing stops later merges from copying the other side's
            // formatting onto it.
            doc.Exists = true;
            doc.Dirty = false;
            StatusText.Text = useTrash
                ? $"Saved {path} — previous version is in the {Trash.Name} (Ctrl+Z in the main window to undo)."
                : "Saved " + path;
            (side == Side.Left ? LeftInfo : RightInfo).Text = Describe(path);
            FilesChanged?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error($"Saving {path} failed: {e.Message}");
            await Dialogs.Info(this, "Save failed", e.Message);
        }
        // Runs after both success and failure, so the Save buttons match the Dirty flags.
        UpdateButtons();
    }

    private async Task CopyWholeFileAsync(Side from)
    {
        var to = from == Side.Left ? Side.Right : Side.Left;
        var src = PathOf(from);
        var dst = PathOf(to);
        if (!File.Exists(src))
        {
            await Dialogs.Info(this, "Nothing to copy", "The source file does not exist.");
            return;
        }
        if ((_left.Dirty || _right.Dirty) &&
            !await Dialogs.Confirm(this, "Copy whole file", "Discard unsaved changes and copy the whole file?", "Discard", "Cancel", danger: true))
        {
            return;
        }
        bool useTrash = _useTrash();
        // The overwrite question is asked only when the destination exists, and it is flagged as
        // dangerous only when the old version will not go to the trash.
        bool overwrite = !File.Exists(dst) ||
                         await Dialogs.Confirm(this, "Overwrite file?", $"Overwrite\n{dst}\nwith\n{src}?" + (useTrash ? $"\n\nThe current version goes to the {Trash.Name}." : ""), "Overwrite", "Cancel", !useTrash);
        if (!overwrite)
        {
            return;
        }
        try
        {
            var fi = new FileInfo(src);
            // The writer copies the source file to whatever path WriteWithUndo passes in, keeping
            // the source's length and write time.
            var undo = Copier.WriteWithUndo($"Copy {fi.Name} → {SideName(to)}", dst, p =>
                Copier.CopyFile(new FileCopy(src, p, fi.Length, fi.LastWriteTimeUtc, false)), useTrash, RootOf(to));
            MainWindow.History.Push(undo);
            Log.Info($"Copied file {src} → {dst} from the compare window" + (useTrash ? $" (previous version moved to the {Trash.Name})" : ""));
            // Re-read both sides (the destination's encoding/existence changed).
            _right.Dirty = _left.Dirty = false;
            _undo.Clear();
            _redo.Clear();
            FilesChanged?.Invoke();
            await LoadAsync();
        }
        catch (Exception e)
        {
            Log.Error($"Copying {src} → {dst} failed: {e.Message}");
            await Dialogs.Info(this, "Copy failed", e.Message);
        }
    }

    private async Task LaunchAsync(string path)
    {
        // Nothing happens for a path that does not exist.
        if (File.Exists(path))
        {
            await Launcher.LaunchFileInfoAsync(new FileInfo(path));
        }
    }

    private void UpdateButtons()
    {
        // The merge buttons are enabled only when the selected row lies inside a difference block.
        bool hasBlock = _textMode && CurrentBlockIndex() >= 0;
        TakeLeftButton.IsEnabled = hasBlock;
        TakeRightButton.IsEnabled = hasBlock;
        SaveLeftButton.IsEnabled = _textMode && _left.Dirty;
        SaveRightButton.IsEnabled = _textMode && _right.Dirty;
        // A trailing dot in the button text marks a side with unsaved edits.
        SaveLeftButton.Content = _left.Dirty ? "Save left •" : "Save left";
        SaveRightButton.Content = _right.Dirty ? "Save right •" : "Save right";
        UndoEditButton.IsEnabled = _textMode && _undo.Count > 0;
        RedoEditButton.IsEnabled = _textMode && _redo.Count > 0;
        PrevButton.IsEnabled = NextButton.IsEnabled = _textMode && _blocks.Count > 0;
    }
}
