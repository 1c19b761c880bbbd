/*
 * Drives the desktop application services through a container that TestServices.CreateAsync builds
 * for each test, then checks the results in the database and through the repository. The checks
 * cover order and payment status rules, the sync queue rows each accepted change writes, inventory
 * adjustments, offline sign-in for a provisioned user, menu availability worked out from cached
 * recipes and stock, and the connectivity probe. Each test creates its own services and disposes
 * them at the end. InfrastructureConfigurationTests changes the process environment and the shared
 * data folder, so its collection is kept from running in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Tests;

public class InfrastructureTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Builds a dine-in request for table T1 that puts the given amount in the last two amount
    /// slots and zero in the three before them; the lines are passed as given and may be empty.
    /// </summary>
    private static DesktopCreateOrderRequest Order(decimal total, params DesktopOrderLineInput[] lines) =>
        new("dinein", null, "T1", null, "", "Ann", "555", "", 0m, 0m, 0m, total, total, lines);

    /// <summary>
    /// Reads the sync queue rows for one entity without tracking them, then sorts them in memory by
    /// CreatedUtc, so that the operation types can be compared in the order they were queued.
    /// </summary>
    private static async Task<List<SyncQueueItemEntity>> QueueForAsync(TestServices services, Guid entityId) =>
        (await services.Get<DesktopDbContext>().SyncQueueItems.AsNoTracking().Where(x => x.EntityId == entityId).ToListAsync())
            .OrderBy(x => x.CreatedUtc).ToList();

    [Fact]
    public async Task Order_goes_from_placed_through_the_kitchen_to_completed_and_each_step_is_queued()
    {
        // The order service takes its branch from the signed-in session, which is why the details
        // lookup below finds the order under branchId.
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        await services.SignInAsync(branchId);
        var orders = services.Get<IOrdersTablesService>();
        var repository = services.Get<IOperationalRepository>();

        // Quantity 2 at unit price 5 gives the line total of 10 checked below.
        var orderId = await orders.CreateOrderAsync(Order(10m, new DesktopOrderLineInput(Guid.NewGuid(), "Tea", 2m, 5m)), Ct);
        Assert.Equal("Placed", (await repository.GetOrderDetailsAsync(branchId, orderId, Ct))!.Status);

        // Each stage must follow the one before it; the rejection test shows that skipping a stage
        // throws.
        await orders.SendToKitchenAsync(orderId, Ct);
        await orders.MoveToInProgressAsync(orderId, Ct);
        await orders.MarkReadyAsync(orderId, Ct);
        await orders.MarkCompletedAsync(orderId, Ct);

        var details = (await repository.GetOrderDetailsAsync(branchId, orderId, Ct))!;
        Assert.Equal("Completed", details.Status);
        Assert.Equal(10m, Assert.Single(details.Lines).LineTotal);
        // Five queue rows in creation order: one for creation, one for the kitchen send, and one
        // update_status row for each of the three later stages.
        Assert.Equal(
            ["create", "send_to_kitchen", "update_status", "update_status", "update_status"],
            (await QueueForAsync(services, orderId)).Select(x => x.OperationType));
    }

    [Fact]
    public async Task Inventory_adjustment_is_stored_and_queued_for_upload()
    {
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        await services.SignInAsync(branchId);
        var stockItemId = Guid.NewGuid();

        // The note is padded with spaces, and the stored row is expected to hold it trimmed.
        var id = await services.Get<IInventoryOpsService>().QueueAdjustmentAsync(stockItemId, -2.5m, "  spilled  ", Ct);

        var row = await services.Get<DesktopDbContext>().InventoryAdjustments.AsNoTracking().SingleAsync(x => x.Id == id);
        // The branch comes from the session, the negative quantity is kept as given, and the
        // source type is ADJ.
        Assert.Equal((branchId, stockItemId, -2.5m, "spilled", "ADJ"), (row.BranchId, row.StockItemId, row.Quantity, row.Notes, row.SourceType));
        var queued = Assert.Single(await QueueForAsync(services, id));
        // Exactly one queue row, in the inventory module and still Pending, because no sync has
        // run.
        Assert.Equal(("inventory", "adjustment", "adjust", (int)SyncQueueStatus.Pending), (queued.Module, queued.EntityType, queued.OperationType, queued.Status));
    }

    [Fact]
    public async Task Provisioned_user_signs_in_offline_with_the_typed_password_only()
    {
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        var userId = Guid.NewGuid();
        // Stores a user locally the way an online login would, with a mixed-case email, one
        // permission and one role, so that offline login can be tried without a server.
        await services.Get<ILocalSessionStore>().SaveProvisionedUserAsync(
            userId, "Ann@Example.com", "Ann", "s3cret!", branchId, "Main",
            new HashSet<string> { "Orders.Read" }, new HashSet<string> { "Cashier" }, Ct);
        var auth = services.Get<IDesktopAuthService>();

        // A wrong password fails, and so does the right password for a branch the user was not
        // provisioned for; neither attempt leaves a session behind.
        Assert.False(await auth.LoginOfflineAsync("ann@example.com", "wrong", branchId, Ct));
        Assert.False(await auth.LoginOfflineAsync("ann@example.com", "s3cret!", Guid.NewGuid(), Ct));
        Assert.False((await auth.GetSessionAsync(Ct)).IsAuthenticated);

        // Surrounding spaces and different letter case in the email still match the stored user.
        Assert.True(await auth.LoginOfflineAsync(" ann@example.com ", "s3cret!", branchId, Ct));
        var session = await auth.GetSessionAsync(Ct);
        Assert.True(session.IsAuthenticated);
        Assert.Equal((userId, branchId, "Ann"), (session.UserId, session.BranchId, session.UserName));
        Assert.Contains("Cashier", session.Roles);
        // The branch lookup by email also ignores case and returns the one provisioned branch with
        // its name.
        Assert.Equal("Main", Assert.Single(await auth.GetProvisionedBranchesAsync("ann@example.com", Ct)).BranchName);
    }

    [Fact]
    public async Task Order_status_changes_outside_the_table_are_rejected_and_leave_the_order_as_it_was()
    {
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        await services.SignInAsync(branchId);
        var orders = services.Get<IOrdersTablesService>();
        var orderId = await orders.CreateOrderAsync(Order(5m, new DesktopOrderLineInput(Guid.NewGuid(), "Tea", 1m, 5m)), Ct);

        // Placed cannot jump straight to Completed, and the message names both states.
        var skip = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.MarkCompletedAsync(orderId, Ct));
        Assert.Equal("Invalid order transition: Placed -> Completed", skip.Message);

        await orders.SendToKitchenAsync(orderId, Ct);
        // A second send fails with its own message, because the status has changed since the first
        // send.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.SendToKitchenAsync(orderId, Ct));
        Assert.Equal("Order cannot be sent to kitchen from current status.", again.Message);

        // Cancelling is allowed after the kitchen send, but a cancelled order then accepts no
        // stage change.
        await orders.CancelOrderAsync(orderId, Ct);
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.MoveToInProgressAsync(orderId, Ct));
        Assert.Equal("Cancelled", (await services.Get<IOperationalRepository>().GetOrderDetailsAsync(branchId, orderId, Ct))!.Status);
        // Only the three accepted changes (create, send, cancel) are queued; the rejected calls
        // write nothing.
        Assert.Equal(3, (await QueueForAsync(services, orderId)).Count);
    }

    [Fact]
    public async Task An_order_stored_with_the_old_paid_status_lists_as_completed_and_paid()
    {
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        var db = services.Get<DesktopDbContext>();
        // Writes a row directly with the stored status Paid, bypassing the services, to see how
        // the index reads it.
        db.Orders.Add(new OrderEntity { Id = Guid.NewGuid(), BranchId = branchId, OrderNumber = "ORD-OLD", Status = "Paid", TotalAmount = 5m, CreatedUtc = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();

        var order = Assert.Single(await services.Get<IOperationalRepository>().GetOrdersIndexAsync(branchId, Ct));
        // The listing maps that stored status to Completed for the order and Paid for its payment.
        Assert.Equal(("Completed", "Paid"), (order.Status, order.PaymentStatus));
    }

    [Fact]
    public async Task Payment_status_cannot_go_back_from_paid_except_to_refunded()
    {
        await using var services = await TestServices.CreateAsync();
        await services.SignInAsync(Guid.NewGuid());
        var orders = services.Get<IOrdersTablesService>();
        // An order with no lines is enough here, because only the payment status moves.
        var orderId = await orders.CreateOrderAsync(Order(5m), Ct);

        // From Paid, PartiallyPaid is rejected, while Refunded is accepted, which the last call
        // shows by not throwing.
        await orders.UpdatePaymentStatusAsync(orderId, PaymentStatus.Paid, Ct);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.UpdatePaymentStatusAsync(orderId, PaymentStatus.PartiallyPaid, Ct));
        Assert.Equal("Invalid payment transition: Paid -> PartiallyPaid", error.Message);
        await orders.UpdatePaymentStatusAsync(orderId, PaymentStatus.Refunded, Ct);
    }

    [Fact]
    public async Task Create_order_context_offers_items_whose_recipe_is_in_stock_and_explains_the_others()
    {
        await using var services = await TestServices.CreateAsync();
        var branchId = Guid.NewGuid();
        var db = services.Get<DesktopDbContext>();
        var categoryId = Guid.NewGuid();
        var milk = new StockItemCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, Name = "Milk", Uom = "Liter", IsActive = true };
        MenuItemCacheEntity Item(string name) => new() { Id = Guid.NewGuid(), BranchId = branchId, CategoryId = categoryId, Name = name, Price = 3m, IsActive = true };
        var (tea, shake, water) = (Item("Tea"), Item("Shake"), Item("Water"));
        db.MenuCategoriesCache.Add(new MenuCategoryCacheEntity { Id = categoryId, BranchId = branchId, Name = "Drinks", IsActive = true });
        db.MenuItemsCache.AddRange(tea, shake, water);
        db.StockItemsCache.Add(milk);
        // Tea needs 0.2 of milk and Shake needs 1.5; Water has no recipe line at all.
        db.RecipeLinesCache.AddRange(
            new RecipeLineCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, MenuItemId = tea.Id, StockItemId = milk.Id, Quantity = 0.2m },
            new RecipeLineCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, MenuItemId = shake.Id, StockItemId = milk.Id, Quantity = 1.5m });
        // Adjustments of +2 and −1 leave 1 on hand, which is enough for Tea but short by 1.5 − 1 =
        // 0.5 for Shake, the shortfall asserted below.
        db.InventoryAdjustments.AddRange(
            new InventoryAdjustmentEntity { Id = Guid.NewGuid(), BranchId = branchId, StockItemId = milk.Id, Quantity = 2m, CreatedUtc = DateTimeOffset.UtcNow },
            new InventoryAdjustmentEntity { Id = Guid.NewGuid(), BranchId = branchId, StockItemId = milk.Id, Quantity = -1m, CreatedUtc = DateTimeOffset.UtcNow });
        // Settings pulled without a currency still save.
        db.BranchSettingsCache.Add(new BranchSettingsCacheEntity { BranchId = branchId, IsTaxEnabled = true, TaxPercent = 17m });
        await db.SaveChangesAsync();

        var context = await services.Get<IOperationalRepository>().GetCreateOrderContextAsync(branchId, 0, Ct);

        // Water is not offered either, so Tea is the only item in the sellable list.
        Assert.Equal("Tea", Assert.Single(context.MenuItems).Name);
        var shortItem = context.OutOfStockMenuItems.Single(x => x.Id == shake.Id);
        Assert.Equal(DesktopMenuAvailabilityStatus.InsufficientIngredients, shortItem.AvailabilityStatus);
        Assert.Equal(("Milk", 0.5m), (Assert.Single(shortItem.Shortages).StockItemName, shortItem.Shortages[0].ShortfallQuantity));
        // An item with no recipe lines is reported as unconfigured, not as short of stock.
        Assert.Equal(DesktopMenuAvailabilityStatus.NoRecipeConfigured, context.OutOfStockMenuItems.Single(x => x.Id == water.Id).AvailabilityStatus);
        // Tax settings come through from the cache even though the row has no currency.
        Assert.Equal((true, 17m), (context.IsTaxEnabled, context.TaxPercent));
    }

    [Fact]
    public async Task Connectivity_follows_the_server_probe_and_reports_each_change()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back below to build the
        // server address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A one-shot fake server: it accepts one connection, reads until the blank line that ends
        // the request headers, answers 404, and returns the request text for checking.
        var serving = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var request = "";
            // A single read may return only part of the request, so the loop keeps appending until
            // the header terminator arrives.
            while (!request.Contains("\r\n\r\n"))
            {
                request += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            }

            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return request;
        });
        await using var services = await TestServices.CreateAsync($"http://127.0.0.1:{port}/");
        var connectivity = services.Get<IConnectivityService>();
        var changes = 0;
        connectivity.ConnectivityChanged += () => changes++;
        // No probe has run yet, so the service starts offline.
        Assert.False(connectivity.IsOnline);

        // Any answer from the server counts, even one without a health route.
        Assert.True(await connectivity.ProbeServerAsync(Ct));
        // The probe is sent to the health path under the configured base address.
        Assert.StartsWith("GET /api/desktop/health ", await serving);
        // With the listener stopped, the next probe gets no connection and reports offline.
        listener.Stop();
        Assert.True(connectivity.IsOnline);

        Assert.False(await connectivity.ProbeServerAsync(Ct));
        Assert.False(connectivity.IsOnline);
        // Two events fired: one for offline to online, and one for online to offline.
        Assert.Equal(2, changes);
    }
}

/// <summary>
/// Tests in this collection run apart from all other collections, never in parallel with them.
/// </summary>
[CollectionDefinition(nameof(ProcessSettings), DisableParallelization = true)]
public class ProcessSettings;

/// <summary>
/// Changes process-wide settings (environment, the shared data folder), so it runs alone.
/// </summary>
[Collection(nameof(ProcessSettings))]
public class InfrastructureConfigurationTests
{
    [Fact]
    public async Task Server_address_comes_from_the_setting_unless_a_saved_override_wins()
    {
        // Saves the current value so the finally block can put it back for other tests.
        var previous = Environment.GetEnvironmentVariable("DESKTOP_API_BASE_URL");
        Environment.SetEnvironmentVariable("DESKTOP_API_BASE_URL", "http://api.test:7000/root");
        try
        {
            await using (var services = await TestServices.CreateAsync())
            {
                var config = services.Get<IDesktopRuntimeConfigurationService>();
                // The setting gets a trailing slash added, and while there is no override the
                // effective address equals it.
                Assert.Equal("http://api.test:7000/root/", config.DefaultApiBaseUrl);
                Assert.Equal(config.DefaultApiBaseUrl, config.EffectiveApiBaseUrl);
                // The database path ends in the RestaurantOS folder and the database file name.
                Assert.EndsWith(Path.Combine("RestaurantOS", "restaurantos-desktop.db"), config.SqlitePath);

                // An override also gains a trailing slash and takes precedence over the setting.
                await config.SetApiBaseUrlOverrideAsync("https://branch.test:8443", CancellationToken.None);
                Assert.Equal("https://branch.test:8443/", config.EffectiveApiBaseUrl);
            }

            // The override is saved, so a new start uses it, until a blank address clears it.
            await using (var services = await TestServices.CreateAsync())
            {
                var config = services.Get<IDesktopRuntimeConfigurationService>();
                Assert.Equal("https://branch.test:8443/", config.EffectiveApiBaseUrl);
                // A whitespace-only address clears the override, so the setting applies again.
                await config.SetApiBaseUrlOverrideAsync(" ", CancellationToken.None);
                Assert.Equal("http://api.test:7000/root/", config.EffectiveApiBaseUrl);
            }

            // With the variable removed and no override saved, the built-in default address is
            // used.
            Environment.SetEnvironmentVariable("DESKTOP_API_BASE_URL", null);
            await using (var services = await TestServices.CreateAsync())
            {
                Assert.Equal("http://localhost:5080/", services.Get<IDesktopRuntimeConfigurationService>().EffectiveApiBaseUrl);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("DESKTOP_API_BASE_URL", previous);
        }
    }
}
