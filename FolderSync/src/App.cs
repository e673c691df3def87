/*
 * Starts the desktop UI once the framework is ready: it initializes logging, creates the main
 * window and, when at least two command-line arguments are given, preselects the first two as the
 * folder pair.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FolderSync.Core;
using FolderSync.Views;

namespace FolderSync
{
    public class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                Log.Init("FolderSync app", null);
                var win = new MainWindow();
                var args = desktop.Args;
                // Any arguments after the second are ignored.
                if (args != null && args.Length >= 2) win.SetFolders(args[0], args[1]);
                desktop.MainWindow = win;
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
