/*
 * Reads orders for the desktop: the index, one order's details, the context for creating an order,
 * and the waiter list.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IOrdersReadService
{
    Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersIndexAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle an order that is not returned.
    /// </summary>
    Task<DesktopOrderDetailsItem?> GetOrderDetailsAsync(Guid orderId, CancellationToken cancellationToken);

    /// <summary>
    /// maxMenuItems is passed through to bound how many menu items the create context carries.
    /// </summary>
    Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(int maxMenuItems, CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopWaiterOption>> GetWaitersAsync(CancellationToken cancellationToken = default);
}
