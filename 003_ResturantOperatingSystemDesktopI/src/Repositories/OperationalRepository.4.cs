using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Inventory;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Sales;
using ResturantOperatingSystem.Desktop.Application.Models.Tables;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    public async Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(
        Guid branchId,
        int maxMenuItems,
        CancellationToken cancellationToken)
    {
        // Tables with an order that is neither Completed nor Cancelled count as occupied. Served
        // and Closed orders therefore still hold their table here.
        var unavailableTableIds = await dbContext.Orders
            .AsNoTracking()
            .Where(x =>
                x.BranchId == branchId &&
                x.TableId != null &&
                x.Status != OrderStatus.Completed.ToString() &&
                x.Status != OrderStatus.Cancelled.ToString())
            .Select(x => x.TableId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        // A set gives constant-time lookups for the Contains in the table filter below. The raw
        // list is kept because it is also returned to the caller.
        var unavailableTableIdSet = unavailableTableIds.ToHashSet();

        // Only role ids are needed. A user counts as a waiter option when their role row is
        // active, whatever the role is.
        var activeRoleIds = await dbContext.DesktopRolesCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);

        // Excludes occupied tables, so the screen offers only tables free for a new order.
        // Ordering by Number sorts as text, so "10" comes before "2".
        var tables = await dbContext.DesktopTablesCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive && !unavailableTableIdSet.Contains(x.Id))
            .OrderBy(x => x.Number)
            .Select(x => new DesktopTableOption(
                x.Id,
                x.Number,
                x.Name,
                x.Zone,
                x.SeatingCapacity))
            .ToListAsync(cancellationToken);

        var waiters = await dbContext.DesktopUsersCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive && activeRoleIds.Contains(x.RoleId))
            .OrderBy(x => x.FirstName)
            .ThenBy(x => x.LastName)
            .Select(x => new DesktopWaiterOption(
                x.Id,
                x.RoleId,
                x.FirstName,
                x.LastName,
                x.EmployeeCode))
            .ToListAsync(cancellationToken);

        // Take runs after OrderBy, so the cap keeps the first maxMenuItems items by name. Stock
        // checks below cover only these capped items.
        var menuItems = await dbContext.DesktopMenuItemsCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .Take(maxMenuItems)
            .Select(x => new DesktopMenuItemOption(
                x.Id,
                x.CategoryName,
                x.Name,
                x.ShortName,
                x.Description,
                x.Price,
                x.IsPopular,
                x.IsChefRecommended,
                x.DineInEnabled,
                x.TakeawayEnabled,
                x.DeliveryEnabled,
                x.ImageUrl))
            .ToListAsync(cancellationToken);

        var activeMenuIds = menuItems.Select(x => x.MenuItemId).ToList();

        // Recipe lines are loaded only for the capped menu items. This keeps the IN list bounded
        // by maxMenuItems.
        var recipeLineRows = await dbContext.RecipeLinesCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && activeMenuIds.Contains(x.MenuItemId))
            .ToListAsync(cancellationToken);

        // Lines without a stock item cannot run short and are not looked up. With no stock ids,
        // the stock query is skipped and an empty map is used.
        var stockItemIds = recipeLineRows.Where(x => x.StockItemId != null).Select(x => x.StockItemId!.Value).Distinct().ToList();
        var stockMetaById = stockItemIds.Count == 0
            ? new Dictionary<Guid, (string Name, string Unit)>()
            : (await dbContext.StockItemsCache
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && stockItemIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Name, x.Unit })
                .ToListAsync(cancellationToken))
                .ToDictionary(x => x.Id, x => (x.Name, x.Unit));

        // Recipe lines are grouped per menu item once, so the loop below does one dictionary
        // lookup per item instead of scanning all lines.
        var menuGroups = recipeLineRows
            .GroupBy(x => x.MenuItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Stock on hand is the signed sum of every adjustment for the item. No adjustments means
        // zero stock, not unknown stock.
        var stockAdjustmentRows = await dbContext.InventoryAdjustments
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && stockItemIds.Contains(x.StockItemId))
            .ToListAsync(cancellationToken);

        // Example: adjustments of +10, -3 and -4 give a net stock of 3.
        var netStockByItemId = stockAdjustmentRows
            .GroupBy(x => x.StockItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var menuOptions = new List<DesktopMenuItemOption>(menuItems.Count);
        var outOfStockMenuItems = new List<DesktopOutOfStockMenuItemOption>();

        // Each menu item ends up in exactly one of the two lists: orderable or out of stock.
        foreach (var item in menuItems)
        {
            // An item with no recipe lines never tracks stock, so it is always orderable.
            if (!menuGroups.TryGetValue(item.MenuItemId, out var grp))
            {
                menuOptions.Add(item);
                continue;
            }

            // Lines with zero or negative ingredient quantity never cause a shortage. Each line is
            // checked alone against total stock, so two lines using the same stock item are not
            // added together.
            var shortages = grp
                .Where(line => line.StockItemId != null && line.IngredientQuantity > 0)
                .Select(line =>
                {
                    // A stock item with no adjustments counts as zero on hand. Any positive
                    // requirement for it then becomes a shortage.
                    var current =
                        netStockByItemId.TryGetValue(line.StockItemId!.Value, out var c)
                            ? c
                            : 0m;
                    var required = line.IngredientQuantity;
                    // Example: required 0.5 with 0.2 on hand gives a shortfall of 0.3. Required
                    // 0.5 with 0.8 on hand gives no shortage.
                    var shortfall = required - current;
                    // Null marks an ingredient that is covered. The next two steps drop those
                    // nulls and strip the nullable annotation.
                    return shortfall > 0
                        ? BuildOutOfStockOpt(
                            line,
                            current,
                            required,
                            shortfall,
                            stockMetaById)
                        : null;
                })
                .Where(x => x is not null)
                .Select(x => x!)
                .OrderByDescending(x => x.ShortfallQuantity)
                .ThenBy(x => x.StockItemName)
                .ToList();

            if (shortages.Count == 0)
            {
                menuOptions.Add(item);
            }
            else
            {
                outOfStockMenuItems.Add(new DesktopOutOfStockMenuItemOption(
                    item.MenuItemId,
                    item.ItemName,
                    item.CategoryName,
                    item.Price,
                    shortages));
            }
        }

        // SingleAsync throws if this branch has no settings row, or more than one. This method
        // does not seed settings first.
        var settings = await dbContext.BranchSettingsCache
            .AsNoTracking()
            .SingleAsync(x => x.BranchId == branchId, cancellationToken);

        // A new order starts with one person by default.
        return new DesktopCreateOrderContext(
            settings.CurrencyCode,
            settings.TaxPercentage,
            settings.ServiceChargePercentage,
            DefaultNoOfPersons: 1,
            tables,
            waiters,
            menuOptions,
            outOfStockMenuItems,
            unavailableTableIds);
    }

    /// <summary>
    /// Lists every order of the branch, newest first, with summary text and action flags the grid
    /// can use without loading detail.
    /// </summary>
    public async Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersAsync(
        Guid branchId,
        CancellationToken cancellationToken)
    {
        // Settings are seeded first so a fresh branch always has a settings row before any order
        // work.
        await EnsureBranchSettingsSeedAsync(branchId, cancellationToken);

        var orders = await dbContext.Orders
            .AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        var orderIds = orders.Select(x => x.Id).ToList();

        // With no orders, the queries are skipped so no empty IN list is sent to the database.
        var lines = orderIds.Count == 0
            ? new List<OrderLineEntity>()
            : await dbContext.OrderLines
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .ToListAsync(cancellationToken);

        var payments = orderIds.Count == 0
            ? new List<PaymentEntity>()
            : await dbContext.Payments
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .ToListAsync(cancellationToken);

        // Only payments with IsPaid set count toward the paid total. An order with only unpaid
        // payments still gets an entry, with a value of 0.
        var paidTotalsByOrderId = payments
            .GroupBy(x => x.OrderId)
            .ToDictionary(
                x => x.Key,
                x => x.Where(p => p.IsPaid).Sum(p => p.Amount));

        var linesByOrderId = lines
            .GroupBy(x => x.OrderId)
            .ToDictionary(
                g => g.Key,
                g => g.ToList());

        return orders.Select(x =>
            {
                var paid = paidTotalsByOrderId.GetValueOrDefault(x.Id);
                // A stored total above zero is used as is. Otherwise the total is rebuilt and
                // clamped at zero. Example: subtotal 100, discount 10, tax 15.3, service 4.5 gives
                // 109.80.
                var impliedGrandTotal = x.TotalAmount > 0
                    ? x.TotalAmount
                    : Math.Round(
                        Math.Max(
                            0m,
                            x.SubtotalAmount - x.DiscountAmount + x.TaxAmount + x.ServiceChargeAmount),
                        2);

                // Orders without lines get an empty list, so counts are 0 and the summary is "-".
                var orderLines = linesByOrderId.GetValueOrDefault(x.Id) ?? [];
                var summaryLineCount = orderLines.Count;
                var itemQuantity = orderLines.Sum(l => l.Quantity);
                // At most two distinct, non-blank item names are shown. The summary can be empty
                // when every name is blank; that case is turned into "-" further down.
                var itemSummary = summaryLineCount == 0
                    ? "-"
                    : string.Join(
                        ", ",
                        orderLines
                            .Select(l => l.MenuItemName)
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .Distinct()
                            .Take(2));

                // The ellipsis depends on the raw line count, not the number of distinct names.
                // Three lines of the same dish show one name followed by ", ...".
                if (summaryLineCount > 2 && !string.IsNullOrWhiteSpace(itemSummary))
                {
                    itemSummary += ", ...";
                }

                // A null status is read as Placed before normalizing. A null payment status is
                // read as Unpaid.
                var normalizedStatus = NormalizeOrderStatusValue(x.Status ?? OrderStatus.Placed.ToString());
                var normalizedPaymentStatus = x.PaymentStatus ?? PaymentStatus.Unpaid.ToString();

                // Cancelled lines are left out of the per-state counts and the all-ready check.
                // Status matching here ignores case.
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

                // The check requires at least one active line. An order whose lines are all
                // cancelled can never move to served.
                var allReadyOrServed = activeLines.Count > 0 &&
                                       activeLines.All(l => string.Equals(
                                                                l.Status,
                                                                OrderLineStatus.Ready.ToString(),
                                                                StringComparison.OrdinalIgnoreCase) ||
                                                            string.Equals(
                                                                l.Status,
                                                                OrderLineStatus.Served.ToString(),
                                                                StringComparison.OrdinalIgnoreCase));

                // Grand total and paid are derived values. The other amounts are passed through as
                // stored.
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
                                    PaymentStatus.FullyPaid.ToString(),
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
                                 PaymentStatus.FullyPaid.ToString(),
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
            })
            .ToList();
    }

    /// <summary>
    /// Sales are orders in Served, Completed or Closed status. The status match is exact and
    /// case-sensitive, unlike the normalized reads above.
    /// </summary>
    public async Task<IReadOnlyList<DesktopSalesOrderListItem>> GetSalesOrdersAsync(
        Guid branchId,
        CancellationToken cancellationToken)
    {
        await EnsureBranchSettingsSeedAsync(branchId, cancellationToken);

        // These are compared as enum names against the stored status text.
        var salesStatusSet = new[]
        {
            OrderStatus.Served.ToString(),
            OrderStatus.Completed.ToString(),
            OrderStatus.Closed.ToString()
        };

        var salesOrderRows = await dbContext.Orders
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && salesStatusSet.Contains(x.Status))
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        var salesOrderIds = salesOrderRows.Select(x => x.Id).ToList();

        var salesPaymentRows = salesOrderIds.Count == 0
            ? new List<PaymentEntity>()
            : await dbContext.Payments
                .AsNoTracking()
                .Where(x => salesOrderIds.Contains(x.OrderId))
                .ToListAsync(cancellationToken);

        // Paid totals count only payments with IsPaid set. Orders without payments read as 0
        // through GetValueOrDefault.
        var paymentTotalsByOrderId = salesPaymentRows
            .GroupBy(x => x.OrderId)
            .ToDictionary(
                x => x.Key,
                x => x.Where(p => p.IsPaid).Sum(p => p.Amount));

        return salesOrderRows.Select(
                x =>
                {
                    var paymentAmount = paymentTotalsByOrderId.GetValueOrDefault(x.Id);
                    // The total here is the stored TotalAmount. Unlike the order list, it is not
                    // rebuilt when it is zero.
                    return new DesktopSalesOrderListItem(
                        x.Id,
                        x.OrderNumber,
                        x.CustomerName,
                        x.ServiceMode,
                        x.TableName,
                        x.SubtotalAmount,
                        x.DiscountAmount,
                        x.TaxAmount,
                        x.ServiceChargeAmount,
                        x.TotalAmount,
                        paymentAmount,
                        x.Status,
                        x.PaymentStatus,
                        x.Notes,
                        x.CreatedUtc);
                })
            .ToList();
    }

    /// <summary>
    /// Returns null when the order does not exist in this branch. The branch filter keeps other
    /// branches' orders hidden.
    /// </summary>
    public async Task<DesktopOrderDetailResult?> GetOrderDetailAsync(
        Guid branchId,
        Guid orderId,
        CancellationToken cancellationToken)
    {
        var order = await dbContext.Orders
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        if (order is null)
        {
            return null;
        }

        // Lines are read by order id alone. Branch scoping comes from the order check above.
        var lines = await dbContext.OrderLines
            .AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .OrderBy(x => x.MenuItemName)
            .ToListAsync(cancellationToken);

        // Payments with no paid time sort by their creation time instead, newest first.
        var payments = await dbContext.Payments
            .AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .OrderByDescending(x => x.PaidUtc ?? x.CreatedUtc)
            .ToListAsync(cancellationToken);

        return new DesktopOrderDetailResult(
            order.Id,
            order.OrderNumber,
            order.CustomerName,
            order.Status,
            order.PaymentStatus,
            order.ServiceMode,
            order.TableName,
            order.NoOfPersons,
            order.SubtotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.ServiceChargeAmount,
            order.TotalAmount,
            order.CreatedUtc,
            order.KotNumber,
            order.WaiterId,
            order.WaiterName,
            lines.Select(x => new DesktopOrderLineItem(
                    x.Id,
                    x.MenuItemId,
                    x.MenuItemName,
                    x.Quantity,
                    x.UnitPrice,
                    x.LineTotal,
                    x.Notes,
                    x.IsVoided,
                    x.VoidReason,
                    x.KotLineNumber))
                .ToList(),
            payments.Select(x => new DesktopOrderPaymentItem(
                    x.Id,
                    x.PaymentMethod,
                    x.PaymentGatewayNo,
                    x.Amount,
                    x.TransactionReference,
                    x.CheckNumber,
                    x.CardHolderName,
                    x.Provider,
                    x.PayerName,
                    x.PartnerName,
                    x.BankName,
                    x.AccountNumber,
                    x.ReferenceNumber,
                    x.IsPaid,
                    x.PaidUtc,
                    x.CreatedUtc))
                .ToList());
    }

    /// <summary>
    /// Reads payments with raw SQL over the context's own connection. It opens the connection only
    /// if it is not already open.
    /// </summary>
    public async Task<IReadOnlyList<DesktopResolvedOrderPayment>> GetOrderPaymentsAsync(
        Guid branchId,
        Guid orderId,
        CancellationToken cancellationToken)
    {
        await using var connection = dbContext.Database.GetDbConnection();

        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        // Parameters are bound below rather than placed into the text, so ids never become part of
        // the SQL.
        command.CommandText =
            """
            SELECT [Id], [PaymentMethod], [Amount], [TransactionReference]
            FROM [Payments]
            WHERE [BranchId] = @branchId AND [OrderId] = @orderId
            ORDER BY [PaidUtc] DESC, [CreatedUtc] DESC;
            """;

        var branchParameter = command.CreateParameter();
        branchParameter.ParameterName = "@branchId";
        branchParameter.Value = branchId;
        command.Parameters.Add(branchParameter);

        var orderParameter = command.CreateParameter();
        orderParameter.ParameterName = "@orderId";
        orderParameter.Value = orderId;
        command.Parameters.Add(orderParameter);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var payments = new List<DesktopResolvedOrderPayment>();

        while (await reader.ReadAsync(cancellationToken))
        {
            // Id is read as non-null. A null method becomes an empty string and a null amount
            // becomes 0.
            var paymentId = reader.GetGuid(0);
            var paymentMethod = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var amount = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
            var transactionReference = reader.IsDBNull(3) ? null : reader.GetString(3);

            payments.Add(new DesktopResolvedOrderPayment(
                paymentId,
                paymentMethod,
                amount,
                transactionReference));
        }

        return payments;
    }

    /// <summary>
    /// Records one paid payment, updates the order's payment and order status, and queues a full
    /// order snapshot for sync. Everything is saved in one SaveChanges call.
    /// </summary>
    public async Task<DesktopOrderProjection> RecordPaymentAsync(
        Guid branchId,
        Guid orderId,
        string paymentMethod,
        decimal amount,
        CancellationToken cancellationToken)
    {
        await EnsureBranchSettingsSeedAsync(branchId, cancellationToken);

        // This is a tracked load, so the status changes below are saved with the new payment. It
        // throws if the order is missing.
        var order = await dbContext.Orders
            .SingleAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        // The cast to nullable makes the sum of no rows return null, which is then read as 0.
        var paidBefore = await dbContext.Payments
            .Where(x => x.OrderId == orderId && x.IsPaid)
            .SumAsync(x => (decimal?)x.Amount, cancellationToken) ?? 0m;
        // The amount due never goes below zero. An overpaid order has 0 due, so any positive
        // amount is rejected.
        var currentDue = Math.Max(0m, order.TotalAmount - paidBefore);
        if (amount > currentDue)
        {
            throw new InvalidOperationException("Payment amount cannot exceed amount due.");
        }

        // A blank method defaults to Cash. The reference is built from the first 8 hex digits of
        // the order id, so every payment on one order shares it.
        var tile = new PaymentTileMapping(
            Id: Guid.Empty,
            PaymentMethod: string.IsNullOrWhiteSpace(paymentMethod) ? "Cash" : paymentMethod.Trim(),
            TransactionReference: $"REF-{orderId.ToString("N")[..8].ToUpperInvariant()}");
        // A read-only snapshot of the lines for the sync payload. Sorting by Id after name keeps
        // the order fixed when names repeat.
        var linesSnap = await dbContext.OrderLines
            .AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .OrderBy(x => x.MenuItemName)
            .ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);

        var payment = new PaymentEntity
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OrderId = orderId,
            PaymentMethod = tile.PaymentMethod,
            BatchToken = Guid.NewGuid(),
            PaymentGatewayNo = Random.Shared.Next(100000, 999999),
            Amount = amount,
            TransactionReference = tile.TransactionReference,
            IsPaid = true,
            PaidUtc = DateTime.UtcNow
        };

        dbContext.Payments.Add(payment);
        var paidAfter = paidBefore + amount;
        // This compares the running paid total, including this payment, against the stored total.
        // Reaching it marks the order fully paid.
        if (paidAfter >= order.TotalAmount)
        {
            order.PaymentStatus = PaymentStatus.FullyPaid.ToString();

            // Full payment closes the order unless it is already Cancelled or Completed. Those
            // statuses are kept as they are.
            if (!string.Equals(
                    order.Status,
                    OrderStatus.Cancelled.ToString(),
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    order.Status,
                    OrderStatus.Completed.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                order.Status = OrderStatus.Closed.ToString();
            }
        }
        else
        {
            // Partial means something has been paid. A zero amount on a zero balance stays Unpaid.
            order.PaymentStatus = paidAfter > 0 ? PaymentStatus.Partial.ToString() : PaymentStatus.Unpaid.ToString();
        }

        var syncQueueId = Guid.NewGuid();
        // The order is flagged for sync in the same save as the queue row, so the two stay
        // consistent.
        order.SyncStatus = "Pending";
        dbContext.SyncQueueItems.Add(new SyncQueueItemEntity
        {
            Id = syncQueueId,
            BranchId = branchId,
            EntityType = $"{nameof(OrderEntity)}+{nameof(PaymentEntity)}",
            PayloadJson = JsonSerializer.Serialize(new
            {
                OrderPayload = JsonSerializer.Serialize(
                    new
                    {
                        order.Id,
                        order.BranchId,
                        order.OrderNumber,
                        order.CustomerName,
                        order.Status,
                        order.PaymentStatus,
                        order.ServiceMode,
                        order.TableId,
                        order.TableName,
                        order.NoOfPersons,
                        order.SubtotalAmount,
                        order.DiscountAmount,
                        order.TaxAmount,
                        order.ServiceChargeAmount,
                        order.TotalAmount,
                        order.CreatedUtc,
                        order.KotNumber,
                        order.WaiterId,
                        order.WaiterName
                    }),
                LinesPayload = JsonSerializer.Serialize(
                    linesSnap.Select(
                        x =>
                            new
                            {
                                x.MenuItemId,
                                x.MenuItemName,
                                x.Quantity,
                                x.UnitPrice,
                                x.LineTotal,
                                x.Notes,
                                x.IsVoided,
                                x.VoidReason,
                                x.KotLineNumber,
                                x.Status
                            })),
                Payment = new DesktopRecordOrderPaymentPayload(
                    payment.Id,
                    payment.PaymentMethod,
                    payment.Amount,
                    payment.TransactionReference,
                    payment.CheckNumber,
                    payment.CardHolderName,
                    payment.Provider,
                    payment.PayerName,
                    payment.PartnerName,
                    payment.BankName,
                    payment.AccountNumber,
                    payment.ReferenceNumber,
                    payment.IsPaid,
                    payment.PaidUtc)
            }),
            Status = DesktopSyncStatus.Pending.ToString(),
            CreatedUtc = DateTime.UtcNow
        });

        // A single save writes the payment, the order changes and the queue item together.
        await dbContext.SaveChangesAsync(cancellationToken);

        return new DesktopOrderProjection(
            syncQueueId,
            new DesktopSyncQueueItem(syncQueueId, DesktopSyncOperation.UpdateOrder, DesktopSyncStatus.Pending, []));
    }

    /// <summary>
    /// Like RecordPaymentAsync, but it also rejects negative amounts, queues a smaller payload, and
    /// returns the refreshed table status.
    /// </summary>
    public async Task<DesktopOrderProjection> AddOrderPaymentAsync(
        Guid branchId,
        Guid orderId,
        string paymentMethod,
        decimal amount,
        string? transactionReference,
        CancellationToken cancellationToken)
    {
        // Method and reference are normalized before any database work. A blank reference becomes
        // null.
        var normalizedMethod = string.IsNullOrWhiteSpace(paymentMethod)
            ? "Cash"
            : paymentMethod.Trim();

        string? filteredRef =
            string.IsNullOrWhiteSpace(transactionReference)
                ? null
                : transactionReference.Trim();

        await EnsureBranchSettingsSeedAsync(branchId, cancellationToken);

        var order = await dbContext.Orders
            .SingleAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        var paidBefore = await dbContext.Payments
            .Where(x => x.OrderId == orderId && x.IsPaid)
            .SumAsync(x => (decimal?)x.Amount, cancellationToken) ?? 0m;

        var currentDue = Math.Max(0m, order.TotalAmount - paidBefore);
        // A negative amount is rejected, and so is one above what is due. A zero amount is
        // allowed.
        if (amount < 0 || amount > currentDue)
        {
            throw new InvalidOperationException("Payment amount cannot exceed the amount due.");
        }

        // Cash payments get a generated reference. Any other method keeps the caller's trimmed
        // reference, which may be null.
        var paymentReference = string.Equals(
            normalizedMethod,
            "Cash",
            StringComparison.OrdinalIgnoreCase)
                ? $"GW-{Random.Shared.Next(100000, 999999)}"
                : filteredRef;

        var payment = new PaymentEntity
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OrderId = orderId,
            PaymentMethod = normalizedMethod,
            BatchToken = Guid.NewGuid(),
            PaymentGatewayNo = Random.Shared.Next(100000, 999999),
            Amount = amount,
            TransactionReference = paymentReference,
            IsPaid = true,
            PaidUtc = DateTime.UtcNow
        };

        dbContext.Payments.Add(payment);
        var paidAfter = paidBefore + amount;
        if (paidAfter >= order.TotalAmount)
        {
            order.PaymentStatus = PaymentStatus.FullyPaid.ToString();

            if (!string.Equals(
                    order.Status,
                    OrderStatus.Cancelled.ToString(),
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    order.Status,
                    OrderStatus.Completed.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                order.Status = OrderStatus.Closed.ToString();
            }
        }
        else
        {
            order.PaymentStatus = paidAfter > 0 ? PaymentStatus.Partial.ToString() : PaymentStatus.Unpaid.ToString();
        }

        var syncQueueId = Guid.NewGuid();
        order.SyncStatus = "Pending";
        // This payload carries only the payment fields and the order id, not an order snapshot.
        dbContext.SyncQueueItems.Add(new SyncQueueItemEntity
        {
            Id = syncQueueId,
            BranchId = branchId,
            EntityType = $"{nameof(OrderEntity)}+{nameof(PaymentEntity)}",
            PayloadJson = JsonSerializer.Serialize(new
            {
                OrderId = order.Id,
                PaymentMethod = payment.PaymentMethod,
                Amount = payment.Amount,
                TransactionReference = payment.TransactionReference
            }),
            Status = DesktopSyncStatus.Pending.ToString(),
            CreatedUtc = DateTime.UtcNow
        });

        await dbContext.SaveChangesAsync(cancellationToken);

        // Table status is built after the save, so it reflects the new payment. An order without a
        // table passes a null filter.
        var tableStatus = await BuildTableStatusSummaryAsync(
            branchId,
            cancellationToken,
            tableIdFilter: order.TableId,
            takeRecentOrders: 14);

        var orderProj = new DesktopOrderProjection(
            syncQueueId,
            new DesktopSyncQueueItem(syncQueueId, DesktopSyncOperation.UpdateOrder, DesktopSyncStatus.Pending, []));

        return orderProj with { UpdatedTableStatus = tableStatus };
    }

    public async Task<DesktopTableStatusSummary> UpdateTableStatusAsync(
        Guid branchId,
        Guid tableId,
        string status,
        CancellationToken cancellationToken)
    {
        // This is a tracked load, so changing Status on an existing row is saved without calling
        // Add.
        var table = await dbContext.DesktopTablesCache
            .SingleOrDefaultAsync(x => x.BranchId == branchId && x.Id == tableId, cancellationToken);

        // An unknown table id creates a placeholder cache row with default values. The update then
        // always has a row to write to.
        if (table is null)
        {
            table = new DesktopTableCacheEntity
            {
                Id = tableId,
                BranchId = branchId,
                Number = "0",
                Name = "Table",
                Zone = "Main Dining",
                SeatingCapacity = 4,
                IsActive = true,
                Status = status
            };
            dbContext.DesktopTablesCache.Add(table);
        }

        // Status is taken as given and not checked against the table status values.
        table.Status = status;

        await dbContext.SaveChangesAsync(cancellationToken);

        return await BuildTableStatusSummaryAsync(
            branchId,
            cancellationToken,
            tableIdFilter: tableId,
            takeRecentOrders: 12);
    }

    /// <summary>
    /// Builds one shortage entry for an ingredient. Name and unit come from the stock cache first
    /// and fall back to the recipe line's copies.
    /// </summary>
    private static DesktopOutOfStockIngredientOption BuildOutOfStockOpt(
        RecipeLineCacheEntity line,
        decimal current,
        decimal required,
        decimal shortfall,
        Dictionary<Guid, (string Name, string Unit)> stockMetaById)
    {
        var sid = line.StockItemId!.Value;
        var nm = stockMetaById.TryGetValue(sid, out var meta)
            ? meta.Name
            : line.StockItemName;
        // A blank name becomes a generic label. The unit is not given a fallback and may be null.
        nm = string.IsNullOrWhiteSpace(nm) ? "Stock item" : nm!;
        var unit = stockMetaById.TryGetValue(sid, out meta)
            ? meta.Unit
            : line.StockItemUnit;

        return new DesktopOutOfStockIngredientOption(
            sid,
            nm,
            unit,
            current,
            required,
            shortfall);
    }

    /// <summary>
    /// Adds the default table set only when the branch has no active tables. Existing active tables
    /// are never touched.
    /// </summary>
    private async Task SeedPosTablesIfMissingAsync(
        Guid branchId,
        CancellationToken cancellationToken)
    {
        var exists = await dbContext.DesktopTablesCache.AnyAsync(
            x => x.BranchId == branchId && x.IsActive,
            cancellationToken);

        if (exists)
        {
            return;
        }

        var pos = new[]
        {
            ("PT-D01", "D01", "Main Dining", 4),
            ("PT-D02", "D02", "Main Dining", 4),
            ("PT-D03", "D03", "Main Dining", 6),
            ("PT-W01", "W01", "Window", 2),
            ("PT-W02", "W02", "Window", 4),
            ("PT-N01", "N01", "Near Kitchen", 4),
            ("PT-S01", "S01", "Smoking", 4),
            ("PT-P01", "P01", "Patio", 6)
        };

        foreach (var (id, num, zone, cap) in pos)
        {
            dbContext.DesktopTablesCache.Add(new DesktopTableCacheEntity
            {
                Id = Guid.ParseExact(id, "D"),
                BranchId = branchId,
                Number = num,
                Name = $"{zone} {num}",
                Zone = zone,
                SeatingCapacity = cap,
                IsActive = true,
                Status = DesktopTableStatus.Available.ToString()
            });
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A blank or null payment status reads as Unpaid. Any other value is trimmed but kept as is.
    /// </summary>
    private static (string Status, string PaymentStatus) NormalizeOrderForRead(
        string? status,
        string? paymentStatus)
    {
        var normalizedStatus = NormalizeOrderStatusValue(status);
        var normalizedPaymentStatus = paymentStatus is null || string.IsNullOrWhiteSpace(paymentStatus)
            ? PaymentStatus.Unpaid.ToString()
            : paymentStatus.Trim();

        return (normalizedStatus, normalizedPaymentStatus);
    }

    /// <summary>
    /// Inserts default branch settings once, when none exist for the branch. Later calls return
    /// early, so existing settings are never overwritten.
    /// </summary>
    private async Task EnsureBranchSettingsSeedAsync(Guid branchId, CancellationToken cancellationToken)
    {
        var exists = await dbContext.BranchSettingsCache.AnyAsync(x => x.BranchId == branchId, cancellationToken);

        if (exists)
        {
            return;
        }

        dbContext.BranchSettingsCache.Add(new BranchSettingsCacheEntity
        {
            BranchId = branchId,
            BranchName = "ROS Main Outlet",
            Timezone = "Asia/Karachi",
            CurrencyCode = "PKR",
            TaxLabel = "Sales Tax",
            TaxPercentage = 17m,
            ServiceChargePercentage = 5m,
            SyncIntervalSeconds = 120,
            OfflineModeEnabled = true,
            LastUpdatedUtc = DateTime.UtcNow
        });

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
