// Stand-in for MAUI's BlazorWebView: what MauiProgram.CreateMauiApp does, as a web host.
using ResturantOperatingSystem.Desktop.Application;
using ResturantOperatingSystem.Desktop.Infrastructure;
using ResturantOperatingSystem.Desktop.Infrastructure.Services;
using WebViewHost.Components;

namespace WebViewHost;

public static class WebViewHostServer
{
    public static async Task<WebApplication> CreateAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(WebViewHostServer).Assembly.GetName().Name,
        });
        // Serves the Desktop project's wwwroot (and the framework's scripts) from the build output in any environment.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddDesktopApplication();
        builder.Services.AddDesktopInfrastructure();
        // The generic host starts these, as MauiProgram does by hand after the database is ready.
        builder.Services.AddDesktopClientHostedServices();

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<DbInitializer>().InitializeAsync(CancellationToken.None);
        }

        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(ResturantOperatingSystem.Desktop.Routes).Assembly);
        return app;
    }
}
