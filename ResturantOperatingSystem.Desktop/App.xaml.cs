/*
 * Creates the MAUI application with MainPage as its root page. It appends timestamped lines to a
 * startup log under local app data before and after that setup. It also hooks process-wide
 * handlers so that unhandled exceptions and unobserved task exceptions land in the same log.
 */
using System.Text;
using Microsoft.Maui.Controls;

namespace ResturantOperatingSystem.Desktop;

public partial class App : Microsoft.Maui.Controls.Application
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RestaurantOS",
        "desktop-startup.log");

    public App()
    {
        // The handlers are hooked before anything else so that an unhandled exception thrown by
        // the later steps of the constructor still reaches the log.
        RegisterGlobalExceptionLogging();
        WriteLog("App ctor start");
        InitializeComponent();
        MainPage = new MainPage();
        WriteLog("App ctor complete");
    }

    private static void RegisterGlobalExceptionLogging()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            WriteLog($"UnhandledException: {eventArgs.ExceptionObject}");
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            WriteLog($"UnobservedTaskException: {eventArgs.Exception}");
            // Logging comes first, then the exception is marked observed.
            eventArgs.SetObserved();
        };
    }

    private static void WriteLog(string message)
    {
        try
        {
            // The directory is ensured on every write, so logging still works if the folder is
            // deleted while the app runs; GetDirectoryName can return null, hence the check.
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Each call opens, appends to and closes the file, so lines from every run pile up;
            // the "O" format writes a round-trip timestamp with its UTC offset.
            File.AppendAllText(
                LogPath,
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
            // ignored: startup logging must not break app boot
        }
    }
}
