using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Billing;
using ResturantOperatingSystem.Desktop.Application.Models.Customers;
using ResturantOperatingSystem.Desktop.Application.Models.Kitchen;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Reporting;
using ResturantOperatingSystem.Desktop.Application.Models.Settings;
using ResturantOperatingSystem.Desktop.Application.Models.Tables;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;
using ResturantOperatingSystem.Domain.ValueObjects;
using System.Linq;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    public async Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersAsync(Guid branchId, CancellationToken cancellationToken)
    {
        // Statuses are normalized before reading so the list reflects them; this runs on every
        // call and may write to the database.
        await NormalizeBranchOrderStatusesAsync(branchId, cancellationToken);

        var orders = await _db.Orders
            .AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        if (orders.Count == 0)
        {
            return [];
        }

        var nowUtc = DateTime.UtcNow;
        // Payments are summed per order on the database side; orders with no payments get no entry
        // and show 0 collected.
        var paymentTotals = await _db.OrderPayments
            .AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .GroupBy(x => x.OrderId)
            .Select(group => new { OrderId = group.Key, Amount = group.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken);
        var paymentLookup = paymentTotals.ToDictionary(x => x.OrderId, x => x.Amount);
        var orderIds = orders.Select(x => x.Id).ToArray();
        var itemPreviewLookup = await GetOrderItemPreviewLookupAsync(orderIds, cancellationToken);

        return orders.Select(order =>
        {
            var collectedAmount = paymentLookup.TryGetValue(order.Id, out var amount) ? amount : 0m;
            // A stored total of zero or less is treated as not yet computed, so the total is
            // rebuilt from its parts and floored at zero; subtotal 100, discount 10, tax 5,
            // service 2.50 gives 97.50.
            var displayTotalAmount = order.TotalAmount > 0
                ? order.TotalAmount
                : Math.Round(Math.Max(0m, order.SubtotalAmount - order.DiscountAmount + order.TaxAmount + order.ServiceChargeAmount), 2);

            return new DesktopOrderListItem(
                order.Id,
                order.OrderNumber,
                order.KotNumber,
                order.Status,
                order.PaymentStatus,
                order.ServiceMode,
                order.TableName,
                order.WaiterName,
                order.CustomerName,
                order.CreatedUtc,
                (int)(nowUtc - order.CreatedUtc).TotalMinutes,
                order.ItemCount,
                order.PrintCount,
                order.LastPrintedUtc,
                order.CancelReason,
                displayTotalAmount,
                collectedAmount,
                itemPreviewLookup.TryGetValue(order.Id, out var preview) ? preview : "No active items");
        }).ToArray();
    }

    public async Task<DesktopOrderDetailsItem?> GetOrderByIdAsync(Guid branchId, Guid orderId, CancellationToken cancellationToken)
    {
        // Normalized first so the single order agrees with what the list shows.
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

        // Amounts are loaded and summed in memory; an order with no payments sums to 0.
        var collectedAmount = await _db.OrderPayments
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.OrderId == order.Id)
            .Select(x => x.Amount)
            .ToListAsync(cancellationToken);

        // Same fallback as the list view so both screens show one total; a discount larger than
        // the other parts yields 0, never a negative amount.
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

    private async Task<IReadOnlyDictionary<Guid, string>> GetOrderItemPreviewLookupAsync(IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken)
    {
        if (orderIds.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // Cancelled lines are excluded by comparing against the enum name, so the stored status
        // text must match that name exactly.
        var activeLines = await _db.OrderLines
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId) && x.Status != OrderLineStatus.Cancelled.ToString())
            .Select(x => new { x.OrderId, x.MenuItemName })
            .ToListAsync(cancellationToken);

        return activeLines
            .GroupBy(x => x.OrderId)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // Names differing only in case count once, and blank names are dropped, so an
                    // order with only blank-named lines reads "No active items".
                    var distinctNames = group
                        .Select(x => x.MenuItemName)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Reached only when every active line has a blank name; orders with no active
                    // lines at all are absent from the lookup and fall back at the caller.
                    if (distinctNames.Count == 0)
                    {
                        return "No active items";
                    }

                    var preview = distinctNames.Take(3).ToList();
                    // Shows at most three names, then a count of the rest; with five distinct
                    // names A..E the preview reads "A, B, C +2 more".
                    return string.Join(", ", preview) + (distinctNames.Count > preview.Count ? $" +{distinctNames.Count - preview.Count} more" : string.Empty);
                });
    }

    public async Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(Guid branchId, CancellationToken cancellationToken)
    {
        // A table counts as taken while any order on it is not Closed, Cancelled or Void; the same
        // three statuses define open orders below.
        var reservedTableIds = await _db.Orders.AsNoTracking()
            .Where(x => x.BranchId == branchId && x.TableId != null && x.Status != "Closed" && x.Status != "Cancelled" && x.Status != "Void")
            .Select(x => x.TableId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        var tables = await _db.RestaurantTables.AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .OrderBy(x => x.Floor.DisplayOrder)
            .ThenBy(x => x.Capacity)
            .Select(x => new DesktopOrderTableOption(x.Id, x.Floor.Name, x.Code, x.Name, x.Capacity, reservedTableIds.Contains(x.Id)))
            .ToListAsync(cancellationToken);

        // A branch with no tables gets a default floor created, then tables are queried again; the
        // re-query can still come back empty if no tables are created along with the floor.
        if (tables.Count == 0)
        {
            var fallbackFloor = await EnsureDefaultFloorAsync(branchId, cancellationToken);
            tables = await _db.RestaurantTables.AsNoTracking()
                .Where(x => x.BranchId == branchId)
                .OrderBy(x => x.Floor.DisplayOrder)
                .ThenBy(x => x.Capacity)
                .Select(x => new DesktopOrderTableOption(x.Id, x.Floor.Name, x.Code, x.Name, x.Capacity, reservedTableIds.Contains(x.Id)))
                .ToListAsync(cancellationToken);
        }

        var menuItems = await _db.MenuItems.AsNoTracking()
            .Where(x => x.BranchId == branchId && x.Status == "Active")
            .OrderBy(x => x.Category.DisplayOrder)
            .ThenBy(x => x.Category.Name)
            .ThenBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name)
            .Select(x => new DesktopOrderMenuItemOption(
                x.Id,
                x.Name,
                x.Category.Name,
                x.Price,
                x.Status,
                x.IsTaxInclusive,
                x.TaxRate,
                x.AllowsSecondaryKot,
                x.SecondaryKotDestination))
            .ToListAsync(cancellationToken);

        var openOrders = await _db.Orders.AsNoTracking()
            .Where(x => x.BranchId == branchId && x.Status != "Closed" && x.Status != "Cancelled" && x.Status != "Void")
            .OrderBy(x => x.CreatedUtc)
            .Select(x => new DesktopOrderSummary(
                x.Id,
                x.KotNumber,
                x.TableName,
                x.Status,
                x.ServiceMode,
                x.WaiterName,
                x.TotalAmount,
                x.ItemCount))
            .ToListAsync(cancellationToken);

        // Capped at the 20 most recent unfinished tickets, so older pending tickets are left out
        // of this view.
        var pendingKots = await _db.KitchenOrderTickets.AsNoTracking()
            .Where(x => x.BranchId == branchId && x.Status != "Completed" && x.Status != "Closed" && x.Status != "Cancelled")
            .OrderByDescending(x => x.CreatedAtUtc)
            .Select(x => new DesktopKotSummary(
                x.Id,
                x.OrderTicket.KotNumber,
                x.Station.Name,
                x.Status,
                x.CreatedAtUtc))
            .Take(20)
            .ToListAsync(cancellationToken);

        // Most recently active customers first, falling back to update and then creation time when
        // no visit is recorded; capped at 300.
        var customerProfiles = await _db.CustomerProfiles.AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .OrderByDescending(x => x.LastVisitUtc ?? x.UpdatedUtc ?? x.CreatedUtc)
            .ThenBy(x => x.Name)
            .Select(x => new DesktopCustomerProfileOption(x.Id, x.Name, x.Phone, x.Email))
            .Take(300)
            .ToListAsync(cancellationToken);

        if (_cloudSyncService is not null)
        {
            var branch = await _db.Branches
                .AsNoTracking()
                .Where(x => x.Id == branchId)
                .Select(x => new { x.Id, x.RestaurantName, x.BranchName, x.EnableDeliveryDesk })
                .FirstOrDefaultAsync(cancellationToken);

            if (branch is not null)
            {
                try
                {
                    // Cloud customers fill the picker only when a sync service is configured and
                    // the branch row exists; any failure here leaves the local list unchanged.
                    var snapshot = await _cloudSyncService.LoadOperationalReconciliationSnapshotAsync(
                        new DesktopBranchProfile(branch.Id, branch.RestaurantName, branch.BranchName, branch.EnableDeliveryDesk),
                        cancellationToken);

                    var cloudOptions = snapshot.CustomerOptions.ToArray();
                    var knownIds = customerProfiles.Select(x => x.Id).ToHashSet();
                    var knownPhones = customerProfiles
                        .Where(x => !string.IsNullOrWhiteSpace(x.Phone))
                        .Select(x => x.Phone!.Trim())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var knownEmails = customerProfiles
                        .Where(x => !string.IsNullOrWhiteSpace(x.Email))
                        .Select(x => x.Email!.Trim())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // A cloud customer is added only if its id, trimmed phone and trimmed email
                    // all differ from every local one, ignoring case for phone and email, so one
                    // person is not listed twice.
                    customerProfiles = customerProfiles
                        .Concat(cloudOptions.Where(x =>
                            !knownIds.Contains(x.Id)
                            && (string.IsNullOrWhiteSpace(x.Phone) || !knownPhones.Contains(x.Phone.Trim()))
                            && (string.IsNullOrWhiteSpace(x.Email) || !knownEmails.Contains(x.Email.Trim()))))
                        .OrderBy(x => x.Name)
                        .Take(300)
                        .ToList();
                }
                catch
                {
                    // Keep local customer directory available even if cloud reconciliation is temporarily unreachable.
                }
            }
        }

        return new DesktopCreateOrderContext(tables, menuItems, openOrders, pendingKots, customerProfiles);
    }
}
