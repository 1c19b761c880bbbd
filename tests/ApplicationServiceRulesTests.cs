/*
 * Checks the Application layer's authorization, logout and inventory rules by resolving services
 * from TestServices, signing in with chosen roles and permission keys, then asserting on
 * snapshots, route checks and exception messages. Each test creates and disposes its own service
 * set through await using. SignInAsync can be called again within a test to switch the current
 * user, as the inventory test does to go from read-only to update rights.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Tests;

/// <summary>
/// Rules and error paths of the Application layer's services, through the program's services
/// (TestServices). Where a server is involved, the "desktop-api" client points at a closed
/// loopback port, so the server cannot be reached.
/// </summary>
public sealed class ApplicationServiceRulesTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Signed_out_user_gets_the_empty_snapshot_and_only_the_access_denied_route()
    {
        await using var services = await TestServices.CreateAsync();
        var authorization = services.Get<IDesktopAuthorizationService>();

        // Assert.Same checks reference identity, so a signed-out user must receive the shared
        // Empty instance itself, not an equal copy.
        Assert.Same(DesktopAuthorizationSnapshot.Empty, await authorization.GetSnapshotAsync(Ct));
        Assert.False(await authorization.CanAccessRouteAsync("/orders", Ct));
        // The access-denied page is given as an absolute URL with a trailing slash, so the route
        // check is expected to reduce it to its path before matching.
        Assert.True(await authorization.CanAccessRouteAsync("https://0.0.0.0/access-denied/", Ct));
        Assert.False(await authorization.CanReadAsync(DesktopPermissionArea.Dashboard, Ct));
    }

    [Fact]
    public async Task Tabs_routes_and_mutate_rights_follow_the_permission_keys()
    {
        await using var services = await TestServices.CreateAsync();
        // Only an orders read key and an inventory update key are granted, so the snapshot should
        // expose just the operations tab and no dashboard route.
        await services.SignInAsync(Guid.NewGuid(), roles: ["Waiter"], permissions: ["orders.read", "Crud.Inventory.Update"]);
        var authorization = services.Get<IDesktopAuthorizationService>();

        var snapshot = await authorization.GetSnapshotAsync(Ct);

        Assert.False(snapshot.ShowSidebar);
        Assert.Contains("/orders/create", snapshot.AllowedRoutes);
        Assert.Contains("/master-data/inventory/adjustment", snapshot.AllowedRoutes);
        Assert.DoesNotContain("/", snapshot.AllowedRoutes);
        Assert.Equal(["/operations"], snapshot.TopNavLinks.Select(x => x.Route));
        Assert.True(snapshot.CanOperationsTab);
        Assert.False(snapshot.CanDashboardTab || snapshot.CanFinanceTab || snapshot.CanPeopleTab || snapshot.CanReportsTab);

        // Mixed case, an absolute URL, a trailing slash and a fragment must all still match the
        // ledger route allowed by the inventory key.
        Assert.True(await authorization.CanAccessRouteAsync("https://0.0.0.0/Master-Data/Inventory/Ledger/#top", Ct));
        // An order route whose id segment is not a GUID is refused even though orders are
        // readable.
        Assert.False(await authorization.CanAccessRouteAsync("/orders/not-a-guid", Ct));
        Assert.False(await authorization.CanAccessRouteAsync($"/master-data/menu-items/{Guid.NewGuid()}/edit", Ct));
        Assert.False(await authorization.CanAccessRouteAsync("/danger/reset-demo-data", Ct));

        Assert.True(await authorization.CanMutateAsync(DesktopPermissionArea.Inventory, Ct));
        // A read key alone gives no mutate right: orders are readable here but not writable.
        Assert.False(await authorization.CanMutateAsync(DesktopPermissionArea.Orders, Ct));
    }

    [Fact]
    public async Task Logout_clears_the_local_session_when_the_server_cannot_be_reached()
    {
        await using var services = await TestServices.CreateAsync(StubServer.UnreachableServerUrl());
        await services.SignInAsync(Guid.NewGuid());
        var auth = services.Get<IDesktopAuthService>();

        await auth.LogoutAsync(Ct);

        var session = await auth.GetSessionAsync(Ct);
        Assert.False(session.IsAuthenticated);
        Assert.Null(session.RefreshToken);
    }

    [Fact]
    public async Task Inventory_adjustment_is_refused_before_anything_is_written()
    {
        await using var services = await TestServices.CreateAsync();
        var inventory = services.Get<IInventoryOpsService>();

        await services.SignInAsync(Guid.NewGuid(), roles: ["Storekeeper"], permissions: ["Inventory.Read"]);
        var denied = await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => inventory.QueueAdjustmentAsync(Guid.NewGuid(), 5m, null, Ct));
        Assert.Equal("You do not have permission to adjust inventory.", denied.Message);

        await services.SignInAsync(Guid.NewGuid(), roles: ["Storekeeper"], permissions: ["Inventory.Update"]);
        var zero = await Assert.ThrowsAsync<InvalidOperationException>(
            () => inventory.QueueAdjustmentAsync(Guid.NewGuid(), 0m, "count", Ct));
        Assert.Equal("Adjustment quantity must not be zero.", zero.Message);

        // A pending count of zero shows that neither refused adjustment put anything in the sync
        // queue.
        Assert.Equal(0, await services.Get<ISyncQueueService>().GetPendingCountAsync(Ct));
    }
}
