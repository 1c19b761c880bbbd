/*
 * Gives waiters their workspace and a management board, and lets them claim ready orders, mark
 * them served and assign waiters.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IWaiterWorkspaceService
{
    Task<DesktopWaiterWorkspace> GetWorkspaceAsync(CancellationToken cancellationToken);

    Task<DesktopWaiterManagementBoard> GetManagementAsync(CancellationToken cancellationToken = default);

    Task ClaimReadyAsync(Guid orderId, CancellationToken cancellationToken);

    Task MarkServedAsync(Guid orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Has the same signature as the orders service's AssignWaiterAsync, including the nullable
    /// waiter id.
    /// </summary>
    Task AssignWaiterAsync(Guid orderId, Guid? waiterId, CancellationToken cancellationToken = default);
}
