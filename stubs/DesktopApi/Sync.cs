// Stand-in for the branch server's sync and menu logic (part of stubs/DesktopApi): applies the
// operations the desktop pushes to the in-memory store, once per operation id, and builds the
// branch snapshot the desktop pulls (everything, or the changes and deletions since a checkpoint).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopApi;

public sealed record SyncOperation(
    Guid OperationId, Guid BranchId, string Module, string EntityType, Guid EntityId, string Operation,
    string? Payload, DateTimeOffset OccurredUtc, string? ClientVersion);

public sealed record PushResult(Guid OperationId, bool Accepted, bool Duplicate, bool Conflict, string? Error, bool RetryableFailure, string? Message);

/// <summary>An operation that can't be applied to the store as it stands.</summary>
public sealed class SyncConflictException(string message) : Exception(message);

public sealed partial class Store
{
    private static readonly string[] OrderStatuses = ["Placed", "SentToKitchen", "InProgress", "Ready", "PartiallyFulfilled", "Completed", "Cancelled"];
    private static readonly string[] PaymentStatuses = ["Unpaid", "AwaitingPayment", "Processing", "Paid", "Failed", "Refunded", "PartiallyPaid"];

    private readonly Dictionary<Guid, PushResult> _appliedOperations = new();
    private long _nextMethodTotalId = 1;

    public (IReadOnlyList<MenuCategoryRow> Categories, IReadOnlyList<MenuItemRow> Items) Menu(Guid branchId)
    {
        lock (_gate)
        {
            return (MenuCategories.Rows(branchId).OrderBy(x => x.SortOrder).ToList(), MenuItems.Rows(branchId).ToList());
        }
    }

    /// <summary>Applies each operation in order; an operation id seen before returns its stored result.</summary>
    public IReadOnlyList<PushResult> Push(AccessGrant grant, IReadOnlyList<SyncOperation> operations)
    {
        lock (_gate)
        {
            var results = new List<PushResult>();
            foreach (var op in operations)
            {
                if (_appliedOperations.TryGetValue(op.OperationId, out var earlier))
                {
                    results.Add(earlier with { Duplicate = true });
                    continue;
                }

                PushResult result;
                try
                {
                    if (!IsAssigned(grant.UserId, op.BranchId))
                    {
                        throw new SyncConflictException("Branch mismatch: the operation is for a branch the user is not assigned to.");
                    }

                    Apply(op, new Payload(op.Payload), DateTimeOffset.UtcNow);
                    result = new PushResult(op.OperationId, true, false, false, null, false, null);
                }
                catch (Exception ex) when (ex is SyncConflictException or JsonException)
                {
                    result = new PushResult(op.OperationId, false, false, true, ex.Message, false, ex.Message);
                }
                catch (Exception ex)
                {
                    // Not remembered: the desktop retries it later.
                    results.Add(new PushResult(op.OperationId, false, false, false, "Server error: " + ex.Message, true, ex.Message));
                    continue;
                }

                _appliedOperations[op.OperationId] = result;
                results.Add(result);
            }

            return results;
        }
    }

    private void Apply(SyncOperation op, Payload p, DateTimeOffset now)
    {
        var b = op.BranchId;
        switch ($"{op.Module}/{op.EntityType}/{op.Operation}".ToLowerInvariant())
        {
            case "orders/order/create":
                CreateOrder(b, op, p, now);
                break;
            case "orders/order/assign_waiter":
            {
                var order = RequireOrder(b, p.Id("OrderId"));
                var waiterId = p.Guid("WaiterId");
                var waiterName = p.Str("WaiterName") ?? (waiterId is null ? null : Waiters.Find(b, waiterId.Value)?.Name);
                Orders.Put(b, order with { WaiterId = waiterId, WaiterName = waiterName }, now);
                break;
            }
            case "orders/order/send_to_kitchen":
            case "orders/order/update_status":
            case "orders/order/cancel":
            case "kds/order/update_order_stage":
            {
                var orderId = p.Id("OrderId");
                SetOrderStatus(b, orderId, p.Str("Status") ?? "", now);
                // The kitchen stage moves the order's lines too; the desktop's KDS columns follow them.
                // Lines only move forward (Pending, InProgress, Ready, Served); cancelled ones stay.
                string[] stages = ["Pending", "InProgress", "Ready", "Served"];
                var target = Array.IndexOf(stages, RequireOrder(b, orderId).Status == "Completed" ? "Served" : RequireOrder(b, orderId).Status);
                foreach (var line in OrderLines.Rows(b).Where(x => x.OrderId == orderId && Array.IndexOf(stages, x.Status) is >= 0 and var at && at < target).ToList())
                {
                    OrderLines.Put(b, line with { Status = stages[target] }, now);
                }

                break;
            }
            case "orders/order/update_payment_status":
            {
                var order = RequireOrder(b, p.Id("OrderId"));
                var status = PaymentStatuses.FirstOrDefault(x => x.Equals(p.Str("PaymentStatus"), StringComparison.OrdinalIgnoreCase))
                             ?? throw new SyncConflictException($"Unknown payment status '{p.Str("PaymentStatus")}'.");
                Orders.Put(b, order with { PaymentStatus = status }, now);
                break;
            }
            case "pos/payment/add":
            {
                var order = RequireOrder(b, p.Id("orderId"));
                var id = p.Id("paymentId");
                RequireNew(OrderPayments.Exists(id), "Payment", id);
                OrderPayments.Put(b, new PaymentRow(id, b, order.Id, p.Dec("amount") ?? 0m, p.Str("method") ?? "Cash", p.Time("paidAtUtc") ?? op.OccurredUtc), now);
                break;
            }
            case "pos/shift_close/shift_start":
            {
                var id = p.Id("Id");
                RequireNew(PosShiftDrafts.Exists(id), "Shift close", id);
                var start = p.Time("ShiftStartUtc") ?? throw new SyncConflictException("ShiftStartUtc is missing.");
                var shift = new ShiftRow(id, b, p.Date("CloseDateUtc") ?? DateOnly.FromDateTime(start.UtcDateTime), p.Str("ShiftCode") ?? "",
                    p.Str("ShiftName") ?? "", start, p.Time("ShiftEndUtc") ?? start.AddHours(24), p.Time("OpenedAtUtc") ?? op.OccurredUtc,
                    p.Guid("OpenedByUserId"), p.Str("OpenedByUserName") ?? "", null, null, "", p.Dec("OpeningFloat") ?? 0m, 0m, null, null,
                    0, 0m, p.Str("Notes") ?? "", false, now);
                PosShiftDrafts.Put(b, WithTotals(shift).Shift, now);
                break;
            }
            case "pos/shift_close/shift_save":
            {
                var shift = RequireOpenShift(b, p.Id("Id"));
                shift = shift with { OpeningFloat = p.Dec("OpeningFloat") ?? shift.OpeningFloat, CountedCash = p.Dec("CountedCash"), Notes = p.Str("Notes") ?? "", UpdatedUtc = now };
                PosShiftDrafts.Put(b, WithTotals(shift).Shift, now);
                break;
            }
            case "pos/shift_close/shift_finalize":
            {
                var shift = RequireOpenShift(b, p.Id("Id"));
                var counted = p.Dec("CountedCash") ?? shift.CountedCash ?? throw new SyncConflictException("Counted cash is required before finalizing.");
                shift = shift with
                {
                    CountedCash = counted, Notes = p.Str("Notes") ?? shift.Notes, ClosedAtUtc = p.Time("ClosedAtUtc") ?? now,
                    ClosedByUserId = p.Guid("ClosedByUserId"), ClosedByUserName = p.Str("ClosedByUserName") ?? "", IsFinalized = true, UpdatedUtc = now
                };
                var (finalized, byMethod) = WithTotals(shift);
                PosShiftDrafts.Put(b, finalized, now);
                foreach (var old in PosShiftMethodTotals.Rows(b).Where(x => x.ShiftCloseId == shift.Id).ToList())
                {
                    PosShiftMethodTotals.Remove(b, old.Id, now);
                }

                foreach (var (method, count, amount) in byMethod)
                {
                    PosShiftMethodTotals.Put(b, new ShiftMethodTotalRow(_nextMethodTotalId++, b, shift.Id, method, count, amount), now);
                }

                break;
            }
            case "menu/menu_category/category_create":
            {
                var id = p.Id("id");
                RequireNew(MenuCategories.Exists(id), "Menu category", id);
                MenuCategories.Put(b, new MenuCategoryRow(id, RequireName(p), p.Int("sortOrder") ?? 0, p.Bool("isActive") ?? true), now);
                break;
            }
            case "menu/menu_category/category_update":
            {
                var c = MenuCategories.Find(b, p.Id("id")) ?? throw NotFound("Menu category", p.Id("id"));
                MenuCategories.Put(b, c with { Name = p.Str("name") ?? c.Name, SortOrder = p.Int("sortOrder") ?? c.SortOrder, IsActive = p.Bool("isActive") ?? c.IsActive }, now);
                break;
            }
            case "menu/menu_category/category_delete":
            {
                var c = MenuCategories.Find(b, p.Id("_id")) ?? throw NotFound("Menu category", p.Id("_id"));
                var items = MenuItems.Rows(b).Where(x => x.CategoryId == c.Id).ToList();
                if (items.Count > 0 && p.Bool("deleteMenuItems") != true)
                {
                    throw new SyncConflictException($"Category contains {items.Count} menu item(s).");
                }

                items.ForEach(x => DeleteMenuItem(b, x.Id, now));
                MenuCategories.Remove(b, c.Id, now);
                break;
            }
            case "menu/menu_item/item_create":
            {
                var id = p.Id("id");
                RequireNew(MenuItems.Exists(id), "Menu item", id);
                var name = RequireName(p);
                var categoryId = EnsureCategory(b, p, now);
                MenuItems.Put(b, new MenuItemRow(id, categoryId, name, p.Str("code") ?? "", p.Dec("price") ?? 0m, 0m,
                    p.Bool("isTaxable") ?? true, p.Bool("isServiceChargeApplicable") ?? true, p.Bool("isActive") ?? true,
                    ImageUrl(p.Str("imageBase64"), p.Str("imageContentType")) ?? ""), now);
                break;
            }
            case "menu/menu_item/item_update":
            {
                var item = MenuItems.Find(b, p.Id("id")) ?? throw NotFound("Menu item", p.Id("id"));
                var categoryId = EnsureCategory(b, p, now);
                var imageUrl = p.Bool("removeImage") == true ? "" : ImageUrl(p.Str("imageData"), p.Str("imageContentType")) ?? item.ImageUrl;
                MenuItems.Put(b, item with
                {
                    CategoryId = categoryId, Name = p.Str("name") ?? item.Name, Code = p.Str("code") ?? item.Code, Price = p.Dec("price") ?? item.Price,
                    IsTaxable = p.Bool("isTaxable") ?? item.IsTaxable, IsServiceChargeApplicable = p.Bool("isServiceChargeApplicable") ?? item.IsServiceChargeApplicable,
                    IsActive = p.Bool("isActive") ?? item.IsActive, ImageUrl = imageUrl
                }, now);
                break;
            }
            case "menu/menu_item/create":
            {
                var id = p.Id("Id");
                RequireNew(MenuItems.Exists(id), "Menu item", id);
                var name = RequireName(p);
                var categoryName = p.Str("CategoryName")?.Trim();
                if (string.IsNullOrEmpty(categoryName))
                {
                    throw new SyncConflictException("CategoryName is missing.");
                }

                var category = MenuCategories.Rows(b).FirstOrDefault(x => x.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
                if (category is null)
                {
                    category = new MenuCategoryRow(Guid.NewGuid(), categoryName, MenuCategories.Rows(b).Select(x => x.SortOrder).DefaultIfEmpty().Max() + 1, true);
                    MenuCategories.Put(b, category, now);
                }

                MenuItems.Put(b, new MenuItemRow(id, category.Id, name, p.Str("Code") ?? "", p.Dec("Price") ?? 0m, 0m,
                    p.Bool("IsTaxable") ?? true, p.Bool("IsServiceChargeApplicable") ?? true, p.Bool("IsActive") ?? true, ""), now);
                break;
            }
            case "menu/menu_item/update_price":
            {
                var item = MenuItems.Find(b, p.Id("Id")) ?? throw NotFound("Menu item", p.Id("Id"));
                MenuItems.Put(b, item with { Price = p.Dec("Price") ?? throw new SyncConflictException("Price is missing.") }, now);
                break;
            }
            case "menu/menu_item/toggle_active":
            {
                var item = MenuItems.Find(b, p.Id("Id")) ?? throw NotFound("Menu item", p.Id("Id"));
                MenuItems.Put(b, item with { IsActive = p.Bool("IsActive") ?? !item.IsActive }, now);
                break;
            }
            case "inventory/stock_item/stock_item_create":
            {
                var id = p.Id("id");
                RequireNew(StockItems.Exists(id), "Stock item", id);
                StockItems.Put(b, new StockItemRow(id, b, RequireName(p), p.Str("code") ?? "", p.Str("uom") ?? "Piece", p.Dec("reorderLevel"), p.Bool("isActive") ?? true), now);
                break;
            }
            case "inventory/stock_item/stock_item_update":
            {
                var s = StockItems.Find(b, p.Id("id")) ?? throw NotFound("Stock item", p.Id("id"));
                StockItems.Put(b, s with
                {
                    Name = p.Str("name") ?? s.Name, Code = p.Str("code") ?? s.Code, Uom = p.Str("uom") ?? s.Uom,
                    ReorderLevel = p.Dec("reorderLevel"), IsActive = p.Bool("isActive") ?? s.IsActive
                }, now);
                break;
            }
            case "inventory/stock_item/stock_item_delete":
                StockItems.Remove(b, (StockItems.Find(b, p.Id("id")) ?? throw NotFound("Stock item", p.Id("id"))).Id, now);
                break;
            case "inventory/wastage/wastage":
            {
                var id = p.Id("id");
                var stock = RequireStock(b, p.Id("stockItemId"));
                RequireNew(InventoryAdjustments.Exists(id), "Adjustment", id);
                InventoryAdjustments.Put(b, new AdjustmentRow(id, b, stock.Id, -Math.Abs(p.Dec("quantity") ?? 0m), "Wastage", null, "WST", id, p.Str("notes"), p.Time("createdUtc") ?? op.OccurredUtc), now);
                break;
            }
            case "inventory/adjustment/adjust":
            {
                var id = p.Id("id");
                var stock = RequireStock(b, p.Id("stockItemId"));
                RequireNew(InventoryAdjustments.Exists(id), "Adjustment", id);
                InventoryAdjustments.Put(b, new AdjustmentRow(id, b, stock.Id, p.Dec("quantity") ?? 0m, "Adjustment", p.Dec("unitCost"), "ADJ", id, p.Str("notes"), p.Time("atUtc") ?? op.OccurredUtc), now);
                break;
            }
            case "inventory/transfer/transfer":
            {
                var transferId = p.Id("transferId");
                var from = p.Guid("fromBranchId") ?? b;
                var to = p.Id("toBranchId");
                if (from != b || !_branches.ContainsKey(to))
                {
                    throw new SyncConflictException("Transfer branches are not valid for this session.");
                }

                var stock = RequireStock(b, p.Id("stockItemId"));
                var toStock = StockItems.Rows(to).FirstOrDefault(x => x.Code == stock.Code)
                              ?? throw new SyncConflictException($"{_branches[to]} has no stock item with code '{stock.Code}'.");
                var quantity = Math.Abs(p.Dec("quantity") ?? 0m);
                var outId = p.Id("outboundAdjustmentId");
                var inId = p.Id("inboundAdjustmentId");
                RequireNew(InventoryAdjustments.Exists(outId) || InventoryAdjustments.Exists(inId), "Adjustment", outId);
                var at = p.Time("createdUtc") ?? op.OccurredUtc;
                InventoryAdjustments.Put(from, new AdjustmentRow(outId, from, stock.Id, -quantity, "TransferOut", p.Dec("unitCost"), "XFER", transferId, p.Str("notes"), at), now);
                InventoryAdjustments.Put(to, new AdjustmentRow(inId, to, toStock.Id, quantity, "TransferIn", p.Dec("unitCost"), "XFER", transferId, p.Str("notes"), at), now);
                break;
            }
            case "expenses/expense_category/category_create":
            {
                var id = p.Id("id");
                RequireNew(ExpenseCategories.Exists(id), "Expense category", id);
                ExpenseCategories.Put(b, new ExpenseCategoryRow(id, b, RequireName(p), p.Bool("isActive") ?? true), now);
                break;
            }
            case "expenses/expense_category/category_update":
            {
                var c = ExpenseCategories.Find(b, p.Id("id")) ?? throw NotFound("Expense category", p.Id("id"));
                ExpenseCategories.Put(b, c with { Name = p.Str("name") ?? c.Name, IsActive = p.Bool("isActive") ?? c.IsActive }, now);
                break;
            }
            case "expenses/expense_category/category_delete":
                // Pulls have no delete list for expense categories: the row goes, and a full pull drops it.
                ExpenseCategories.Remove(b, (ExpenseCategories.Find(b, p.Id("id")) ?? throw NotFound("Expense category", p.Id("id"))).Id, now);
                break;
            case "expenses/expense/expense_create":
            {
                var id = p.Id("id");
                RequireNew(Expenses.Exists(id), "Expense", id);
                Expenses.Put(b, new ExpenseRow(id, b, p.Str("categoryName"), p.Dec("amount") ?? 0m, p.Str("notes"), p.Time("expenseDateUtc") ?? op.OccurredUtc), now);
                break;
            }
            case "suppliers/supplier/create":
            {
                var id = p.Id("id");
                RequireNew(Suppliers.Exists(id), "Supplier", id);
                Suppliers.Put(b, new SupplierRow(id, b, RequireName(p), p.Str("phone") ?? "", p.Str("email") ?? "", p.Str("address") ?? "", p.Str("taxRegistrationNo") ?? "", p.Bool("isActive") ?? true), now);
                break;
            }
            case "suppliers/supplier/update":
            {
                var s = Suppliers.Find(b, p.Id("id")) ?? throw NotFound("Supplier", p.Id("id"));
                Suppliers.Put(b, s with
                {
                    Name = p.Str("name") ?? s.Name, Phone = p.Str("phone") ?? "", Email = p.Str("email") ?? "", Address = p.Str("address") ?? "",
                    TaxRegistrationNo = p.Str("taxRegistrationNo") ?? "", IsActive = p.Bool("isActive") ?? s.IsActive
                }, now);
                break;
            }
            case "suppliers/supplier/delete":
                Suppliers.Remove(b, (Suppliers.Find(b, p.Id("id")) ?? throw NotFound("Supplier", p.Id("id"))).Id, now);
                break;
            default:
                throw new SyncConflictException($"Unsupported operation {op.Module}/{op.EntityType}/{op.Operation}.");
        }
    }

    private void CreateOrder(Guid b, SyncOperation op, Payload p, DateTimeOffset now)
    {
        var id = p.Guid("Id") ?? op.EntityId;
        RequireNew(Orders.Exists(id), "Order", id);
        var lines = new List<OrderLineRow>();
        foreach (var line in p.Objects("Lines"))
        {
            var menuItemId = line.Id("MenuItemId");
            var item = MenuItems.Find(b, menuItemId) ?? throw NotFound("Menu item", menuItemId);
            var lineId = line.Guid("LineId") is { } g && g != Guid.Empty ? g : Guid.NewGuid();
            var quantity = line.Dec("Quantity") ?? 0m;
            var unitPrice = line.Dec("UnitPrice") ?? item.Price;
            lines.Add(new OrderLineRow(lineId, id, item.Id, item.Name, quantity, unitPrice, Math.Round(quantity * unitPrice, 2), line.Str("Status") ?? "Pending"));
        }

        var tableId = p.Guid("TableId");
        var order = new OrderRow(id, b, p.Str("OrderNumber") ?? "", p.Str("KotNumber"), p.Str("CustomerName"), p.Str("CustomerContact"),
            (p.Str("ServiceMode") ?? "dinein").ToLowerInvariant(), tableId, p.Str("TableName") ?? (tableId is null ? null : DiningTables.Find(b, tableId.Value)?.Name),
            p.Guid("WaiterId"), p.Str("WaiterName"), p.Str("Notes"), OrderStatuses.FirstOrDefault(x => x.Equals(p.Str("Status"), StringComparison.OrdinalIgnoreCase)) ?? "Placed",
            p.Dec("SubtotalAmount") ?? 0m, p.Dec("DiscountAmount") ?? 0m, p.Dec("TaxAmount") ?? 0m, p.Dec("ServiceChargeAmount") ?? 0m,
            p.Dec("TotalAmount") ?? 0m, p.Time("CreatedUtc") ?? op.OccurredUtc);
        Orders.Put(b, order, now);
        lines.ForEach(x => OrderLines.Put(b, x, now));
    }

    /// <summary>Completed and cancelled orders are closed; anything else may take any known status.</summary>
    private void SetOrderStatus(Guid b, Guid orderId, string status, DateTimeOffset now)
    {
        var order = RequireOrder(b, orderId);
        var target = OrderStatuses.FirstOrDefault(x => x.Equals(status, StringComparison.OrdinalIgnoreCase))
                     ?? throw new SyncConflictException($"Unknown order status '{status}'.");
        if (order.Status is "Completed" or "Cancelled" && order.Status != target)
        {
            throw new SyncConflictException($"Order {order.OrderNumber} is {order.Status} and can't become {target}.");
        }

        Orders.Put(b, order with { Status = target }, now);
    }

    /// <summary>Totals of the branch's payments in [ShiftStartUtc, ShiftEndUtc); cash is the expected cash.</summary>
    private (ShiftRow Shift, List<(string Method, int Count, decimal Amount)> ByMethod) WithTotals(ShiftRow shift)
    {
        var byMethod = OrderPayments.Rows(shift.BranchId)
            .Where(x => x.PaidAtUtc >= shift.ShiftStartUtc && x.PaidAtUtc < shift.ShiftEndUtc)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Method) ? "Cash" : x.Method, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Method: g.Key, Count: g.Count(), Amount: g.Sum(x => x.Amount)))
            .OrderBy(x => x.Method, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var cash = byMethod.Where(x => x.Method.Equals("Cash", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        return (shift with
        {
            ExpectedCash = cash, TotalPayments = byMethod.Sum(x => x.Amount), TotalTransactions = byMethod.Sum(x => x.Count),
            CashOverShort = shift.CountedCash - cash
        }, byMethod);
    }

    private Guid EnsureCategory(Guid b, Payload p, DateTimeOffset now)
    {
        var id = p.Id("categoryId");
        if (MenuCategories.Find(b, id) is null)
        {
            RequireNew(MenuCategories.Exists(id), "Menu category", id);
            MenuCategories.Put(b, new MenuCategoryRow(id, p.Str("categoryName") ?? "Uncategorised", p.Int("categorySortOrder") ?? 0, p.Bool("categoryIsActive") ?? true), now);
        }

        return id;
    }

    private void DeleteMenuItem(Guid b, Guid itemId, DateTimeOffset now)
    {
        foreach (var line in RecipeLines.Rows(b).Where(x => x.MenuItemId == itemId).ToList())
        {
            RecipeLines.Remove(b, line.Id, now);
        }

        MenuItems.Remove(b, itemId, now);
    }

    private static string? ImageUrl(string? base64, string? contentType)
        => string.IsNullOrWhiteSpace(base64) ? null : $"data:{(string.IsNullOrWhiteSpace(contentType) ? "image/png" : contentType)};base64,{base64}";

    private OrderRow RequireOrder(Guid b, Guid id) => Orders.Find(b, id) ?? throw NotFound("Order", id);

    private StockItemRow RequireStock(Guid b, Guid id) => StockItems.Find(b, id) ?? throw NotFound("Stock item", id);

    private ShiftRow RequireOpenShift(Guid b, Guid id)
    {
        var shift = PosShiftDrafts.Find(b, id) ?? throw NotFound("Shift close", id);
        return shift.IsFinalized ? throw new SyncConflictException("Finalized closes cannot be edited.") : shift;
    }

    private static string RequireName(Payload p)
        => p.Str("name") is { } name && !string.IsNullOrWhiteSpace(name) ? name.Trim() : throw new SyncConflictException("Name is missing.");

    private static void RequireNew(bool exists, string what, Guid id)
    {
        if (exists)
        {
            throw new SyncConflictException($"{what} {id} already exists.");
        }
    }

    private static SyncConflictException NotFound(string what, Guid id) => new($"{what} {id} was not found in this branch.");

    /// <summary>The branch snapshot: everything when since is null, else what changed or went at or after since.</summary>
    public JsonObject Pull(Guid branchId, DateTimeOffset? since)
    {
        lock (_gate)
        {
            var snapshotUtc = DateTimeOffset.UtcNow;
            if (since > snapshotUtc)
            {
                since = null;
            }

            var body = new JsonObject
            {
                ["branchId"] = branchId,
                ["serverUtc"] = snapshotUtc,
                ["snapshotUtc"] = snapshotUtc,
                ["isFullSnapshot"] = since is null,
            };
            var counts = new JsonObject();
            int deletedCount = 0, changedCount = 0;
            void Deleted<TKey>(string name, List<TKey> ids)
            {
                body[name] = JsonSerializer.SerializeToNode(ids, JsonOptions);
                deletedCount += ids.Count;
            }

            void Changed<TRow>(string name, List<TRow> rows)
            {
                body[name] = JsonSerializer.SerializeToNode(rows, JsonOptions);
                counts[name + "Count"] = rows.Count;
                changedCount += rows.Count;
            }

            Deleted("deletedMenuCategoryIds", MenuCategories.DeletedSince(branchId, since));
            Deleted("deletedMenuItemIds", MenuItems.DeletedSince(branchId, since));
            Deleted("deletedDiningTableIds", DiningTables.DeletedSince(branchId, since));
            Deleted("deletedOrderIds", Orders.DeletedSince(branchId, since));
            Deleted("deletedOrderLineIds", OrderLines.DeletedSince(branchId, since));
            Deleted("deletedOrderPaymentIds", OrderPayments.DeletedSince(branchId, since));
            Deleted("deletedKdsTicketIds", KdsTickets.DeletedSince(branchId, since));
            Deleted("deletedStockItemIds", StockItems.DeletedSince(branchId, since));
            Deleted("deletedRecipeLineIds", RecipeLines.DeletedSince(branchId, since));
            Deleted("deletedInventoryAdjustmentIds", InventoryAdjustments.DeletedSince(branchId, since));
            Deleted("deletedExpenseIds", Expenses.DeletedSince(branchId, since));
            Deleted("deletedPosShiftDraftIds", PosShiftDrafts.DeletedSince(branchId, since));
            Deleted("deletedSupplierIds", Suppliers.DeletedSince(branchId, since));
            Deleted("deletedPurchaseOrderIds", PurchaseOrders.DeletedSince(branchId, since));
            Deleted("deletedPurchaseOrderLineIds", PurchaseOrderLines.DeletedSince(branchId, since));
            Deleted("deletedGoodsReceivedNoteIds", GoodsReceivedNotes.DeletedSince(branchId, since));
            Deleted("deletedGoodsReceivedNoteLineIds", GoodsReceivedNoteLines.DeletedSince(branchId, since));
            Changed("menuCategories", MenuCategories.ChangedSince(branchId, since));
            Changed("menuItems", MenuItems.ChangedSince(branchId, since));
            Changed("diningTables", DiningTables.ChangedSince(branchId, since));
            Changed("orders", Orders.ChangedSince(branchId, since));
            Changed("orderLines", OrderLines.ChangedSince(branchId, since));
            Changed("orderPayments", OrderPayments.ChangedSince(branchId, since));
            Changed("kdsTickets", KdsTickets.ChangedSince(branchId, since));
            Changed("stockItems", StockItems.ChangedSince(branchId, since));
            Changed("recipeLines", RecipeLines.ChangedSince(branchId, since));
            Changed("inventoryAdjustments", InventoryAdjustments.ChangedSince(branchId, since));
            Changed("expenseCategories", ExpenseCategories.ChangedSince(branchId, since));
            Changed("expenses", Expenses.ChangedSince(branchId, since));
            Changed("posShiftDrafts", PosShiftDrafts.ChangedSince(branchId, since));
            Changed("posShiftMethodTotals", PosShiftMethodTotals.ChangedSince(branchId, since));
            Changed("waiters", Waiters.ChangedSince(branchId, since));
            Changed("suppliers", Suppliers.ChangedSince(branchId, since));
            Changed("purchaseOrders", PurchaseOrders.ChangedSince(branchId, since));
            Changed("purchaseOrderLines", PurchaseOrderLines.ChangedSince(branchId, since));
            Changed("goodsReceivedNotes", GoodsReceivedNotes.ChangedSince(branchId, since));
            Changed("goodsReceivedNoteLines", GoodsReceivedNoteLines.ChangedSince(branchId, since));
            body["settings"] = JsonSerializer.SerializeToNode(_settings[branchId], JsonOptions);
            counts["totalDeletedCount"] = deletedCount;
            counts["totalChangedCount"] = changedCount;
            body["pullMetadata"] = counts;
            return body;
        }
    }

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// A pushed payload, read by property name without regard to case or underscores, since the
/// desktop writes PascalCase, camelCase and snake_case ("ReorderLevel", "reorder_level", "_id").
/// </summary>
public sealed class Payload
{
    private readonly Dictionary<string, JsonNode?> _values = new();

    public Payload(string? json)
        : this(JsonNode.Parse(json ?? "{}") as JsonObject ?? throw new SyncConflictException("Payload is not a JSON object."))
    {
    }

    private Payload(JsonObject obj)
    {
        foreach (var (name, value) in obj)
        {
            _values.TryAdd(Normalize(name), value);
        }
    }

    private static string Normalize(string name) => name.Replace("_", "").ToLowerInvariant();

    private JsonValue? Value(string name) => _values.TryGetValue(Normalize(name), out var node) ? node as JsonValue : null;

    public string? Str(string name)
        => Value(name) is { } v ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()) : null;

    public Guid? Guid(string name) => System.Guid.TryParse(Str(name), out var g) ? g : null;

    public Guid Id(string name) => Guid(name) ?? throw new SyncConflictException($"{name.TrimStart('_')} is missing.");

    public decimal? Dec(string name) => decimal.TryParse(Str(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public int? Int(string name) => Dec(name) is { } d ? (int)d : null;

    public bool? Bool(string name) => Value(name) is { } v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    public DateTimeOffset? Time(string name)
        => DateTimeOffset.TryParse(Str(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public DateOnly? Date(string name)
        => DateOnly.TryParseExact(Str(name), "yyyy-MM-dd", out var d) ? d : Time(name) is { } t ? DateOnly.FromDateTime(t.UtcDateTime) : null;

    public IEnumerable<Payload> Objects(string name)
        => _values.TryGetValue(Normalize(name), out var node) && node is JsonArray array ? array.OfType<JsonObject>().Select(x => new Payload(x)) : [];
}
