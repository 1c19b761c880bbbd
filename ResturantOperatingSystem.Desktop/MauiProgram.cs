/*
 * Builds the MAUI app. On Windows, each new window has its content wrapped in a host grid topped
 * by a 34-pixel strip, which serves as a custom drag title bar. The window's DWM caption
 * attributes and its AppWindow title bar are then colored to match that strip. Once the window
 * hook is in place, services are registered and the app is built. The database is then initialized
 * synchronously, and after that the hosted services are started one by one. The app is returned
 * only after both of these steps finish.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using System.Runtime.InteropServices;
using Microsoft.UI;
using ResturantOperatingSystem.Desktop.Application;
using ResturantOperatingSystem.Desktop.Infrastructure;
using ResturantOperatingSystem.Desktop.Infrastructure.Services;

namespace ResturantOperatingSystem.Desktop;

public static class MauiProgram
{
    /// <summary>
    /// Window attribute identifiers for DwmSetWindowAttribute, which is declared below.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureLifecycleEvents(events =>
            {
                events.AddWindows(windows =>
                {
                    // Runs for each window created; the color values defined here are shared by
                    // the drag strip and by the system title bar settings further down.
                    windows.OnWindowCreated(window =>
                    {
                        var titleBarBackground = ColorHelper.FromArgb(255, 26, 35, 54);
                        var titleBarForeground = ColorHelper.FromArgb(255, 212, 168, 75);
                        var titleBarInactiveForeground = ColorHelper.FromArgb(255, 184, 137, 58);
                        var buttonHover = ColorHelper.FromArgb(255, 46, 61, 92);
                        var buttonPressed = ColorHelper.FromArgb(255, 22, 31, 48);
                        var titleBarInactiveBackground = ColorHelper.FromArgb(255, 36, 48, 72);
                        var windowContentBackground = ColorHelper.FromArgb(255, 253, 244, 227);
                        var existingContent = window.Content;

                        // The content is wrapped only when it exists and is not already the grid
                        // tagged "RosTitleHost". On first creation, the MAUI root gets wrapped; if
                        // this runs again on a window whose content is already that host, no
                        // second layer is nested, but the colors below are still applied.
                        if (existingContent is not null &&
                            (existingContent is not Microsoft.UI.Xaml.Controls.Grid existingHost ||
                             existingHost.Tag as string != "RosTitleHost"))
                        {
                            var titleDragRegion = new Microsoft.UI.Xaml.Controls.Grid
                            {
                                Height = 34,
                                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
                                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(titleBarBackground),
                                Tag = "RosTitleDrag"
                            };

                            var appHostGrid = new Microsoft.UI.Xaml.Controls.Grid
                            {
                                Tag = "RosTitleHost",
                                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowContentBackground)
                            };

                            var contentRoot = new Microsoft.UI.Xaml.Controls.Grid
                            {
                                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowContentBackground)
                            };

                            // The original window content is moved inside this presenter, which
                            // sits in the new root grid.
                            var contentHost = new Microsoft.UI.Xaml.Controls.ContentPresenter
                            {
                                Content = existingContent,
                                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch
                            };

                            contentRoot.Children.Add(contentHost);
                            appHostGrid.Children.Add(contentRoot);
                            // Both children fill the same single grid cell. The strip is added
                            // last and given z-index 10, so it stays on top of anything the page
                            // draws in its top 34 pixels.
                            appHostGrid.Children.Add(titleDragRegion);
                            Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(titleDragRegion, 10);

                            window.Content = appHostGrid;
                            // With content extended into the title bar area, SetTitleBar makes the
                            // strip the region that drags the window.
                            window.ExtendsContentIntoTitleBar = true;
                            window.SetTitleBar(titleDragRegion);
                        }

                        // The handle is looked up even when wrapping was skipped, so the DWM and
                        // AppWindow colors are set on every created window.
                        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                        ApplyDwmCaptionTheme(hwnd);
                        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
                        // The AppWindow title bar and button colors are set only where
                        // customization is supported; the DWM attributes above are applied in any
                        // case.
                        if (Microsoft.UI.Windowing.AppWindowTitleBar.IsCustomizationSupported())
                        {
                            var titleBar = appWindow.TitleBar;
                            titleBar.BackgroundColor = titleBarBackground;
                            titleBar.ForegroundColor = titleBarForeground;
                            titleBar.InactiveBackgroundColor = titleBarInactiveBackground;
                            titleBar.InactiveForegroundColor = titleBarInactiveForeground;
                            titleBar.ButtonBackgroundColor = titleBarBackground;
                            titleBar.ButtonForegroundColor = titleBarForeground;
                            titleBar.ButtonHoverBackgroundColor = buttonHover;
                            titleBar.ButtonHoverForegroundColor = titleBarForeground;
                            titleBar.ButtonPressedBackgroundColor = buttonPressed;
                            titleBar.ButtonPressedForegroundColor = titleBarForeground;
                            titleBar.ButtonInactiveBackgroundColor = titleBarInactiveBackground;
                            titleBar.ButtonInactiveForegroundColor = titleBarInactiveForeground;
                        }
                    });
                });
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddDesktopApplication();
        builder.Services.AddDesktopInfrastructure();
        builder.Services.AddDesktopClientHostedServices();

        var app = builder.Build();

        // DbInitializer is resolved from a scope of its own, and that scope is disposed as soon as
        // initialization ends.
        using (var scope = app.Services.CreateScope())
        {
            var dbInitializer = scope.ServiceProvider.GetRequiredService<DbInitializer>();
            // CreateMauiApp is synchronous, so the call blocks here; the schema is ready before
            // any hosted service starts and before the app is returned.
            dbInitializer.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        // MAUI does not start hosted services, so the registered ones are started here, in
        // registration order, once the database exists. Each start runs on the thread pool so its
        // awaits do not need the UI thread this call blocks.
        foreach (var hostedService in app.Services.GetServices<IHostedService>())
        {
            // Each start finishes before the next one begins. GetResult rethrows the original
            // exception from StartAsync, which aborts CreateMauiApp and prevents any later
            // services from starting.
            Task.Run(() => hostedService.StartAsync(CancellationToken.None)).GetAwaiter().GetResult();
        }

        return app;
    }

    /// <summary>
    /// A zero handle returns without any DWM call; otherwise three int-sized attributes are set one
    /// after another.
    /// </summary>
    private static void ApplyDwmCaptionTheme(nint hwnd)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        // Zero leaves the immersive dark mode attribute off, and the caption and text colors are
        // then set explicitly.
        int useImmersiveDarkMode = 0;
        int captionColor = 0x0036231A;
        int captionTextColor = 0x004BA8D4;

        // Each value is passed by reference together with its size, four bytes, because each
        // attribute takes an int-sized buffer.
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref useImmersiveDarkMode, Marshal.SizeOf<int>());
        DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref captionColor, Marshal.SizeOf<int>());
        DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref captionTextColor, Marshal.SizeOf<int>());
    }
}
