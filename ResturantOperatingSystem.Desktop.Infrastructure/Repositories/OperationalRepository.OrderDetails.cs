/*
 * Reads order data for the desktop views through the EF Core context without tracking. One method
 * loads a single order, its lines and its payments into a detail model. The other builds a short
 * item summary for each of several orders. The detail read first normalizes the branch's order
 * statuses, so the status it returns reflects that pass.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;
using System.Linq;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    /// <summary>
    /// Returns null when the order is not found in the given branch. Otherwise it combines the
    /// order fields, its lines sorted by menu item name and its summed payments.
    /// </summary>
    public async Task<DesktopOrderDetailsItem?> GetOrderDetailsAsync(Guid branchId, Guid orderId, CancellationToken cancellationToken)
    {
        await NormalizeBranchOrderStatusesAsync(branchId, cancellationToken);

        var order = await _db.Orders
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);

        if (order is null)
        {
            return null;
        }

        var lines = await _db.OrderLines
            .AsNoTracking()
            .Where(x => x.OrderId == order.Id)
            .OrderBy(x => x.MenuItemName)
            .Select(x => new DesktopOrderDetailsLineItem(
                x.Id,
                x.MenuItemId,
                x.MenuItemName,
                x.Status,
                x.Quantity,
                x.UnitPrice,
                x.LineTotal))
            .ToListAsync(cancellationToken);

        // Payment amounts are loaded into memory and summed there, so an order with no payments
        // reports a collected amount of 0.
        var collectedAmount = await _db.OrderPayments
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.OrderId == order.Id)
            .Select(x => x.Amount)
            .ToListAsync(cancellationToken);

        // A stored total of zero or less is replaced by a recomputed one, clamped at zero and
        // rounded to 2 places. For example, subtotal 100, discount 10, tax 5 and service 3 give
        // 98.00.
        var displayTotalAmount = order.TotalAmount > 0
            ? order.TotalAmount
            : Math.Round(Math.Max(0m, order.SubtotalAmount - order.DiscountAmount + order.TaxAmount + order.ServiceChargeAmount), 2);

        return new DesktopOrderDetailsItem(
            order.Id,
            order.OrderNumber,
            order.KotNumber,
            order.Status,
            order.PaymentStatus,
            order.ServiceMode,
            order.WaiterName,
            order.TableName,
            order.CreatedUtc,
            order.CustomerName,
            order.CustomerContact,
            order.Notes,
            order.SubtotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.ServiceChargeAmount,
            displayTotalAmount,
            collectedAmount.Sum(),
            lines);
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetOrderItemSummaryLookupAsync(Guid branchId, IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty dictionary without querying.
        if (orderIds.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // Line status is stored as a string, so cancelled lines are filtered by comparing against
        // the enum name.
        var activeLines = await _db.OrderLines
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId) && x.Status != OrderLineStatus.Cancelled.ToString())
            .Select(x => new { x.OrderId, x.MenuItemName })
            .ToListAsync(cancellationToken);

        // Orders whose lines are all cancelled get no key in the result.
        return activeLines
            .GroupBy(x => x.OrderId)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // Blank names are dropped, and names differing only in case count once.
                    var distinctNames = group
                        .Select(x => x.MenuItemName)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Reached only when every active line has a blank name.
                    if (distinctNames.Count == 0)
                    {
                        return "No active items";
                    }

                    // Shows the first three names alphabetically. Five names give "A, B, C +2
                    // more".
                    var preview = distinctNames.Take(3).ToList();
                    return string.Join(", ", preview) + (distinctNames.Count > preview.Count ? $" +{distinctNames.Count - preview.Count} more" : string.Empty);
                });
    }
}
