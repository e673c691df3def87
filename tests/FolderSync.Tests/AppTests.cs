/*
 * Drives the desktop app headlessly through its real MainWindow, PreviewWindow and DiffWindow,
 * against files written into a per-test Sandbox, finding controls by name and clicking, typing or
 * pressing keys as a user would. Open builds a window over the L and R folders. Compare picks a
 * mode and runs a comparison, and Run clears StatusText before each action. Rows reads whatever
 * the results grid currently shows, so assertions see the effect of filters, expansion and flat
 * view. Settings carry over from one window to the next, and MainWindow.History is static. The
 * last test checks that TextDoc writes a file back byte for byte, with no window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using FolderSync.Core;
using FolderSync.Views;

namespace FolderSync.Tests;

/// <summary>The desktop app's jobs, run through its real windows.</summary>
public class AppTests
{
    /// <summary>
    /// Sets both folders and the preview check box before Show. Preview defaults to off, so copies
    /// start directly unless a test asks for the PreviewWindow.
    /// </summary>
    private static MainWindow Open(Sandbox s, bool preview = false)
    {
        var w = new MainWindow();
        w.SetFolders(s.P("L"), s.P("R"));
        w.Find<CheckBox>("PreviewBox").IsChecked = preview;
        w.Show();
        return w;
    }

    /// <summary>
    /// Reads ItemsSource afresh on each call, so the list reflects the latest filter, expansion or
    /// flat-view state; Cast throws if any row is not a CompareNode.
    /// </summary>
    private static List<CompareNode> Rows(MainWindow w) => w.Find<DataGrid>("ResultsGrid").ItemsSource!.Cast<CompareNode>().ToList();

    /// <summary>Does the action and waits for the operation's final status text.</summary>
    private static void Run(MainWindow w, string status, Action act)
    {
        var text = w.Find<TextBlock>("StatusText");
        // Clearing first keeps a matching status left by an earlier operation from standing in for
        // this action's result.
        text.Text = "";
        act();
        // StartsWith lets the final status carry more text after the expected prefix, such as
        // counts or warnings.
        Ui.Until(() => text.Text!.StartsWith(status), status);
    }

    /// <summary>
    /// Mode is a CompareModeBox index, and 1 is the default here. It is set before the click so
    /// that the comparison runs with it.
    /// </summary>
    private static void Compare(MainWindow w, int mode = 1)
    {
        w.Find<ComboBox>("CompareModeBox").SelectedIndex = mode;
        Run(w, "Compare finished", () => w.Click("CompareButton"));
    }

    [AvaloniaFact]
    public void CompareShowsTheTreeFiltersAndWarnings()
    {
        using var s = new Sandbox();
        s.Write("L/docs/a.txt", "abc"); s.Write("R/docs/a.txt", "xyz");
        s.Write("L/docs/same.txt", "s"); s.Write("R/docs/same.txt", "s");
        s.Write("L/left.txt", "l");
        s.Write("R/right.txt", "r");
        var w = Open(s);

        // In mode 0 the two docs/a.txt files, which have the same size, are not reported as
        // different. Identical rows stay hidden, so only the two one-sided files remain.
        Compare(w, mode: 0);
        Assert.Equal(["left.txt", "right.txt"], Rows(w).Select(n => n.Name));
        Assert.Contains("1 only left", w.Find<TextBlock>("SummaryText").Text);

        w.Find<ComboBox>("CompareModeBox").SelectedIndex = 2;
        // F5 reruns the comparison with mode 2, which finds that the same-size a.txt pair differs
        // in content and flags it as a possible bad copy in both the status and the row.
        Run(w, "Compare finished", () => w.KeyPress(Avalonia.Input.Key.F5, Avalonia.Input.RawInputModifiers.None));
        // docs appears because it now holds a difference, but it is collapsed, so a.txt is not a
        // row yet.
        Assert.Equal(["docs", "left.txt", "right.txt"], Rows(w).Select(n => n.Name));
        Assert.Contains("potentially bad copies", w.Find<TextBlock>("StatusText").Text);
        // The toggle caption carries the count of differing items, here only a.txt.
        Assert.Equal("≠ Different (1)", w.Find<ToggleButton>("ShowDifferent").Content);

        w.Click("ExpandAllButton");
        // Expanding puts a.txt directly under docs, at index 1.
        Assert.Equal(["docs", "a.txt", "left.txt", "right.txt"], Rows(w).Select(n => n.Name));
        Assert.Contains("possibly a bad copy", Rows(w)[1].StatusText);
        w.Find<ToggleButton>("ShowIdentical").IsChecked = true;
        // Showing identical rows adds same.txt, giving docs, a.txt, same.txt, left.txt and
        // right.txt.
        Assert.Equal(5, Rows(w).Count);
        w.Find<ToggleButton>("ShowLeftOnly").IsChecked = false;
        // With left-only hidden, the filter "a" keeps a.txt and same.txt plus their docs folder;
        // right.txt has no "a", which leaves 3 rows.
        w.Find<TextBox>("SearchBox").Text = "a";
        Ui.Until(() => Rows(w).Count == 3, "the name filter");
        Assert.Equal(["docs", "a.txt", "same.txt"], Rows(w).Select(n => n.Name));
        // Flat view drops the folder row and shows each NameText as the relative path, joined with
        // the platform separator.
        w.Find<ToggleButton>("FlatViewToggle").IsChecked = true;
        Assert.Equal([Path.Join("docs", "a.txt"), Path.Join("docs", "same.txt")], Rows(w).Select(n => n.NameText));
        w.Find<ToggleButton>("FlatViewToggle").IsChecked = false;
        // Collapsing hides both files, and nothing else passes the current filters.
        w.Click("CollapseAllButton");
        Assert.Equal(["docs"], Rows(w).Select(n => n.Name));
    }

    [AvaloniaFact]
    public void StartShowsTheFoldersKeepsTheSettingsAndReportsAnUnfinishedOperation()
    {
        // Only the unfinished operation's START and PROGRESS lines are written, with no END. This
        // is what the next window opening must report.
        using var s = new Sandbox();
        // What a run killed in the middle of a copy leaves in the log.
        Directory.CreateDirectory(Path.GetDirectoryName(Log.CurrentFile)!);
        // The timestamps use the log's own format and local time, a few minutes in the past.
        File.AppendAllText(Log.CurrentFile,
            $"{DateTime.Now.AddMinutes(-5):yyyy-MM-dd HH:mm:ss.fff} [fsync 999999] INFO killed01 START copy: Copy /a → /b\n" +
            $"{DateTime.Now.AddMinutes(-4):yyyy-MM-dd HH:mm:ss.fff} [fsync 999999] INFO killed01 PROGRESS Copying 3/9 files\n");

        var w = Open(s);
        // The report quotes the last PROGRESS message of the unfinished operation.
        Assert.Contains("Copying 3/9 files", Ui.Answer("did not finish", "Close"));
        Assert.Equal(s.P("L"), w.Find<TextBox>("LeftPath").Text);
        w.Find<ComboBox>("CompareModeBox").SelectedIndex = 2;
        w.Find<ComboBox>("CopyModeBox").SelectedIndex = 1;
        w.Find<TextBox>("ExcludeBox").Text = "*.tmp";
        w.Find<NumericUpDown>("ThreadsBox").Value = 3;
        w.Find<CheckBox>("VerifyBox").IsChecked = true;
        // Closing the window stores the folders and options set above, which the new window must
        // show.
        w.Close();

        // This window is shown without SetFolders, so the right path comes only from the stored
        // settings. The unfinished-operation report is not repeated.
        var again = new MainWindow();
        again.Show();
        Assert.False(Ui.DialogOpen("did not finish"));
        Assert.Equal(s.P("R"), again.Find<TextBox>("RightPath").Text);
        Assert.Equal(2, again.Find<ComboBox>("CompareModeBox").SelectedIndex);
        Assert.Equal(1, again.Find<ComboBox>("CopyModeBox").SelectedIndex);
        Assert.Equal("*.tmp", again.Find<TextBox>("ExcludeBox").Text);
        Assert.Equal(3, again.Find<NumericUpDown>("ThreadsBox").Value);
        Assert.True(again.Find<CheckBox>("VerifyBox").IsChecked);
        Assert.False(again.Find<CheckBox>("PreviewBox").IsChecked);
        again.Close();
    }

    [AvaloniaFact]
    public async Task FoldersAreCheckedSwappedAndDropped()
    {
        using var s = new Sandbox();
        s.Write("L/only-left.txt", "l");
        s.Write("L/inner/x.txt", "x");
        Directory.CreateDirectory(s.P("R"));
        var w = Open(s);
        var left = w.Find<TextBox>("LeftPath");
        var right = w.Find<TextBox>("RightPath");

        // Each bad pair must be refused by a dialog with the given title when Compare is clicked.
        void Refused(string l, string r, string title)
        {
            left.Text = l;
            right.Text = r;
            w.Click("CompareButton");
            Ui.Answer(title, "OK");
        }
        // An empty left path is refused as missing.
        Refused("", s.P("R"), "Folders missing");
        Refused(s.P("L"), s.P("missing"), "Folder not found");
        // A trailing separator still names the same folder.
        Refused(s.P("L"), s.P("L") + "/", "Same folder");
        // A folder inside the other is refused.
        Refused(s.P("L"), s.P("L/inner"), "Nested folders");

        // The quoted path is accepted: the comparison runs, and after Swap the left box holds the
        // plain right path.
        left.Text = "\"" + s.P("L") + "\"";
        right.Text = s.P("R");
        Compare(w);
        Assert.Equal(ItemStatus.LeftOnly, Rows(w).Single(n => n.Name == "only-left.txt").Status);
        // Swap exchanges the paths and flips the shown statuses, so the left-only file becomes
        // right-only.
        w.Click("SwapButton");
        Assert.Equal(s.P("R"), left.Text);
        Assert.Equal(ItemStatus.RightOnly, Rows(w).Single(n => n.Name == "only-left.txt").Status);

        // The compared folders are offered again under ▾.
        w.Click("RightRecent");
        // Folders already compared are offered again in the recent list.
        Ui.Menu(s.P("R"));
        Assert.Equal(s.P("R"), right.Text);

        // Two folders dropped on one zone fill both sides.
        var drop = w.Find<Border>("LeftDrop");
        // Two folders dropped on the left zone fill left with the first and right with the second,
        // so R lands on the left here.
        var data = new Avalonia.Input.DataObject();
        // TryGetFolderFromPathAsync can return null, which the next line rules out before the
        // drop.
        var folders = new[] { await w.StorageProvider.TryGetFolderFromPathAsync(s.P("R")), await w.StorageProvider.TryGetFolderFromPathAsync(s.P("L")) };
        Assert.All(folders, Assert.NotNull);
        data.Set(Avalonia.Input.DataFormats.Files, folders);
        drop.RaiseEvent(new Avalonia.Input.DragEventArgs(Avalonia.Input.DragDrop.DropEvent, data, drop, new Point(10, 10), Avalonia.Input.KeyModifiers.None));
        Assert.Equal((s.P("R"), s.P("L")), (left.Text, right.Text));
    }

    [AvaloniaFact]
    public void CopyLeftToRightThroughThePreviewAndMirrorConfirmation()
    {
        using var s = new Sandbox();
        s.Write("L/a.txt", "a");
        s.Write("L/b.txt", "b");
        s.Write("R/extra.txt", "e");
        var w = Open(s, preview: true);
        // Index 2 is the mirror mode, so the plan also removes the right-only extra.txt.
        w.Find<ComboBox>("CopyModeBox").SelectedIndex = 2;

        w.Click("CopyAllButton");
        var preview = Ui.Window<PreviewWindow>();
        var grid = preview.Find<DataGrid>("ItemsGrid");
        // Three planned items: copy a.txt, copy b.txt and remove extra.txt.
        Assert.Equal(3, grid.ItemsSource!.Cast<PreviewItem>().Count());
        grid.SelectedItem = grid.ItemsSource!.Cast<PreviewItem>().Single(i => i.RelativePath == "a.txt");
        grid.Focus();
        // Space toggles exclusion of the selected item, and the second press takes it back.
        preview.KeyPress(Avalonia.Input.Key.Space, Avalonia.Input.RawInputModifiers.None);
        Assert.Contains("1 excluded by you", preview.Find<TextBlock>("SummaryText").Text);
        preview.KeyPress(Avalonia.Input.Key.Space, Avalonia.Input.RawInputModifiers.None);
        preview.Find<TextBox>("SearchBox").Text = "b.txt";
        Ui.Until(() => grid.ItemsSource!.Cast<PreviewItem>().Count() == 1, "the preview filter");
        // Exclude All affects only the rows left by the filter, so b.txt alone is excluded.
        preview.Click("ExcludeAllButton");
        Assert.Contains("1 excluded by you", preview.Find<TextBlock>("SummaryText").Text);
        // Start copies a.txt, skips the excluded b.txt, and the mirror removes extra.txt.
        Run(w, "Copy finished", () => preview.Click("StartButton"));
        Assert.True(File.Exists(s.P("R/a.txt")));
        Assert.False(File.Exists(s.P("R/b.txt")));
        Assert.False(File.Exists(s.P("R/extra.txt")));

        // Without the preview, mirror deletions are confirmed first; verify re-reads the copies.
        s.Write("R/extra2.txt", "e");
        // With preview off, the mirror removal of extra2.txt must be confirmed in a dialog that
        // names the file.
        w.Find<CheckBox>("PreviewBox").IsChecked = false;
        w.Find<CheckBox>("VerifyBox").IsChecked = true;
        Run(w, "Copy finished", () =>
        {
            // Ctrl+Shift+C starts the same copy as the Copy All button.
            w.KeyPress(Avalonia.Input.Key.C, Avalonia.Input.RawInputModifiers.Control | Avalonia.Input.RawInputModifiers.Shift);
            Assert.Contains("extra2.txt", Ui.Answer("Mirror mode will move 1 item(s)", "Delete and copy"));
        });
        Assert.True(File.Exists(s.P("R/b.txt")));
        Assert.False(File.Exists(s.P("R/extra2.txt")));
        // Only b.txt is copied this time, so verify reports exactly one file.
        Assert.Contains("1 verified OK", w.Find<TextBlock>("SummaryText").Text);
    }

    [AvaloniaFact]
    public async Task SelectedRowsAreCopiedDeletedAndUndone()
    {
        using var s = new Sandbox();
        s.Write("L/docs/a.txt", "left a");
        // The DateTime argument gives the right a.txt the current time, making it the newer side
        // of the pair.
        s.Write("R/docs/a.txt", "right a", DateTime.UtcNow);
        s.Write("L/only.txt", "o");
        var w = Open(s);
        Compare(w);
        var grid = w.Find<DataGrid>("ResultsGrid");

        grid.SelectedItem = Rows(w).Single(n => n.Name == "only.txt");
        // Once copied, only.txt is identical on both sides and its row disappears, since identical
        // rows are hidden.
        Run(w, "Copy finished", () => w.Click("CopyToRightButton"));
        Assert.True(File.Exists(s.P("R/only.txt")));
        Assert.DoesNotContain("only.txt", Rows(w).Select(n => n.Name));

        w.Click("ExpandAllButton");
        grid.SelectedItem = Rows(w).Single(n => n.Name == "a.txt");
        // The menu item is found by its header and its Click event is raised directly.
        grid.ContextMenu!.Items.OfType<MenuItem>().Single(i => (string)i.Header! == "Copy relative path")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Ui.Until(() => w.Find<TextBlock>("StatusText").Text!.StartsWith("Copied"), "the path on the clipboard");
        // The relative path is joined with the platform separator.
        Assert.Equal(Path.Join("docs", "a.txt"), await w.Clipboard!.GetTextAsync());

        // Opening hands the file to the desktop, which the headless platform does not have.
        Run(w, "Could not open " + s.P("R/docs/a.txt"), () => w.Click("OpenRightButton"));

        grid.Focus();
        Run(w, "Copy finished", () =>
        {
            // Ctrl+Left copies the selected row to the left. The right text replaces the left one
            // after the overwrite prompt.
            w.KeyPress(Avalonia.Input.Key.Left, Avalonia.Input.RawInputModifiers.Control);
            Ui.Answer("Overwrite files?", "Copy");
        });
        Assert.Equal("right a", File.ReadAllText(s.P("L/docs/a.txt")));

        w.Find<ToggleButton>("ShowIdentical").IsChecked = true;
        // After that copy docs is identical, so ShowIdentical is needed before its row can be
        // selected.
        grid.SelectedItem = Rows(w).Single(n => n.Name == "docs");
        // Deleting on the right moves docs away, so the folder remains only on the left.
        Run(w, "Moved 1 item(s)", () =>
        {
            w.Click("DeleteRightButton");
            Ui.Answer("Move 1 item(s) from the right folder", "Move to Trash");
        });
        Assert.False(Directory.Exists(s.P("R/docs")));
        Assert.Equal(ItemStatus.LeftOnly, Rows(w).Single(n => n.Name == "docs").Status);

        // The Undo tooltip names the most recent operation.
        Assert.StartsWith("Undo: Delete docs (right)", ToolTip.GetTip(w.Find<Button>("UndoButton")) as string);
        // Ctrl+Z undoes the delete first. The tooltip then names the earlier copy, so undo runs
        // newest first.
        Run(w, "Undo finished OK", () =>
        {
            w.KeyPress(Avalonia.Input.Key.Z, Avalonia.Input.RawInputModifiers.Control);
            Ui.Answer("Undo \"Delete docs (right)\"", "Undo");
        });
        Assert.True(File.Exists(s.P("R/docs/a.txt")));
        Assert.StartsWith("Undo: Copy a.txt → left", ToolTip.GetTip(w.Find<Button>("UndoButton")) as string);
        Run(w, "Undo finished OK", () =>
        {
            w.Click("UndoButton");
            Ui.Answer("Undo \"Copy a.txt → left\"", "Undo");
        });
        // Undoing the copy restores the left text, and the pair differs again.
        Assert.Equal("left a", File.ReadAllText(s.P("L/docs/a.txt")));
        Assert.Equal(ItemStatus.Different, Rows(w).Single(n => n.Name == "a.txt").Status);
    }

    [AvaloniaFact]
    public void ErrorsCancelExportAndTheLogMenu()
    {
        using var s = new Sandbox();
        s.Write("L/a.txt", "a");
        Directory.CreateDirectory(s.P("R"));
        var w = Open(s, preview: true);

        // A source file that disappears after planning gives an error.
        w.Click("CopyAllButton");
        var preview = Ui.Window<PreviewWindow>();
        // The file is removed after planning but before Start, so copying it fails and the run
        // ends with one error.
        File.Delete(s.P("L/a.txt"));
        Run(w, "Copy finished", () => preview.Click("StartButton"));
        var errors = w.Find<Button>("ErrorsButton");
        Assert.True(errors.IsVisible);
        errors.Press();
        // The error list names the source path that vanished.
        Assert.Contains(s.P("L/a.txt"), Ui.Answer("Errors (1)", "Close"));

        // mkfifo and blocking FIFO opens exist only here.
        if (OperatingSystem.IsLinux())
        {
            // Opening a named pipe waits for a writer, which holds the copy while it is cancelled.
            System.Diagnostics.Process.Start("mkfifo", [s.P("L/pipe")])!.WaitForExit();
            w.Find<CheckBox>("PreviewBox").IsChecked = false;
            // Cancelling is tried twice, once with Escape and once with the Cancel button, each in
            // its own copy run.
            foreach (var cancel in new Action[] { () => w.KeyPress(Avalonia.Input.Key.Escape, Avalonia.Input.RawInputModifiers.None), () => w.Click("CancelButton") })
            {
                Run(w, "Copy cancelled.", () =>
                {
                    w.Click("CopyAllButton");
                    // On a FIFO, an open for writing blocks until a reader opens it, so the open
                    // runs off the UI thread. Its completion shows that the copy is now reading
                    // the pipe.
                    var opening = Task.Run(() => new FileStream(s.P("L/pipe"), FileMode.Open, FileAccess.Write));
                    Ui.Until(() => opening.IsCompleted, "the copy to open the pipe");
                    using var writer = opening.Result;
                    // The cancel arrives while the copy is blocked in its read. The byte written
                    // next releases the read so the copy can end cancelled.
                    cancel();
                    writer.WriteByte(1);
                });
            }
            // A cancelled copy leaves no partial pipe file on the right.
            Assert.False(File.Exists(s.P("R/pipe")));
            File.Delete(s.P("L/pipe"));
        }

        Compare(w);
        w.Click("ExportButton");

        w.Click("LogButton");
        // Log.Detailed is static, so the test reads it before toggling and sets it back to false
        // at the end.
        var detailed = Log.Detailed;
        Ui.Menu("Log every file");
        Assert.NotEqual(detailed, Log.Detailed);
        // The status reports the state after the toggle.
        Assert.Equal("Detailed file logging is " + (Log.Detailed ? "on." : "off."), w.Find<TextBlock>("StatusText").Text);
        Log.Detailed = false;
    }

    [AvaloniaFact]
    public void DiffWindowNavigatesMergesEditsAndSaves()
    {
        using var s = new Sandbox();
        // The left file has CRLF endings and a final newline. The right file has LF endings, no
        // final newline, one changed line and one extra line, which makes 2 differences.
        s.Write("L/t.txt", "one\r\ntwo\r\nthree\r\n");
        s.Write("R/t.txt", "one\n2\nthree\nfour");
        s.Write("L/bin.dat", "\0a");
        s.Write("R/bin.dat", "\0a");
        var w = Open(s);
        Compare(w);
        var grid = w.Find<DataGrid>("ResultsGrid");
        grid.SelectedItem = Rows(w).Single(n => n.Name == "t.txt");
        w.Click("DiffButton");
        var d = Ui.Window<DiffWindow>();
        var count = d.Find<TextBlock>("CountText");
        var lines = d.Find<ListBox>("Lines");
        Ui.Until(() => count.Text == "2 differences", "the diff");
        // The first difference, "two" against "2", is selected on open.
        Assert.Equal(1, lines.SelectedIndex);
        void Key(Avalonia.Input.Key key, Avalonia.Input.RawInputModifiers mods = Avalonia.Input.RawInputModifiers.None)
        {
            d.KeyPress(key, mods);
            // Running the queued dispatcher jobs lets each key's effects finish before the
            // assertions.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        // F7 moves to the next difference, the extra line at index 3, and Shift+F7 moves back.
        Key(Avalonia.Input.Key.F7);
        Assert.Equal(3, lines.SelectedIndex);
        Key(Avalonia.Input.Key.F7, Avalonia.Input.RawInputModifiers.Shift);
        Assert.Equal(1, lines.SelectedIndex);

        d.Click("TakeLeftButton");
        Assert.Equal("1 difference", count.Text);
        lines.SelectedIndex = 3;
        // Ctrl+D on the remaining difference resolves it, and Ctrl+Z and Ctrl+Y undo and redo that
        // edit inside the window.
        Key(Avalonia.Input.Key.D, Avalonia.Input.RawInputModifiers.Control);
        Assert.Equal("✓ No differences", count.Text);
        Key(Avalonia.Input.Key.Z, Avalonia.Input.RawInputModifiers.Control);
        Assert.Equal("1 difference", count.Text);
        Key(Avalonia.Input.Key.Y, Avalonia.Input.RawInputModifiers.Control);
        Assert.Equal("✓ No differences", count.Text);

        // F2 opens the right line for editing; Enter applies.
        lines.SelectedIndex = 0;
        Key(Avalonia.Input.Key.F2);
        Ui.Until(() => lines.GetVisualDescendants().OfType<TextBox>().Any(), "the line editor");
        var editor = lines.GetVisualDescendants().OfType<TextBox>().Single();
        editor.Text = "one  ";
        editor.Focus();
        Key(Avalonia.Input.Key.Enter);
        Ui.Until(() => count.Text == "1 difference", "the edited line");
        d.Find<CheckBox>("IgnoreWsBox").IsChecked = true;
        Assert.Equal("✓ No differences", count.Text);
        d.Find<CheckBox>("WrapBox").IsChecked = false;
        // With wrap off there is one row per line: 3 rows.
        Assert.Equal(3, lines.ItemCount);

        d.Click("SaveRightButton");
        // The save keeps the right file's LF endings and missing final newline even though the
        // lines came from the left, giving "one  \ntwo\nthree".
        Assert.Equal("one  \ntwo\nthree", s.Read("R/t.txt"));
        // The save is recorded in the shared History, so the main window can undo it.
        Assert.StartsWith("Save t.txt (right)", MainWindow.History.Last!.Description);

        // Unsaved edits are guarded when closing.
        lines.SelectedIndex = 1;
        // Ctrl+Enter inserts a line and opens its editor. Escape closes the editor but keeps the
        // line, making 4 rows and an unsaved change.
        Key(Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.Control);
        Ui.Until(() => lines.GetVisualDescendants().OfType<TextBox>().Any(), "the inserted line's editor");
        lines.GetVisualDescendants().OfType<TextBox>().Single().Focus();
        Key(Avalonia.Input.Key.Escape);
        Assert.Equal(4, lines.ItemCount);
        d.Close();
        Ui.Answer("Discard the unsaved changes?", "Keep editing");
        // Keep editing cancels the close.
        Assert.True(d.IsVisible);
        var fileMenu = d.Find<Button>("MoreButton");
        fileMenu.Flyout!.ShowAt(fileMenu);
        Ui.Menu("Reload from disk");
        Ui.Answer("Discard unsaved changes and reload", "Reload");
        // Reloading drops the inserted line and returns to the 3 saved lines.
        Ui.Until(() => lines.ItemCount == 3, "the reload");
        fileMenu.Flyout!.Hide();
        lines.SelectedIndex = 1;
        // This edit leaves unsaved changes, so copying the whole file asks first to discard them
        // and then to overwrite.
        Key(Avalonia.Input.Key.D, Avalonia.Input.RawInputModifiers.Control);
        fileMenu.Flyout!.ShowAt(fileMenu);
        Ui.Menu("Copy whole file → right");
        Ui.Answer("Discard unsaved changes and copy", "Discard");
        Ui.Answer("Overwrite", "Overwrite");
        Ui.Until(() => count.Text == "✓ No differences", "the copied file");
        // The right file now matches the left byte for byte.
        Assert.Equal(s.Read("L/t.txt"), s.Read("R/t.txt"));
        d.Close();

        // The save and the copy are undone from the main window.
        Run(w, "Undo finished OK", () => { w.Click("UndoButton"); Ui.Answer("Undo \"Copy t.txt → right\"", "Undo"); });
        // Undo runs newest first, the copy and then the save, bringing back the right file's
        // original text.
        Run(w, "Undo finished OK", () => { w.Click("UndoButton"); Ui.Answer("Undo \"Save t.txt (right)\"", "Undo"); });
        Assert.Equal("one\n2\nthree\nfour", s.Read("R/t.txt"));

        // A file missing on one side is created by merging into it and saving.
        s.Write("L/new.txt", "a\r\nb\r\n");
        Compare(w);
        grid.SelectedItem = Rows(w).Single(n => n.Name == "new.txt");
        w.Click("DiffButton");
        var created = Ui.Window<DiffWindow>();
        // Against a missing right file, the whole left text counts as one difference.
        Ui.Until(() => created.Find<TextBlock>("CountText").Text == "1 difference", "the one-sided diff");
        created.Click("TakeLeftButton");
        created.Click("SaveRightButton");
        // Taking left and saving creates the right file with the left bytes, CRLF endings
        // included.
        Assert.Equal(s.Read("L/new.txt"), s.Read("R/new.txt"));
        created.Close();

        // The bin.dat pair is identical, so its row is hidden until ShowIdentical is checked.
        w.Find<ToggleButton>("ShowIdentical").IsChecked = true;
        grid.SelectedItem = Rows(w).Single(n => n.Name == "bin.dat");
        grid.Focus();
        // Enter on the selected row opens its diff, like the Diff button. The NUL byte makes the
        // files binary, and the window reports them identical instead of showing lines.
        w.KeyPress(Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None);
        var binary = Ui.Window<DiffWindow>();
        Ui.Until(() => binary.Find<TextBlock>("MessageText").Text?.Contains("byte-for-byte identical") == true, "the binary message");
        binary.Close();

        // 31 << 20 is 32,505,856 characters. The diff holds off on a file this size and offers
        // Load Anyway.
        s.Write("L/big.txt", new string('x', 31 << 20));
        s.Write("R/big.txt", "x");
        Compare(w);
        grid.SelectedItem = Rows(w).Single(n => n.Name == "big.txt");
        w.Click("DiffButton");
        var big = Ui.Window<DiffWindow>();
        Ui.Until(() => big.Find<TextBlock>("MessageText").Text?.Contains("This file is large") == true, "the size warning");
        Assert.True(big.Find<Button>("LoadAnywayButton").IsVisible);
        big.Close();
    }

    [Fact]
    public void TextDocWritesBackItsEncodingLineEndingAndFinalNewline()
    {
        using var s = new Sandbox();
        // The three files are: UTF-8 with a BOM, CRLF endings and a final newline; LF endings with
        // a 0xE9 byte that is invalid UTF-8 on its own and no final newline; and UTF-16 LE with a
        // BOM and LF.
        byte[][] files =
        [
            [0xEF, 0xBB, 0xBF, (byte)'a', 13, 10, (byte)'b', 13, 10],
            [(byte)'a', 10, 0xE9, (byte)'b'],
            [0xFF, 0xFE, (byte)'a', 0, 10, 0],
        ];
        foreach (var bytes in files)
        {
            File.WriteAllBytes(s.P("in.txt"), bytes);
            var doc = TextDoc.Load(s.P("in.txt"));
            doc.WriteTo(s.P("out.txt"));
            // Load followed by WriteTo must reproduce each input exactly.
            Assert.Equal(bytes, File.ReadAllBytes(s.P("out.txt")));
        }
    }
}
