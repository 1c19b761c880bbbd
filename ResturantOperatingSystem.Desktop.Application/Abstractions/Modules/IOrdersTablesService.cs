/*
 * Changes orders: creation returns a Guid, and every other call acts on an order id. Besides
 * general status and payment setters, it has one method per stage: sending to the kitchen, in
 * progress, ready, partially fulfilled, completed and cancelled.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IOrdersTablesService
{
    Task<Guid> CreateOrderAsync(DesktopCreateOrderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// waiterId is nullable, so the same call can also leave an order with no waiter.
    /// </summary>
    Task AssignWaiterAsync(Guid orderId, Guid? waiterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generic setters beside the named stage methods; both take the target status as a domain
    /// enum.
    /// </summary>
    Task UpdateOrderStatusAsync(Guid orderId, OrderStatus targetStatus, CancellationToken cancellationToken = default);

    Task UpdatePaymentStatusAsync(Guid orderId, PaymentStatus targetPaymentStatus, CancellationToken cancellationToken = default);

    Task SendToKitchenAsync(Guid orderId, CancellationToken cancellationToken = default);

    Task MoveToInProgressAsync(Guid orderId, CancellationToken cancellationToken);

    Task MarkReadyAsync(Guid orderId, CancellationToken cancellationToken);

    Task MarkPartiallyFulfilledAsync(Guid orderId, CancellationToken cancellationToken);

    Task MarkCompletedAsync(Guid orderId, CancellationToken cancellationToken = default);

    Task CancelOrderAsync(Guid orderId, CancellationToken cancellationToken = default);
}
