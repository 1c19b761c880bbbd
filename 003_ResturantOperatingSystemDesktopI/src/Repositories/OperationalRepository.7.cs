using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Dashboard;
using ResturantOperatingSystem.Desktop.Application.Models.Bootstrap;
using ResturantOperatingSystem.Desktop.Application.Models.Shifts;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Employees;
using ResturantOperatingSystem.Desktop.Application.Models.Customers;
using ResturantOperatingSystem.Desktop.Application.Models.Reviews;
using ResturantOperatingSystem.Desktop.Application.Models.Inventory;
using ResturantOperatingSystem.Desktop.Application.Models.Kitchen;
using ResturantOperatingSystem.Desktop.Application.Models.Payments;
using ResturantOperatingSystem.Desktop.Application.Models.Printing;
using ResturantOperatingSystem.Desktop.Application.Models.Purchases;
using ResturantOperatingSystem.Desktop.Application.Models.Web;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    public async Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersAsync(Guid branchId, CancellationToken cancellationToken)
    {
        // Status normalization runs before the read, so the returned orders reflect any statuses
        // it rewrites for this branch.
        await NormalizeBranchOrderStatusesAsync(branchId, cancellationToken);
        // The newest-first ordering is applied in memory after the branch's orders are loaded.
        var orders = (await _db.Orders.AsNoTracking().Where(x => x.BranchId == branchId).ToListAsync(cancellationToken))
            .OrderByDescending(x => x.CreatedUtc).ToList();
        var orderIds = orders.Select(x => x.Id).ToList();
        // When the branch has no orders, both follow-up queries are skipped and empty dictionaries
        // are used. Payments are also filtered by branch, and each order's amounts are summed into
        // one total.
        var payments = orderIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.OrderPayments.AsNoTracking()
                .Where(x => x.BranchId == branchId && orderIds.Contains(x.OrderId))
                .Select(x => new { x.OrderId, x.Amount })
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Lines are matched only by order id, with no branch filter.
        var lineGroups = orderIds.Count == 0
            ? new Dictionary<Guid, List<OrderLineEntity>>()
            : (await _db.OrderLines.AsNoTracking().Where(x => orderIds.Contains(x.OrderId)).ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId).ToDictionary(g => g.Key, g => g.ToList());
        // An order with no payments gets a total of 0 because the decimal default applies. An
        // order with no lines gets an empty list.
        return orders.Select(x => ToListItem(x, lineGroups.GetValueOrDefault(x.Id) ?? [], payments.GetValueOrDefault(x.Id))).ToList();
    }

    /// <summary>
    /// Only active waiters are listed, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<DesktopWaiterOption>> GetWaitersAsync(Guid branchId, CancellationToken cancellationToken) =>
        await _db.WaitersCache.AsNoTracking().Where(x => x.BranchId == branchId && x.IsActive).OrderBy(x => x.Name)
            .Select(x => new DesktopWaiterOption(x.Id, x.Name)).ToListAsync(cancellationToken);
}
