/*
 * Exercises sync end to end against the stub server, which runs with a middleware that can fail
 * pushes in chosen ways. Each test signs one or more devices in online as the seeded owner. It
 * then drives sync in one of two ways: by calling RunSyncCycleAsync directly, or by starting the
 * hosted services and polling until a condition holds. Database reads and writes go through a new
 * scope each time, so they see what other scopes committed. Tests move time forward by rewriting
 * NextAttemptUtc or UpdatedUtc instead of waiting for it to pass.
 */
using System.Net;
using DesktopApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Tests;

/// <summary>
/// Background sync against stubs/DesktopApi started in-process on a free loopback port, signed in
/// online as the seeded owner of the "Main Street" branch.
/// </summary>
public class SyncTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Ids of rows the stub server seeds: the branch, a menu item and a supplier.
    /// </summary>
    private static readonly Guid MainStreet = Guid.Parse("0000000b-0000-4000-8000-000000000001");
    private static readonly Guid Tea = Guid.Parse("00000017-0000-4000-8000-000100000001");
    private static readonly Guid FreshDairy = Guid.Parse("00000055-0000-4000-8000-000100000001");

    [Fact]
    public async Task Worker_started_like_the_app_pulls_the_branch_and_pushes_a_queued_change()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server, hostedServices: true);
        // Hosted services are started in registration order and stopped in reverse order in
        // finally, as a host would do it.
        var hosted = device.Provider.GetServices<IHostedService>().ToList();
        foreach (var service in hosted)
        {
            await service.StartAsync(Ct);
        }

        try
        {
            // The bootstrapper asks for the first cycle, which pulls the full branch.
            await WaitUntilAsync(() => ReadAsync(device, db => db.MenuItemsCache.AnyAsync(x => x.Id == Tea)));

            // Picks any cached stock item of the branch; such items exist only after the first
            // pull.
            var stockItemId = (await ReadAsync(device, db => db.StockItemsCache.FirstAsync(x => x.BranchId == MainStreet))).Id;
            var adjustmentId = await device.Get<IInventoryOpsService>().QueueAdjustmentAsync(stockItemId, 4m, "delivery", Ct);

            // Queuing the change wakes the worker, which pushes it and marks it synced (synced rows
            // are then pruned by the pull of the same cycle).
            await WaitUntilAsync(() => ReadAsync(device, db => db.SyncQueueItems.AllAsync(x => x.Status == (int)SyncQueueStatus.Synced)));
            Assert.NotNull(server.Store.InventoryAdjustments.Find(MainStreet, adjustmentId));
            // The run is recorded when the cycle ends, after the pull.
            await WaitUntilAsync(async () => (await device.Get<ISyncDiagnosticsStore>().GetRecentRunsAsync(20, Ct)).Any(x => x.PushAcceptedCount == 1));
        }
        finally
        {
            foreach (var service in Enumerable.Reverse(hosted))
            {
                await service.StopAsync(Ct);
            }
        }
    }

    [Fact]
    public async Task Worker_survives_a_cycle_that_throws_and_a_row_left_syncing_is_pushed_again()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server, hostedServices: true);
        // One direct cycle runs first, so that the stock cache is filled before the worker starts.
        await device.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        var stockItemId = (await ReadAsync(device, db => db.StockItemsCache.FirstAsync(x => x.BranchId == MainStreet))).Id;
        var hosted = device.Provider.GetServices<IHostedService>().ToList();
        foreach (var service in hosted)
        {
            await service.StartAsync(Ct);
        }

        try
        {
            // The connection drops during the push: the cycle throws and the row stays Syncing.
            server.Mode = PushMode.Drop;
            // Queuing wakes the worker; the wait ends once a recorded run carries an error, and
            // the worker must still be running for the later waits to pass.
            var adjustmentId = await device.Get<IInventoryOpsService>().QueueAdjustmentAsync(stockItemId, 2m, null, Ct);
            await WaitUntilAsync(async () => (await device.Get<ISyncDiagnosticsStore>().GetRecentRunsAsync(20, Ct)).Any(x => x.LastError is not null));
            Assert.Equal((int)SyncQueueStatus.Syncing, (await ReadAsync(device, db => db.SyncQueueItems.SingleAsync())).Status);

            // Once it has been Syncing longer than the window, a cycle puts it back and the next one
            // pushes it.
            server.Mode = PushMode.Normal;
            // Moves UpdatedUtc five minutes back so the row counts as stuck past the window,
            // without waiting in real time.
            await ReadAsync(device, async db =>
            {
                var row = await db.SyncQueueItems.SingleAsync();
                row.UpdatedUtc -= TimeSpan.FromMinutes(5);
                return await db.SaveChangesAsync();
            });
            var trigger = device.Get<ISyncAutomationTrigger>();
            trigger.RequestSync();
            // Waiting for Pending before asking again keeps the reset cycle and the push cycle
            // apart.
            await WaitUntilAsync(() => ReadAsync(device, db => db.SyncQueueItems.AllAsync(x => x.Status == (int)SyncQueueStatus.Pending)));
            trigger.RequestSync();
            await WaitUntilAsync(() => Task.FromResult(server.Store.InventoryAdjustments.Find(MainStreet, adjustmentId) is not null));
        }
        finally
        {
            foreach (var service in Enumerable.Reverse(hosted))
            {
                await service.StopAsync(Ct);
            }
        }
    }

    [Fact]
    public async Task A_push_whose_answer_was_lost_is_sent_again_and_not_applied_twice()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server);
        await device.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        var stockItemId = (await ReadAsync(device, db => db.StockItemsCache.FirstAsync(x => x.BranchId == MainStreet))).Id;
        // Records the server's on-hand quantity before the push, summed from its adjustment rows.
        var onHandBefore = server.OnHand(stockItemId);
        await device.Get<IInventoryOpsService>().QueueAdjustmentAsync(stockItemId, 3m, null, Ct);

        // The server applies the push but the answer never arrives: the client records a failure.
        server.Mode = PushMode.LoseResponse;
        await device.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        // The row is Failed, even though the server has already stored the adjustment.
        var failed = await ReadAsync(device, db => db.SyncQueueItems.SingleAsync());
        Assert.Equal((int)SyncQueueStatus.Failed, failed.Status);

        server.Mode = PushMode.Normal;
        // Makes the failed row due, so that this cycle sends it again.
        await MakeDueAsync(device);
        await device.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);

        // On-hand rose by 3 only once, not by 6: the server counted the resend as a duplicate, the
        // run records that, and the queue treats the row as synced with no conflict.
        Assert.Equal(onHandBefore + 3m, server.OnHand(stockItemId));
        Assert.Equal(1, (await device.Get<ISyncDiagnosticsStore>().GetRecentRunsAsync(1, Ct)).Single().PushDuplicateCount);
        Assert.False(await ReadAsync(device, db => db.SyncQueueItems.AnyAsync(x => x.Status != (int)SyncQueueStatus.Synced)));
        Assert.Equal(0, await device.Get<ISyncQueueInspector>().GetConflictCountAsync(Ct));
    }

    [Fact]
    public async Task A_failed_push_waits_for_the_retry_schedule_and_then_goes_through()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server);
        var orchestrator = device.Get<ISyncOrchestrator>();
        await orchestrator.RunSyncCycleAsync(Ct);
        var stockItemId = (await ReadAsync(device, db => db.StockItemsCache.FirstAsync(x => x.BranchId == MainStreet))).Id;
        var adjustmentId = await device.Get<IInventoryOpsService>().QueueAdjustmentAsync(stockItemId, 1m, null, Ct);

        server.Mode = PushMode.Reject;
        await orchestrator.RunSyncCycleAsync(Ct);
        var first = await ReadAsync(device, db => db.SyncQueueItems.SingleAsync());
        // The 503 answer leaves the row Failed after one attempt, with the status code in
        // LastError and a next attempt 15 seconds after the update time.
        Assert.Equal(((int)SyncQueueStatus.Failed, 1, "Push failed: 503"), (first.Status, first.Attempts, first.LastError));
        AssertRetryAfter(first, TimeSpan.FromSeconds(15));

        // Not due yet: the next cycle leaves it alone even though the server would accept it now.
        server.Mode = PushMode.Normal;
        await orchestrator.RunSyncCycleAsync(Ct);
        // Attempts stays at 1 and the server has no row, so the item was skipped, not sent.
        Assert.Equal(1, (await ReadAsync(device, db => db.SyncQueueItems.SingleAsync())).Attempts);
        Assert.Null(server.Store.InventoryAdjustments.Find(MainStreet, adjustmentId));

        // Once due it is sent again; a second failure doubles the delay.
        server.Mode = PushMode.Reject;
        await MakeDueAsync(device);
        await orchestrator.RunSyncCycleAsync(Ct);
        var second = await ReadAsync(device, db => db.SyncQueueItems.SingleAsync());
        Assert.Equal(((int)SyncQueueStatus.Failed, 2), (second.Status, second.Attempts));
        // The second failure gives 15 × 2 = 30 seconds.
        AssertRetryAfter(second, TimeSpan.FromSeconds(30));

        server.Mode = PushMode.Normal;
        await MakeDueAsync(device);
        await orchestrator.RunSyncCycleAsync(Ct);
        // The third attempt succeeds, and every queue row ends up Synced.
        Assert.NotNull(server.Store.InventoryAdjustments.Find(MainStreet, adjustmentId));
        Assert.False(await ReadAsync(device, db => db.SyncQueueItems.AnyAsync(x => x.Status != (int)SyncQueueStatus.Synced)));
    }

    [Fact]
    public async Task A_full_then_an_incremental_pull_bring_another_device_s_changes_and_deletions()
    {
        await using var server = await Server.StartAsync();
        await using var till = await SignedInDeviceAsync(server);
        await using var other = await SignedInDeviceAsync(server);
        // The first cycle on each device is a full pull of the seeded branch, including the
        // supplier and the branch currency.
        await till.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        await other.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        Assert.True(await ReadAsync(till, db => db.SuppliersCache.AnyAsync(x => x.Id == FreshDairy)));
        Assert.Equal("PKR", (await ReadAsync(till, db => db.BranchSettingsCache.SingleAsync(x => x.BranchId == MainStreet))).CurrencyCode);
        // The run of the full pull gives a baseline count of changed rows.
        var fullRun = (await till.Get<ISyncDiagnosticsStore>().GetRecentRunsAsync(1, Ct)).Single();

        // The other device takes a paid order and deletes a supplier.
        var orderId = await other.Get<IOrdersTablesService>().CreateOrderAsync(
            new DesktopCreateOrderRequest("takeaway", null, "", null, "", "Ann", "555", "", 0m, 0m, 0m, 500m, 500m,
                [new DesktopOrderLineInput(Tea, "Tea", 2m, 250m)]), Ct);
        // Paying 500 on a 500 total makes the order Paid before it is pushed.
        await other.Get<IPosBillingService>().RecordPaymentAsync(orderId, 500m, OrderPaymentMethod.Cash, Ct);
        // The supplier deletion is queued by hand, with a JSON body that holds only its id.
        await other.Get<ISyncQueueService>().EnqueueAsync(
            SyncQueueFactory.Create(MainStreet, "suppliers", "supplier", FreshDairy, "delete", $"{{\"id\":\"{FreshDairy}\"}}"), Ct);
        // The other device's cycle pushes both changes, after which the server no longer holds the
        // supplier.
        await other.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        Assert.Null(server.Store.Suppliers.Find(MainStreet, FreshDairy));

        // The till's second pull brings fewer changed rows than its full pull, plus the one
        // deletion.
        await till.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);

        var incrementalRun = (await till.Get<ISyncDiagnosticsStore>().GetRecentRunsAsync(1, Ct)).Single();
        Assert.True(incrementalRun.PullTotalChangedCount < fullRun.PullTotalChangedCount);
        Assert.Equal(1, incrementalRun.PullTotalDeletedCount);
        Assert.False(await ReadAsync(till, db => db.SuppliersCache.AnyAsync(x => x.Id == FreshDairy)));
        var order = await ReadAsync(till, db => db.Orders.SingleAsync(x => x.Id == orderId));
        // The order arrives Placed and Paid with its total, and its line carries 2 × 250 = 500.
        Assert.Equal(("Placed", "Paid", 500m), (order.Status, order.PaymentStatus, order.TotalAmount));
        var line = await ReadAsync(till, db => db.OrderLines.SingleAsync(x => x.OrderId == orderId));
        Assert.Equal(("Tea", 500m), (line.MenuItemName, line.LineTotal));
    }

    [Fact]
    public async Task A_pull_the_caller_cancels_ends_in_cancellation_and_not_in_a_server_error()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server);

        // A token that is already cancelled must surface from the client as
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            device.Get<IRemoteSyncClient>().PullAsync(MainStreet, null, new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task A_pull_brings_the_payment_status_of_an_order_paid_on_another_device()
    {
        await using var server = await Server.StartAsync();
        await using var till = await SignedInDeviceAsync(server);
        await using var other = await SignedInDeviceAsync(server);
        var orderId = await till.Get<IOrdersTablesService>().CreateOrderAsync(
            new DesktopCreateOrderRequest("takeaway", null, "", null, "", "Ann", "555", "", 0m, 0m, 0m, 500m, 500m,
                [new DesktopOrderLineInput(Tea, "Tea", 2m, 250m)]), Ct);
        await till.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        await other.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        // Before any payment, the other device sees Unpaid.
        Assert.Equal("Unpaid", (await ReadAsync(other, db => db.Orders.SingleAsync(x => x.Id == orderId))).PaymentStatus);

        // Payments of 200 and then 300 on a 500 total: after the first the order is PartiallyPaid,
        // and after both it is Paid. Each payment is pushed by the till and pulled by the other
        // device before the check.
        foreach (var (amount, status) in new[] { (200m, "PartiallyPaid"), (300m, "Paid") })
        {
            await till.Get<IPosBillingService>().RecordPaymentAsync(orderId, amount, OrderPaymentMethod.Cash, Ct);
            await till.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
            await other.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
            Assert.Equal(status, (await ReadAsync(other, db => db.Orders.SingleAsync(x => x.Id == orderId))).PaymentStatus);
        }
    }

    [Fact]
    public async Task A_status_change_checks_the_status_a_pull_in_another_scope_stored()
    {
        // As in the app: each screen's scope keeps the orders it read, while the background sync
        // pulls the other device's changes in a scope of its own.
        static async Task SyncInAnotherScopeAsync(TestServices device)
        {
            // A fresh async scope, disposed after one cycle, stands in for the background worker's
            // own scope.
            await using var worker = device.Provider.CreateAsyncScope();
            await worker.ServiceProvider.GetRequiredService<ISyncOrchestrator>().RunSyncCycleAsync(Ct);
        }

        await using var server = await Server.StartAsync();
        await using var till = await SignedInDeviceAsync(server);
        await using var kitchen = await SignedInDeviceAsync(server);
        // This service comes from the test's own scope and stays in use for the whole test, like a
        // screen does.
        var orders = till.Get<IOrdersTablesService>();
        var orderId = await orders.CreateOrderAsync(
            new DesktopCreateOrderRequest("takeaway", null, "", null, "", "Ann", "555", "", 0m, 0m, 0m, 250m, 250m,
                [new DesktopOrderLineInput(Tea, "Tea", 1m, 250m)]), Ct);
        await SyncInAnotherScopeAsync(till);
        await SyncInAnotherScopeAsync(kitchen);
        Assert.Equal("Placed", (await kitchen.Get<IOperationalRepository>().GetOrderDetailsAsync(MainStreet, orderId, Ct))!.Status);

        await orders.SendToKitchenAsync(orderId, Ct);
        await SyncInAnotherScopeAsync(till);
        await SyncInAnotherScopeAsync(kitchen);
        // The kitchen device moves the order to InProgress and then to Ready; the till learns of
        // this only through its pull.
        await kitchen.Get<IKdsService>().UpdateOrderStageAsync(orderId, OrderStatus.InProgress, Ct);
        await kitchen.Get<IKdsService>().UpdateOrderStageAsync(orderId, OrderStatus.Ready, Ct);
        await SyncInAnotherScopeAsync(kitchen);
        await SyncInAnotherScopeAsync(till);

        // Completion passes only if the check uses the Ready status pulled in the other scope, not
        // the status this scope read earlier.
        await orders.MarkCompletedAsync(orderId, Ct);
        Assert.Equal("Completed", (await ReadAsync(till, db => db.Orders.SingleAsync(x => x.Id == orderId))).Status);
    }

    [Fact]
    public async Task A_full_pull_keeps_local_rows_still_waiting_to_be_pushed()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server);
        var orderId = await device.Get<IOrdersTablesService>().CreateOrderAsync(
            new DesktopCreateOrderRequest("takeaway", null, "", null, "", "Ann", "555", "", 0m, 0m, 0m, 250m, 250m,
                [new DesktopOrderLineInput(Tea, "Tea", 1m, 250m)]), Ct);
        // A payment of 100 on a 250 total makes the order PartiallyPaid locally.
        await device.Get<IPosBillingService>().RecordPaymentAsync(orderId, 100m, OrderPaymentMethod.Cash, Ct);

        // The first cycle pulls a full snapshot while the server refuses the pushes, so the order
        // is not on the server: it stays, with its line, payment and payment status.
        server.Mode = PushMode.Reject;
        await device.Get<ISyncOrchestrator>().RunSyncCycleAsync(Ct);

        // The pull still ran, as the menu cache rows show.
        Assert.True(await ReadAsync(device, db => db.MenuItemsCache.AnyAsync(x => x.Id == Tea)));
        Assert.Equal("PartiallyPaid", (await ReadAsync(device, db => db.Orders.SingleAsync(x => x.Id == orderId))).PaymentStatus);
        Assert.True(await ReadAsync(device, db => db.OrderLines.AnyAsync(x => x.OrderId == orderId)));
        Assert.True(await ReadAsync(device, db => db.OrderPayments.AnyAsync(x => x.OrderId == orderId)));
    }

    [Fact]
    public async Task Bootstrapper_resets_the_pull_checkpoint_once_per_branch()
    {
        await using var server = await Server.StartAsync();
        await using var device = await SignedInDeviceAsync(server, hostedServices: true);
        var metadata = device.Get<ILocalMetadataStore>();
        // The checkpoint key for the branch's pull, with the branch id written as 32 hex digits
        // without dashes.
        var checkpoint = $"projection:{MainStreet:N}";
        var old = DateTimeOffset.UtcNow.AddDays(-1);
        await metadata.SetLastPullCheckpointAsync(checkpoint, old, Ct);
        // The bootstrapper is the one hosted service that is not a BackgroundService.
        var bootstrapper = device.Provider.GetServices<IHostedService>().Single(x => x is not BackgroundService);

        // The first start for this branch clears the checkpoint, which forces a full pull.
        await bootstrapper.StartAsync(Ct);
        Assert.Null(await metadata.GetLastPullCheckpointAsync(checkpoint, Ct));

        await metadata.SetLastPullCheckpointAsync(checkpoint, old, Ct);
        // A second start leaves the restored value untouched.
        await bootstrapper.StartAsync(Ct);
        Assert.Equal(old, await metadata.GetLastPullCheckpointAsync(checkpoint, Ct));
    }

    /// <summary>
    /// Checks that a next attempt time is set and lies within two seconds either side of UpdatedUtc
    /// plus the expected delay.
    /// </summary>
    private static void AssertRetryAfter(SyncQueueItemEntity item, TimeSpan delay)
    {
        Assert.NotNull(item.NextAttemptUtc);
        var expected = item.UpdatedUtc + delay;
        Assert.InRange(item.NextAttemptUtc!.Value, expected - TimeSpan.FromSeconds(2), expected + TimeSpan.FromSeconds(2));
    }

    /// <summary>Stands in for the clock moving past the retry time of every failed item.</summary>
    private static Task MakeDueAsync(TestServices device) => ReadAsync(device, async db =>
    {
        // Rows that are Pending or Syncing are left as they are; each Failed row gets a next
        // attempt one second in the past.
        foreach (var item in await db.SyncQueueItems.Where(x => x.Status == (int)SyncQueueStatus.Failed).ToListAsync())
        {
            item.NextAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
        }

        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// Runs one read or write in a new scope with its own DbContext, which is disposed afterwards,
    /// so it sees committed data and not entities tracked elsewhere.
    /// </summary>
    private static async Task<T> ReadAsync<T>(TestServices device, Func<DesktopDbContext, Task<T>> read)
    {
        await using var scope = device.Provider.CreateAsyncScope();
        return await read(scope.ServiceProvider.GetRequiredService<DesktopDbContext>());
    }

    /// <summary>
    /// Polls every 200 ms; if the condition is still false after 30 seconds, the assert fails the
    /// test with a timeout message.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the sync worker.");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Builds services that point at the server and logs in online with a new device id on each
    /// call, so two devices in one test stay distinct; hostedServices is passed through for the
    /// worker tests.
    /// </summary>
    private static async Task<TestServices> SignedInDeviceAsync(Server server, bool hostedServices = false)
    {
        var device = await TestServices.CreateAsync(server.BaseUrl, hostedServices);
        var login = await device.Get<IDesktopAuthService>().LoginOnlineAsync(
            new DesktopLoginRequest("owner@demo.local", "owner123", MainStreet, "device-" + Guid.NewGuid().ToString("N")), Ct);
        Assert.True(login.Success, login.Error);
        return device;
    }

    /// <summary>
    /// Chooses how the stub's push endpoint misbehaves; Normal lets every request through.
    /// </summary>
    private enum PushMode
    {
        Normal,
        /// <summary>Answers 503 without applying anything.</summary>
        Reject,
        /// <summary>Applies the push, then answers 502 instead of the results.</summary>
        LoseResponse,
        /// <summary>Drops the connection without answering.</summary>
        Drop
    }

    /// <summary>stubs/DesktopApi on 127.0.0.1 with a free port, with a switch for push failures.</summary>
    private sealed class Server : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private Server(WebApplication app)
        {
            _app = app;
        }

        /// <summary>
        /// Volatile because the test thread writes it while request threads read it in the
        /// middleware.
        /// </summary>
        public volatile PushMode Mode;

        /// <summary>
        /// First() is the single address given with --urls, resolved to the bound port once
        /// started; the slash is appended to it.
        /// </summary>
        public string BaseUrl => _app.Urls.First() + "/";

        public Store Store => _app.Services.GetRequiredService<Store>();

        /// <summary>
        /// On-hand is the sum of every adjustment the server holds for that item in the branch.
        /// </summary>
        public decimal OnHand(Guid stockItemId) =>
            Store.InventoryAdjustments.Rows(MainStreet).Where(x => x.StockItemId == stockItemId).Sum(x => x.Quantity);

        public static async Task<Server> StartAsync()
        {
            var app = DesktopApiServer.Create(["--urls", "http://127.0.0.1:0"]);
            var server = new Server(app);
            // The middleware is added before StartAsync, so it runs ahead of the stub's endpoints.
            app.Use(async (context, next) =>
            {
                // Only the push path is affected, and only in a failure mode; everything else
                // passes straight through.
                if (server.Mode == PushMode.Normal || context.Request.Path != "/api/desktop/sync/push")
                {
                    await next(context);
                    return;
                }

                if (server.Mode == PushMode.Drop)
                {
                    // Abort closes the connection without a response, so the client sees a
                    // transport error.
                    context.Abort();
                    return;
                }

                if (server.Mode == PushMode.LoseResponse)
                {
                    // Lets the stub apply the push into a throwaway buffer, then restores the real
                    // body and clears the response, so none of the results reach the client.
                    var body = context.Response.Body;
                    context.Response.Body = new MemoryStream();
                    await next(context);
                    context.Response.Body = body;
                    context.Response.Clear();
                }

                // Reject answers 503 without running the endpoint; LoseResponse reaches this line
                // after running it and answers 502 with an empty body.
                context.Response.StatusCode = server.Mode == PushMode.Reject ? (int)HttpStatusCode.ServiceUnavailable : (int)HttpStatusCode.BadGateway;
            });
            await app.StartAsync();
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            // Stops the server, then disposes it.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
