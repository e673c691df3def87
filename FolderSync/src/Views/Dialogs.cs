/*
 * Builds small modal windows in code: a message or confirm dialog, and a read-only monospace text
 * viewer with a copy button. Show returns a task that completes with true only when the OK button
 * closed the window. Info and Confirm are thin wrappers over Show; Info passes no cancel text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FolderSync.Views
{
    /// <summary>Small modal dialogs.</summary>
    public static class Dialogs
    {
        public static Task Info(Window owner, string title, string message) => Show(owner, title, message, "OK", null, false);
        /// <summary>
        /// Awaiting Show unwraps the same bool. When danger is set, the OK button is painted red
        /// instead of using the accent style.
        /// </summary>
        public static async Task<bool> Confirm(Window owner, string title, string message, string okText = "OK", string cancelText = "Cancel", bool danger = false)
            => await Show(owner, title, message, okText, cancelText, danger);

        public static Task ShowText(Window owner, string title, string text)
        {
            var box = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace") };
            var copy = new Button { Content = "Copy to clipboard" };
            var close = new Button { Content = "Close", IsDefault = true, IsCancel = true };
            var win = new Window { Title = title, Width = 900, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // If the clipboard is unavailable, the copy click does nothing.
            copy.Click += async (_, _) => { if (win.Clipboard is { } c) await c.SetTextAsync(text); };
            close.Click += (_, _) => win.Close();
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { copy, close } };
            // The text box takes the star row so it fills the window, and the buttons sit in the
            // Auto row below it.
            var grid = new Grid { Margin = new Thickness(12), RowDefinitions = new RowDefinitions("*,Auto"), Children = { box } };
            Grid.SetRow(stack, 1); stack.Margin = new Thickness(0, 10, 0, 0); grid.Children.Add(stack);
            win.Content = grid;
            return win.ShowDialog(owner);
        }

        static Task<bool> Show(Window owner, string title, string message, string okText, string cancelText, bool danger)
        {
            // Captured by the OK handler and read in Closed, so its value at close time decides
            // the result.
            var result = false;
            var win = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 380, MaxWidth = 720, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
            var ok = new Button { Content = okText, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (danger) { ok.Background = Palette.Error; ok.Foreground = Brushes.White; }
            else ok.Classes.Add("accent");
            ok.Click += (_, _) => { result = true; win.Close(); };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            if (cancelText != null)
            {
                var cancel = new Button { Content = cancelText, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
                cancel.Click += (_, _) => win.Close();
                buttons.Children.Add(cancel);
            }
            else ok.IsCancel = true;
            buttons.Children.Add(ok);
            win.Content = new StackPanel { Margin = new Thickness(20), Children = { new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 680 }, buttons } };
            var tcs = new TaskCompletionSource<bool>();
            // Completing from Closed covers every way of closing, including the title bar, which
            // bypasses both click handlers; closing without OK yields false.
            win.Closed += (_, _) => tcs.TrySetResult(result);
            // The dialog's own task is not awaited here; callers await tcs.Task instead.
            win.ShowDialog(owner);
            return tcs.Task;
        }
    }
}
