/*
 * Serves the kitchen display: an open-ticket count, a filtered workspace, and moving an order to a
 * given status.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IKdsService
{
    Task<int> GetOpenTicketCountAsync(CancellationToken cancellationToken);

    Task<DesktopKdsWorkspace> GetWorkspaceAsync(DesktopKdsFilter filters, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a domain OrderStatus directly rather than a KDS-specific stage type.
    /// </summary>
    Task UpdateOrderStageAsync(Guid orderId, OrderStatus status, CancellationToken cancellationToken);
}
