/*
 * Entry point that configures Avalonia with platform detection, the Inter font and trace logging,
 * then runs the classic desktop lifetime.
 */
using Avalonia;

namespace FolderSync
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
        }
    }
}
