/*
 * Entry point: it registers a process-wide handler that appends unhandled exceptions to crash.log
 * under the user's application-data folder, then starts Avalonia with the classic desktop lifetime
 * and ReactiveUI.
 */
using System;
using System.IO;
using Avalonia;
using ReactiveUI.Avalonia.Reactive;
using Avalonia.Threading;

namespace HeroscapeCardManager;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Registered before startup, so startup crashes are logged too; write errors are
        // swallowed.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            try
            {
                var logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "HeroscapeCardManager", "crash.log");
                File.AppendAllText(logPath,
                    $"[{DateTime.Now}] UNHANDLED: {e.ExceptionObject}\n\n");
            }
            catch { }
        };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
