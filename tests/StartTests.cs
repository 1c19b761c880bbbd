/*
 * Starts the real web view host on a free loopback port and checks three things: its database is
 * reachable, a hosted service named SyncBackgroundWorker is registered, and the sign-in page
 * renders as an interactive server app.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using WebViewHost;

namespace ResturantOperatingSystem.Tests;

public class StartTests
{
    [Fact]
    public async Task Host_creates_the_database_starts_the_sync_and_serves_the_app_root()
    {
        // The temp data folder that TestServices sets up for the run.
        RuntimeHelpers.RunClassConstructor(typeof(TestServices).TypeHandle);
        // Port 0 picks a free port; the bound address is read from the server features below.
        await using var app = await WebViewHostServer.CreateAsync(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();

        using (var scope = app.Services.CreateScope())
        {
            Assert.True(await scope.ServiceProvider.GetRequiredService<DesktopDbContext>().Database.CanConnectAsync());
        }

        Assert.Contains(app.Services.GetServices<IHostedService>(), s => s.GetType().Name == "SyncBackgroundWorker");
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var http = new HttpClient();
        var page = await http.GetStringAsync(address + "/auth/signin");
        // A serialized component marker of type server, together with the Blazor web script, shows
        // that the page is rendered for interactive server mode.
        Assert.Contains("\"type\":\"server\"", page);
        Assert.Contains("_framework/blazor.web.js", page);
        await app.StopAsync();
    }
}
