/*
 * Builds the order list for one branch of the desktop app: it normalizes the branch's stored order
 * statuses, loads the branch's orders newest first, then fetches payments and order lines for
 * those orders in two batch queries. ToListItem turns each order into a list row, using only the
 * data already loaded. The row holds a grand total, an item summary, counts of lines by status,
 * and the flags that decide which actions are allowed. GetWaitersAsync is separate and returns the
 * branch's active cached waiters sorted by name.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    public async Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersIndexAsync(Guid branchId, CancellationToken cancellationToken)
    {
        // Normalizing runs before the read, so the rows show the statuses as they are after
        // NormalizeBranchOrderStatusesAsync has run.
        await NormalizeBranchOrderStatusesAsync(branchId, cancellationToken);
        // All of the branch's orders are loaded first and then sorted in memory by CreatedUtc,
        // newest first.
        var orders = (await _db.Orders.AsNoTracking().Where(x => x.BranchId == branchId).ToListAsync(cancellationToken))
            .OrderByDescending(x => x.CreatedUtc).ToList();
        var orderIds = orders.Select(x => x.Id).ToList();
        // When the branch has no orders, the query is skipped. Otherwise payment amounts are
        // summed per order. An order with no payment rows is missing from the dictionary, so it
        // reads as 0m later.
        var payments = orderIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.OrderPayments.AsNoTracking()
                .Where(x => x.BranchId == branchId && orderIds.Contains(x.OrderId))
                .Select(x => new { x.OrderId, x.Amount })
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Lines are matched only by order id, with no branch filter. Each order's lines stay
        // together in one list for ToListItem.
        var lineGroups = orderIds.Count == 0
            ? new Dictionary<Guid, List<OrderLineEntity>>()
            : (await _db.OrderLines.AsNoTracking().Where(x => orderIds.Contains(x.OrderId)).ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId).ToDictionary(g => g.Key, g => g.ToList());
        // An order with no lines gets an empty list, and an order with no payments gets a paid
        // amount of 0.
        return orders.Select(x => ToListItem(x, lineGroups.GetValueOrDefault(x.Id) ?? [], payments.GetValueOrDefault(x.Id))).ToList();
    }

    /// <summary>
    /// Only active waiters of this branch are returned, ordered by name, for use in pickers.
    /// </summary>
    public async Task<IReadOnlyList<DesktopWaiterOption>> GetWaitersAsync(Guid branchId, CancellationToken cancellationToken) =>
        await _db.WaitersCache.AsNoTracking().Where(x => x.BranchId == branchId && x.IsActive).OrderBy(x => x.Name)
            .Select(x => new DesktopWaiterOption(x.Id, x.Name)).ToListAsync(cancellationToken);

    private static DesktopOrderListItem ToListItem(OrderEntity x, List<OrderLineEntity> orderLines, decimal paid)
    {
        // A stored total above zero is used as it is. Otherwise the total is rebuilt from its
        // parts and clamped at zero. For example, subtotal 100, discount 10, tax 5 and service 2
        // give 97.00, while a discount of 120 on a subtotal of 100 gives 0.
        var impliedGrandTotal = x.TotalAmount > 0
            ? x.TotalAmount
            : Math.Round(
                Math.Max(
                    0m,
                    x.SubtotalAmount - x.DiscountAmount + x.TaxAmount + x.ServiceChargeAmount),
                2);

        // Both counts include cancelled lines, unlike the status counts below.
        var summaryLineCount = orderLines.Count;
        var itemQuantity = orderLines.Sum(l => l.Quantity);
        // The summary lists at most two distinct, non-blank item names in line order.
        var itemSummary = summaryLineCount == 0
            ? "-"
            : string.Join(
                ", ",
                orderLines
                    .Select(l => l.MenuItemName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .Take(2));

        // The ellipsis depends on the number of lines, not the number of distinct names. Three
        // "Tea" lines give "Tea, ...", but two lines give no ellipsis.
        if (summaryLineCount > 2 && !string.IsNullOrWhiteSpace(itemSummary))
        {
            itemSummary += ", ...";
        }

        // A null order status is treated as Placed before normalizing, and a null payment status
        // is treated as Unpaid.
        var normalizedStatus = NormalizeOrderStatusValue(x.Status ?? OrderStatus.Placed.ToString());
        var normalizedPaymentStatus = x.PaymentStatus ?? PaymentStatus.Unpaid.ToString();

        // Cancelled lines are removed, ignoring case, before the status counts and the readiness
        // check. A line with any other status falls into none of the four counts.
        var activeLines = orderLines
            .Where(
                l => !string.Equals(
                    l.Status,
                    OrderLineStatus.Cancelled.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            .ToList();

        var pendingLines = activeLines.Count(l => string.Equals(
            l.Status,
            OrderLineStatus.Pending.ToString(),
            StringComparison.OrdinalIgnoreCase));
        var inProgressLines = activeLines.Count(l => string.Equals(
            l.Status,
            OrderLineStatus.InProgress.ToString(),
            StringComparison.OrdinalIgnoreCase));
        var readyLines = activeLines.Count(l => string.Equals(
            l.Status,
            OrderLineStatus.Ready.ToString(),
            StringComparison.OrdinalIgnoreCase));
        var servedLines = activeLines.Count(l => string.Equals(
            l.Status,
            OrderLineStatus.Served.ToString(),
            StringComparison.OrdinalIgnoreCase));

        // At least one active line is required, so an order whose lines are all cancelled, or that
        // has no lines, is never counted as all ready.
        var allReadyOrServed = activeLines.Count > 0 &&
                               activeLines.All(l => string.Equals(
                                                        l.Status,
                                                        OrderLineStatus.Ready.ToString(),
                                                        StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(
                                                        l.Status,
                                                        OrderLineStatus.Served.ToString(),
                                                        StringComparison.OrdinalIgnoreCase));

        // CanMoveToServed needs the order to be Ready and every active line to be Ready or Served.
        // CanCancel needs the order not Paid and still Placed or SentToKitchen. CanPay needs it
        // neither Paid nor Cancelled. If lines exist but all their names are blank, the summary
        // becomes "-".
        return new DesktopOrderListItem(
            x.Id,
            x.OrderNumber,
            x.CustomerName,
            normalizedStatus,
            normalizedPaymentStatus,
            x.ServiceMode,
            x.TableName,
            x.SubtotalAmount,
            x.DiscountAmount,
            x.TaxAmount,
            x.ServiceChargeAmount,
            impliedGrandTotal,
            paid,
            x.CreatedUtc)
        {
            KotNumber = x.KotNumber,
            WaiterId = x.WaiterId,
            WaiterName = x.WaiterName,
            ItemCount = summaryLineCount,
            ItemQuantity = itemQuantity,
            ItemSummary = string.IsNullOrWhiteSpace(itemSummary) ? "-" : itemSummary,
            CanSendToKitchen = CanSendToKitchen(ParseOrderStatus(normalizedStatus)),
            CanMoveToServed = string.Equals(
                                  normalizedStatus,
                                  OrderStatus.Ready.ToString(),
                                  StringComparison.OrdinalIgnoreCase) &&
                              allReadyOrServed,
            CanCancel = !string.Equals(
                            normalizedPaymentStatus,
                            PaymentStatus.Paid.ToString(),
                            StringComparison.OrdinalIgnoreCase) &&
                        (string.Equals(
                             normalizedStatus,
                             OrderStatus.Placed.ToString(),
                             StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(
                             normalizedStatus,
                             OrderStatus.SentToKitchen.ToString(),
                             StringComparison.OrdinalIgnoreCase)),
            CanPay = !string.Equals(
                         normalizedPaymentStatus,
                         PaymentStatus.Paid.ToString(),
                         StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(
                         normalizedStatus,
                         OrderStatus.Cancelled.ToString(),
                         StringComparison.OrdinalIgnoreCase),
            PendingLineCount = pendingLines,
            InProgressLineCount = inProgressLines,
            ReadyLineCount = readyLines,
            ServedLineCount = servedLines
        };
    }
}
