/*
 * Tests the diagnostics settings page, rendered with bUnit on the program's services through
 * UiHarness. The first class checks that saving an address is validated and that a failed queue
 * item is listed with its error. The second class changes the process-wide DESKTOP_API_BASE_URL
 * variable and an override stored in the shared data folder. It then follows one address change
 * end to end: an offline sync, saving an override that points at the in-process stub, an online
 * login and sync through it, and clearing it again. Its finally block restores the variable and
 * clears the override.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Pages;

namespace ResturantOperatingSystem.Tests;

/// <summary>
/// The /settings/diagnostics page on the program's services (UiHarness).
/// </summary>
public class UiDiagnosticsTests
{
    [Fact]
    public async Task Saving_needs_an_address_and_the_service_refuses_one_that_is_not_http()
    {
        await using var ui = await UiHarness.CreateAsync();
        var page = ui.Render<SettingsDiagnostics>();
        // Captured before any save so the end of the test can show that the refused address left
        // the effective URL unchanged.
        var effective = ui.Services.Get<IDesktopRuntimeConfigurationService>().EffectiveApiBaseUrl;

        // With the field still empty, the page's own check answers before the configuration
        // service is asked.
        await page.ButtonOf("Save").ClickAsync(new());
        Assert.Contains("Enter a server address to save.", page.Alerts());

        // An ftp address gets past the empty-field check, so the refusal that follows comes from
        // the service's rule that only absolute http or https URLs are accepted.
        await page.Field("Server address override").ChangeAsync(new ChangeEventArgs { Value = "ftp://files.test/" });
        await page.ButtonOf("Save").ClickAsync(new());
        Assert.Contains("The server address must be an absolute http or https URL.", page.Alerts());
        Assert.Equal(effective, ui.Services.Get<IDesktopRuntimeConfigurationService>().EffectiveApiBaseUrl);
    }

    [Fact]
    public async Task Queue_lists_a_failed_operation_with_its_error()
    {
        await using var ui = await UiHarness.CreateAsync();
        var queue = ui.Services.Get<ISyncQueueService>();
        // The module, entity type and operation given here are expected to show in the row joined
        // as suppliers/supplier/create.
        var item = SyncQueueFactory.Create(ui.BranchId, "suppliers", "supplier", Guid.NewGuid(), "create", "{}");
        await queue.EnqueueAsync(item, CancellationToken.None);
        // The retry time five minutes ahead keeps the item in the Failed state, and the message
        // passed here is the error the row must show.
        await queue.MarkFailedAsync(item.Id, "Server refused the supplier", DateTimeOffset.UtcNow.AddMinutes(5), CancellationToken.None);

        // Rendered only after the queue is prepared, so the page's first load already sees the
        // failed item.
        var page = ui.Render<SettingsDiagnostics>();

        var row = page.Find("table.table-striped tbody tr").TextContent;
        Assert.Contains("suppliers/supplier/create", row);
        Assert.Contains("Failed", row);
        Assert.Contains("Server refused the supplier", row);
        // No sync has run in this harness, so the sync history shows its empty message while the
        // striped table row above comes from the queue.
        Assert.Contains("No sync runs recorded yet.", page.Markup);
    }
}

/// <summary>
/// Saves a server address override in the shared data folder and sets the default address, so it
/// runs alone.
/// </summary>
[Collection(nameof(ProcessSettings))]
public class UiDiagnosticsServerAddressTests
{
    private static readonly Guid MainStreet = Guid.Parse("0000000b-0000-4000-8000-000000000001");

    [Fact]
    public async Task Manual_sync_goes_to_the_saved_server_address_until_it_is_cleared()
    {
        // Kept so the finally block can put the variable back as it was for other tests in the
        // process.
        var previous = Environment.GetEnvironmentVariable("DESKTOP_API_BASE_URL");
        // The default address is a loopback port that was opened and closed at once, so the first
        // manual sync finds nothing listening and reports Offline.
        var unreachable = StubServer.UnreachableServerUrl();
        Environment.SetEnvironmentVariable("DESKTOP_API_BASE_URL", unreachable);
        var server = await StubServer.StartAsync();
        var serverUrl = server.BaseUrl;
        // No session is stored up front; the test signs in later through the real online login
        // against the stub, after the override is saved.
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        var config = ui.Services.Get<IDesktopRuntimeConfigurationService>();
        try
        {
            var page = ui.Render<SettingsDiagnostics>();
            // Before any override, the page shows the default taken from the environment variable.
            Assert.Contains(unreachable, page.Markup);

            await page.ButtonOf("Sync now").ClickAsync(new());
            Assert.Contains("Sync finished: Offline.", page.Alerts());
            Assert.Contains("Offline", page.Find("table.table-striped tbody").TextContent);

            await page.Field("Server address override").ChangeAsync(new ChangeEventArgs { Value = serverUrl });
            await page.ButtonOf("Save").ClickAsync(new());
            Assert.Contains($"Server address saved. Requests to the server now go to {serverUrl}.", page.Alerts());
            Assert.Equal(serverUrl, config.EffectiveApiBaseUrl);

            // Sign-in and the sync both reach the server through the saved address.
            var login = await ui.Services.Get<IDesktopAuthService>().LoginOnlineAsync(
                new DesktopLoginRequest("owner@demo.local", "owner123", MainStreet, "device-" + Guid.NewGuid().ToString("N")), CancellationToken.None);
            // The login error is passed as the assertion message, so a failed sign-in shows its
            // cause.
            Assert.True(login.Success, login.Error);
            await page.ButtonOf("Sync now").ClickAsync(new());
            Assert.Contains("Sync finished: Up to date.", page.Alerts());
            Assert.Contains("Success:", page.Find("table.table-striped tbody tr").TextContent);

            // Clearing removes the override, so the effective address falls back to the
            // environment default.
            await page.ButtonOf("Clear").ClickAsync(new());
            Assert.Contains($"Server address override cleared. Requests to the server now go to {unreachable}.", page.Alerts());
            Assert.Equal(unreachable, config.EffectiveApiBaseUrl);
        }
        finally
        {
            // An empty string clears the override even when an assertion failed earlier. Without
            // this the saved address would stay in the shared data folder and redirect requests in
            // later tests.
            await config.SetApiBaseUrlOverrideAsync(string.Empty, CancellationToken.None);
            Environment.SetEnvironmentVariable("DESKTOP_API_BASE_URL", previous);
            await server.DisposeAsync();
        }
    }
}
