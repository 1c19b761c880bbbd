/*
 * Handles the write side for orders. Every change is first applied through the operational
 * repository for the session's branch and then recorded on the sync queue as a JSON payload,
 * tagged with "orders", "order", the order id and an operation type. Each public method begins
 * with the mutate permission check for the Orders area, then calls
 * RequireAuthenticatedSessionAsync, which throws when there is no signed-in session with a branch.
 * The status shortcuts all go through UpdateStatusAsync and differ only in target status and
 * operation type. The repository write always comes before the enqueue, so a queued entry
 * describes a change already stored.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class OrdersTablesService : IOrdersTablesService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _operationalRepository;
    private readonly ISyncQueueService _syncQueue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public OrdersTablesService(
        ILocalSessionStore sessionStore,
        IOperationalRepository operationalRepository,
        ISyncQueueService syncQueue,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _operationalRepository = operationalRepository;
        _syncQueue = syncQueue;
        _authorizationService = authorizationService;
    }

    public async Task<Guid> CreateOrderAsync(DesktopCreateOrderRequest request, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Orders, "You do not have permission to create orders.", cancellationToken);
        var session = await RequireAuthenticatedSessionAsync(cancellationToken);
        // The order is stored and then read back, so the payload can carry the OrderNumber,
        // KotNumber, status and creation time that the repository assigned.
        var orderId = await _operationalRepository.CreateOrderAsync(session.BranchId!.Value, request, cancellationToken);
        var createdOrder = await _operationalRepository.GetOrderDetailsAsync(session.BranchId!.Value, orderId, cancellationToken);

        // When the read-back finds no order, the null-conditional chain yields null and Lines
        // falls back to the request's lines, with Guid.Empty ids and status "Pending". Request
        // fields without an explicit name keep their property names in the JSON, so renaming a
        // request property changes the queued payload.
        var payload = JsonSerializer.Serialize(new
        {
            Id = orderId,
            OrderNumber = createdOrder?.OrderNumber,
            KotNumber = createdOrder?.KotNumber,
            Status = createdOrder?.Status,
            CreatedUtc = createdOrder?.CreatedUtc,
            request.ServiceMode,
            request.TableId,
            request.TableName,
            request.WaiterId,
            request.WaiterName,
            request.CustomerName,
            request.CustomerContact,
            request.Notes,
            request.SubtotalAmount,
            request.DiscountAmount,
            request.TaxAmount,
            request.ServiceChargeAmount,
            request.TotalAmount,
            Lines = createdOrder?.Lines.Select(x => new
            {
                x.LineId,
                x.MenuItemId,
                x.Quantity,
                x.UnitPrice,
                x.Status
            }) ?? request.Lines.Select(x => new
            {
                LineId = Guid.Empty,
                x.MenuItemId,
                x.Quantity,
                x.UnitPrice,
                Status = "Pending"
            })
        });

        // The entry is queued under operation type "create" only after the local insert and the
        // read-back have both finished.
        await _syncQueue.EnqueueAsync(SyncQueueFactory.Create(session.BranchId!.Value, "orders", "order", orderId, "create", payload), cancellationToken);
        return orderId;
    }

    public async Task AssignWaiterAsync(Guid orderId, Guid? waiterId, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Orders, "You do not have permission to update orders.", cancellationToken);
        var session = await RequireAuthenticatedSessionAsync(cancellationToken);
        var branchId = session.BranchId!.Value;

        // Null is passed on both when no waiter id is given and when the id matches none of the
        // branch's waiters, so the name alone does not tell these cases apart.
        string? waiterName = null;
        if (waiterId.HasValue)
        {
            var waiters = await _operationalRepository.GetWaitersAsync(branchId, cancellationToken);
            // The name is found by scanning the branch's full waiter list, and the first entry
            // with a matching id wins.
            waiterName = waiters.FirstOrDefault(x => x.Id == waiterId.Value)?.Name;
        }

        await _operationalRepository.AssignWaiterAsync(branchId, orderId, waiterId, waiterName, cancellationToken);

        // UpdatedUtc is taken during serialization, after the local write, so it records when the
        // entry was queued rather than when the repository stored the change.
        var payload = JsonSerializer.Serialize(new
        {
            OrderId = orderId,
            WaiterId = waiterId,
            WaiterName = waiterName,
            UpdatedUtc = DateTimeOffset.UtcNow
        });

        await _syncQueue.EnqueueAsync(SyncQueueFactory.Create(branchId, "orders", "order", orderId, "assign_waiter", payload), cancellationToken);
    }

    /// <summary>
    /// Sending to the kitchen is the SentToKitchen status, queued under its own operation type so the
    /// server can tell it apart from a plain status change.
    /// </summary>
    public Task SendToKitchenAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.SentToKitchen, "send_to_kitchen", cancellationToken);

    /// <summary>
    /// A generic status change. MoveToInProgressAsync, MarkReadyAsync, MarkPartiallyFulfilledAsync
    /// and MarkCompletedAsync share its "update_status" operation type, so on the queue they differ
    /// only by the status in the payload.
    /// </summary>
    public Task UpdateOrderStatusAsync(Guid orderId, OrderStatus targetStatus, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, targetStatus, "update_status", cancellationToken);

    public async Task UpdatePaymentStatusAsync(Guid orderId, PaymentStatus targetPaymentStatus, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Orders, "You do not have permission to update orders.", cancellationToken);
        var session = await RequireAuthenticatedSessionAsync(cancellationToken);
        var branchId = session.BranchId!.Value;

        await _operationalRepository.UpdatePaymentStatusAsync(branchId, orderId, targetPaymentStatus, cancellationToken);

        // The enum is written into the payload as its member name string, not its numeric value.
        var payload = JsonSerializer.Serialize(new
        {
            OrderId = orderId,
            PaymentStatus = targetPaymentStatus.ToString(),
            UpdatedUtc = DateTimeOffset.UtcNow
        });

        await _syncQueue.EnqueueAsync(SyncQueueFactory.Create(branchId, "orders", "order", orderId, "update_payment_status", payload), cancellationToken);
    }

    public Task MoveToInProgressAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.InProgress, "update_status", cancellationToken);

    public Task MarkReadyAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.Ready, "update_status", cancellationToken);

    public Task MarkPartiallyFulfilledAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.PartiallyFulfilled, "update_status", cancellationToken);

    public Task MarkCompletedAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.Completed, "update_status", cancellationToken);

    /// <summary>
    /// Cancelling is a status change to Cancelled, but it is queued under "cancel" instead of
    /// "update_status".
    /// </summary>
    public Task CancelOrderAsync(Guid orderId, CancellationToken cancellationToken)
        => UpdateStatusAsync(orderId, OrderStatus.Cancelled, "cancel", cancellationToken);

    /// <summary>
    /// Shared path for every status change: permission check, session, local status update, then a
    /// queue entry whose operation type comes from the caller. No transition rule is checked here,
    /// so whatever status is passed in gets written.
    /// </summary>
    private async Task UpdateStatusAsync(Guid orderId, OrderStatus status, string operationType, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Orders, "You do not have permission to update orders.", cancellationToken);
        var session = await RequireAuthenticatedSessionAsync(cancellationToken);
        var branchId = session.BranchId!.Value;

        await _operationalRepository.UpdateOrderStatusAsync(branchId, orderId, status, cancellationToken);

        var payload = JsonSerializer.Serialize(new
        {
            OrderId = orderId,
            Status = status.ToString(),
            UpdatedUtc = DateTimeOffset.UtcNow
        });

        await _syncQueue.EnqueueAsync(SyncQueueFactory.Create(branchId, "orders", "order", orderId, operationType, payload), cancellationToken);
    }

    /// <summary>
    /// Returns only sessions that are authenticated and carry a branch, which lets callers read
    /// BranchId!.Value without a further check.
    /// </summary>
    private async Task<LocalSessionSnapshot> RequireAuthenticatedSessionAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            // Unlike OrdersReadService, a missing session is treated as an error here rather than
            // producing an empty result.
            throw new InvalidOperationException("No authenticated session.");
        }

        return session;
    }
}
