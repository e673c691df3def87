/*
 * Runs the app's real windows on Avalonia's headless platform and gives tests helpers to press
 * buttons, answer dialogs and pick menu entries. Class handlers registered in BuildAvaloniaApp
 * keep lists of the open windows and the loaded menu items. The helpers find controls through
 * these lists. Because background work goes on, they poll with Until, which runs queued dispatcher
 * jobs until a condition holds or a timeout fails the test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(FolderSync.Tests.Ui))]

namespace FolderSync.Tests;

/// <summary>Drives the app's real windows on Avalonia's headless platform.</summary>
internal static class Ui
{
    /// <summary>
    /// Filled and emptied only by the class handlers, and in the order of opening or loading, so
    /// the last entry is the newest.
    /// </summary>
    private static readonly List<Window> Opened = [];
    private static readonly List<MenuItem> MenuItems = [];

    /// <summary>
    /// The AvaloniaTestApplication attribute makes the test framework call this. The handlers are
    /// registered before the app starts, so no window or menu item is missed.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Opened.Add((Window)s!));
        Avalonia.Controls.Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => Opened.Remove((Window)s!));
        Control.LoadedEvent.AddClassHandler(typeof(MenuItem), (s, _) => MenuItems.Add((MenuItem)s!));
        Control.UnloadedEvent.AddClassHandler(typeof(MenuItem), (s, _) => MenuItems.Remove((MenuItem)s!));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Runs the UI until the condition holds, while background work goes on.</summary>
    public static void Until(Func<bool> condition, string what, int seconds = 20)
    {
        // Each pass runs pending UI jobs, checks the condition, fails after the deadline (20 s by
        // default), and otherwise sleeps 10 ms.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Fails with the control name when no control by that name is found.
    /// </summary>
    public static T Find<T>(this Window w, string name) where T : Control => w.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    public static void Press(this Button button)
    {
        // Running jobs first lets bindings update the enabled state before it is checked, and
        // running them again after the click lets its handler take effect.
        Dispatcher.UIThread.RunJobs();
        Assert.True(button.IsEffectivelyEnabled, button.Name + " is disabled");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static void Click(this Window w, string name) => w.Find<Button>(name).Press();

    /// <summary>The newest open window of that type, waited for.</summary>
    public static T Window<T>() where T : Window
    {
        // Waits until a window of type T is open.
        Until(() => Opened.OfType<T>().Any(), typeof(T).Name);
        return Opened.OfType<T>().Last();
    }

    /// <summary>Answers the open dialog whose text contains the given words, with the named button.</summary>
    public static string Answer(string textContains, string button)
    {
        Window? dialog = null;
        // A dialog matches on any TextBlock, TextBox or title text, and the newest match wins.
        Until(() => (dialog = Opened.LastOrDefault(w => Texts(w).Any(t => t.Contains(textContains)))) != null, "a dialog with " + textContains);
        // The text is taken before the button is pressed and is returned so the test can check it.
        var text = string.Join("\n", Texts(dialog!));
        // The button is matched by its string content; First throws if none has that caption.
        dialog!.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == button).Press();
        Until(() => !Opened.Contains(dialog), "the dialog to close");
        return text;
    }

    /// <summary>Clicks the shown menu entry whose header starts with the text.</summary>
    public static void Menu(string header)
    {
        MenuItem? item = null;
        // The header's leading spaces are trimmed before the prefix match, and the most recently
        // loaded match is clicked.
        Until(() => (item = MenuItems.LastOrDefault(m => (m.Header as string ?? "").TrimStart().StartsWith(header))) != null, "the menu entry " + header);
        item!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Checks once, without waiting.
    /// </summary>
    public static bool DialogOpen(string textContains) => Opened.Any(w => Texts(w).Any(t => t.Contains(textContains)));

    /// <summary>
    /// A null Text counts as "", and the window title is included.
    /// </summary>
    private static IEnumerable<string> Texts(Window w) =>
        w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")
            .Concat(w.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text ?? ""))
            .Append(w.Title ?? "");
}
