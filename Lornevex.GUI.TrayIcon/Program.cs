/*
 * Starts an Avalonia desktop application that opens no window and shows only a tray icon whose
 * menu holds a Quit item. Main configures the app and starts the classic desktop lifetime with
 * explicit shutdown. App builds the icon once the framework is initialized, and the process runs
 * until the Quit handler calls Shutdown on that lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lornevex.Library.AutoUpdater;

namespace Lornevex.GUI.TrayIcon;

/// <summary>
/// The tray icon: a desktop application with no window, whose icon's menu quits it.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // With OnExplicitShutdown the process ends only when Shutdown is called, which here
        // happens only from the Quit item.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    private sealed class App : Application
    {
        public override void OnFrameworkInitializationCompleted()
        {
            // The cast relies on the classic desktop lifetime that Main starts, and the Quit
            // handler captures this lifetime.
            var lifetime = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
            var quit = new NativeMenuItem("Quit");
            quit.Click += (_, _) => lifetime.Shutdown();

            // The icon's image is a blank placeholder.
            var blank = new WriteableBitmap(new PixelSize(32, 32), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            Avalonia.Controls.TrayIcon.SetIcons(this,
            [
                new Avalonia.Controls.TrayIcon
                {
                    // The blank 32x32 bitmap at 96 DPI is wrapped as the window icon that the tray
                    // shows.
                    Icon = new WindowIcon(blank),
                    ToolTipText = AutoUpdateSettings.AppName,
                    Menu = [quit],
                    IsVisible = true,
                },
            ]);
            base.OnFrameworkInitializationCompleted();
        }
    }
}
