/*
 * Builds the kitchen display ticket list for one branch by loading orders in kitchen-active
 * statuses, optionally narrowing them to one UTC day, then loading their lines and payments in two
 * further queries keyed by order id. Each order becomes a ticket whose counts, stage, progress and
 * age come only from its non-cancelled lines, while payments reduce to a single paid flag.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    /// <summary>
    /// Status matching is an exact string comparison in the database query, so an order whose
    /// status differs in spelling or case is left out.
    /// </summary>
    public async Task<IReadOnlyList<DesktopKdsTicket>> GetKdsTicketsAsync(Guid branchId, bool showAllDates, DateOnly? orderDate, CancellationToken cancellationToken)
    {
        var orders = await _db.Orders
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && (x.Status == "SentToKitchen" || x.Status == "InProgress" || x.Status == "Ready" || x.Status == "PartiallyFulfilled"))
            .ToListAsync(cancellationToken);

        // The date filter runs in memory on the UTC calendar date of CreatedUtc, so an order
        // created at 23:30 UTC matches only that UTC day; when showAllDates is true or orderDate
        // is null, every active order is kept.
        if (!showAllDates && orderDate.HasValue)
        {
            orders = orders.Where(x => DateOnly.FromDateTime(x.CreatedUtc.UtcDateTime) == orderDate.Value).ToList();
        }

        orders = orders.OrderBy(x => x.CreatedUtc).ToList();

        var orderIds = orders.Select(x => x.Id).ToList();
        // An empty order list skips the query; otherwise lines are grouped so each ticket can look
        // up its own lines by order id.
        var linesLookup = orderIds.Count == 0
            ? new Dictionary<Guid, List<OrderLineEntity>>()
            : (await _db.OrderLines
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId)
                .ToDictionary(g => g.Key, g => g.ToList());

        // Payment amounts are summed per order, and a missing entry or a total of zero leaves
        // HasPayment false.
        var paymentLookup = orderIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.OrderPayments
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && orderIds.Contains(x.OrderId))
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.OrderId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Reading the clock once gives every ticket the same reference time for its age.
        var now = DateTimeOffset.UtcNow;
        var tickets = new List<DesktopKdsTicket>(orders.Count);

        foreach (var order in orders)
        {
            // Cancelled lines are dropped case-insensitively and the rest are ordered by Id so
            // line order stays stable; an order with no lines becomes an empty list.
            var lines = (linesLookup.GetValueOrDefault(order.Id) ?? new List<OrderLineEntity>())
                .Where(x => !string.Equals(x.Status, OrderLineStatus.Cancelled.ToString(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Id)
                .ToList()
                .Select(line =>
                {
                    // CanMarkServed is always false on this screen, and CanMarkReady covers both
                    // pending and in-progress lines.
                    var status = ParseLineStatus(line.Status);
                    return new DesktopKdsLine
                    {
                        LineId = line.Id,
                        ItemName = string.IsNullOrWhiteSpace(line.MenuItemName) ? line.MenuItemId.ToString() : line.MenuItemName,
                        Quantity = line.Quantity,
                        Status = status,
                        StatusLabel = GetLineStatusLabel(status),
                        StatusTone = GetLineStatusTone(status),
                        CanStart = status == OrderLineStatus.Pending,
                        CanMarkReady = status is OrderLineStatus.Pending or OrderLineStatus.InProgress,
                        CanMarkServed = false
                    };
                })
                .ToList();

            // Age is floored and clamped at zero for future timestamps; 7m59s gives 7 (fresh), 20
            // or more is stale, and 8 to 19 is neither.
            var ageMinutes = Math.Max(0, (int)Math.Floor((now - order.CreatedUtc).TotalMinutes));
            var pendingCount = lines.Count(x => x.Status == OrderLineStatus.Pending);
            var inProgressCount = lines.Count(x => x.Status == OrderLineStatus.InProgress);
            var readyCount = lines.Count(x => x.Status == OrderLineStatus.Ready);
            var servedCount = lines.Count(x => x.Status == OrderLineStatus.Served);
            var completedLineCount = readyCount + servedCount;
            // Ready and served lines both count as done: one ready and one served out of three
            // lines gives 200/3 = 66.67, rounded to 67.
            var progressPercent = lines.Count == 0 ? 0 : (int)Math.Round(completedLineCount * 100m / lines.Count, MidpointRounding.AwayFromZero);
            var stageKey = GetTicketStageKey(pendingCount, inProgressCount, readyCount, servedCount, lines.Count);

            // KotNumber falls back to OrderNumber, though SearchBlob uses the raw value; any mode
            // other than "dinein" shows as Takeaway; with five lines, ItemSummary lists the first
            // three names plus " +2 more".
            tickets.Add(new DesktopKdsTicket
            {
                OrderId = order.Id,
                OrderNumber = order.OrderNumber,
                KotNumber = string.IsNullOrWhiteSpace(order.KotNumber) ? order.OrderNumber : order.KotNumber,
                TableName = order.TableName,
                WaiterName = order.WaiterName,
                ServiceLabel = string.Equals(order.ServiceMode, "dinein", StringComparison.OrdinalIgnoreCase) ? "Dine-in" : "Takeaway",
                OrderDateUtc = order.CreatedUtc,
                TicketAgeMinutes = ageMinutes,
                TicketAgeLabel = FormatAge(ageMinutes),
                StageKey = stageKey,
                StageLabel = GetTicketStageLabel(stageKey),
                StageTone = GetTicketStageTone(stageKey),
                HasPayment = paymentLookup.GetValueOrDefault(order.Id) > 0m,
                IsFresh = ageMinutes <= 7,
                IsStale = ageMinutes >= 20,
                PendingCount = pendingCount,
                InProgressCount = inProgressCount,
                ReadyCount = readyCount,
                ServedCount = servedCount,
                CompletedLineCount = completedLineCount,
                ProgressPercent = progressPercent,
                ActiveLineCount = lines.Count,
                TotalQuantity = lines.Sum(x => x.Quantity),
                ItemSummary = string.Join(", ", lines.Take(3).Select(x => x.ItemName)) + (lines.Count > 3 ? $" +{lines.Count - 3} more" : string.Empty),
                SearchBlob = string.Join(" ", new[]
                {
                    order.OrderNumber,
                    order.KotNumber ?? string.Empty,
                    order.TableName ?? string.Empty,
                    string.Join(" ", lines.Select(x => x.ItemName))
                }),
                Lines = lines
            });
        }

        // Tickets come back oldest first, following the earlier CreatedUtc sort.
        return tickets;
    }
}
