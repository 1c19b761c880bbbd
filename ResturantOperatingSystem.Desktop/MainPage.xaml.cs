/*
 * Hosts the Blazor web view page and, before the web view starts, points its WebView2 user data at
 * a RestaurantOS\WebView2 folder under local app data. The initializing and initialized events are
 * both written to a web-view log kept apart from the startup log.
 */
using System.Text;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;

namespace ResturantOperatingSystem.Desktop;

public partial class MainPage : ContentPage
{
    private static readonly string WebViewLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RestaurantOS",
        "desktop-webview.log");

    public MainPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This handler runs before the underlying WebView2 is created, so the user data folder has to
    /// be chosen here. If creating the folder throws, the error is logged and UserDataFolder is
    /// left unset.
    /// </summary>
    private void OnBlazorWebViewInitializing(object? sender, BlazorWebViewInitializingEventArgs e)
    {
        try
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RestaurantOS",
                "WebView2");
            // The folder is created up front so that it already exists by the time it is handed to
            // the web view.
            Directory.CreateDirectory(userDataFolder);
            e.UserDataFolder = userDataFolder;
            WriteWebViewLog($"BlazorWebViewInitializing UserDataFolder={userDataFolder}");
        }
        catch (Exception ex)
        {
            WriteWebViewLog($"BlazorWebViewInitializing failed: {ex}");
        }
    }

    private void OnBlazorWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        WriteWebViewLog("BlazorWebViewInitialized");
    }

    /// <summary>
    /// Works like the startup logger but writes to its own file; every failure, including an
    /// unwritable folder, is swallowed.
    /// </summary>
    private static void WriteWebViewLog(string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(WebViewLogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.AppendAllText(
                WebViewLogPath,
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
            // ignored: diagnostics only
        }
    }
}
