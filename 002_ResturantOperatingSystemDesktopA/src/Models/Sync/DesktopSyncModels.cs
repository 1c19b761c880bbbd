using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// Branch state pushed to a workstation in one pull. The Deleted*Ids lists carry removals
/// separately from the record lists, since a record list alone can only add or update rows.
/// Purchase order lines and goods received note lines are keyed by long, not Guid, so their delete
/// lists are typed long to match.
/// </summary>
public sealed record DesktopBranchSnapshot(
    Guid BranchId,
    DateTimeOffset ServerUtc,
    DateTimeOffset SnapshotUtc,
    bool IsFullSnapshot,
    IReadOnlyList<Guid> DeletedMenuCategoryIds,
    IReadOnlyList<Guid> DeletedMenuItemIds,
    IReadOnlyList<Guid> DeletedDiningTableIds,
    IReadOnlyList<Guid> DeletedOrderIds,
    IReadOnlyList<Guid> DeletedOrderLineIds,
    IReadOnlyList<Guid> DeletedOrderPaymentIds,
    IReadOnlyList<Guid> DeletedKdsTicketIds,
    IReadOnlyList<Guid> DeletedStockItemIds,
    IReadOnlyList<Guid> DeletedRecipeLineIds,
    IReadOnlyList<Guid> DeletedInventoryAdjustmentIds,
    IReadOnlyList<Guid> DeletedExpenseIds,
    IReadOnlyList<Guid> DeletedPosShiftDraftIds,
    IReadOnlyList<Guid> DeletedSupplierIds,
    IReadOnlyList<Guid> DeletedPurchaseOrderIds,
    IReadOnlyList<long> DeletedPurchaseOrderLineIds,
    IReadOnlyList<Guid> DeletedGoodsReceivedNoteIds,
    IReadOnlyList<long> DeletedGoodsReceivedNoteLineIds,
    IReadOnlyList<DesktopBranchMenuCategorySnapshot> MenuCategories,
    IReadOnlyList<DesktopBranchMenuItemSnapshot> MenuItems,
    IReadOnlyList<DesktopBranchTableSnapshot> DiningTables,
    IReadOnlyList<DesktopBranchOrderSnapshot> Orders,
    IReadOnlyList<DesktopBranchOrderLineSnapshot> OrderLines,
    IReadOnlyList<DesktopBranchOrderPaymentSnapshot> OrderPayments,
    IReadOnlyList<DesktopBranchKdsTicketSnapshot> KdsTickets,
    IReadOnlyList<DesktopBranchStockItemSnapshot> StockItems,
    IReadOnlyList<DesktopBranchRecipeLineSnapshot> RecipeLines,
    IReadOnlyList<DesktopBranchInventoryAdjustmentSnapshot> InventoryAdjustments,
    IReadOnlyList<DesktopBranchExpenseCategorySnapshot> ExpenseCategories,
    IReadOnlyList<DesktopBranchExpenseSnapshot> Expenses,
    IReadOnlyList<DesktopBranchPosShiftSnapshot> PosShiftDrafts,
    IReadOnlyList<DesktopBranchPosShiftMethodTotalSnapshot> PosShiftMethodTotals,
    IReadOnlyList<DesktopBranchWaiterSnapshot> Waiters,
    IReadOnlyList<DesktopBranchSupplierSnapshot> Suppliers,
    IReadOnlyList<DesktopBranchPurchaseOrderSnapshot> PurchaseOrders,
    IReadOnlyList<DesktopBranchPurchaseOrderLineSnapshot> PurchaseOrderLines,
    IReadOnlyList<DesktopBranchGoodsReceivedNoteSnapshot> GoodsReceivedNotes,
    IReadOnlyList<DesktopBranchGoodsReceivedNoteLineSnapshot> GoodsReceivedNoteLines,
    DesktopBranchSettingsSnapshot Settings)
{
    // Optional and settable only at initialisation, outside the positional constructor, so a
    // snapshot can be built or deserialised without pull information.
    public DesktopPullMetadata? PullMetadata { get; init; }
}

public sealed record DesktopBranchMenuCategorySnapshot(
    Guid Id,
    string Name,
    string? Description,
    int SortOrder,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchMenuItemSnapshot(
    Guid Id,
    Guid CategoryId,
    string Name,
    decimal Price,
    decimal CostPrice,
    decimal TaxRate,
    bool IsAvailable,
    int SortOrder,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchTableSnapshot(
    Guid Id,
    string Name,
    int Capacity,
    TableAreaType TableArea,
    bool IsActive,
    TableStatus Status,
    DateTimeOffset StatusChangedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Times are mixed: OrderedAt and the reservation bounds are DateTime without an offset, while
/// UpdatedAtUtc is a DateTimeOffset. GuestCount and DurationMinutes are nullable, but
/// ReservationStart and ReservationEnd are not.
/// </summary>
public sealed record DesktopBranchOrderSnapshot(
    Guid Id,
    Guid? DiningTableId,
    string OrderNumber,
    string CustomerName,
    DateTime OrderedAt,
    int? GuestCount,
    int? DurationMinutes,
    DateTime ReservationStart,
    DateTime ReservationEnd,
    OrderSource Source,
    OrderStatus Status,
    Guid? CashierId,
    Guid? WaiterId,
    string? Notes,
    decimal Subtotal,
    decimal TaxAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// ItemName and UnitPrice are held on the line as well as MenuItemId. KitchenStatus and
/// SentToKitchenAtUtc are both nullable.
/// </summary>
public sealed record DesktopBranchOrderLineSnapshot(
    Guid Id,
    Guid OrderId,
    Guid MenuItemId,
    string ItemName,
    decimal UnitPrice,
    int Quantity,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal LineTotal,
    string? Notes,
    string? ModifierSummary,
    KitchenTicketStatus? KitchenStatus,
    DateTimeOffset? SentToKitchenAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchOrderPaymentSnapshot(
    Guid Id,
    Guid OrderId,
    PaymentMethod Method,
    decimal Amount,
    string? ReferenceNumber,
    DateTime PaidAt,
    Guid RecordedByUserId,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchKdsTicketSnapshot(
    Guid Id,
    Guid OrderId,
    string ItemName,
    int Quantity,
    KitchenTicketStatus Status,
    string Notes,
    DateTimeOffset SentAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchStockItemSnapshot(
    Guid Id,
    Guid? LinkedMenuItemId,
    string Name,
    decimal AvailableQuantity,
    decimal MinimumThreshold,
    decimal UnitCost,
    StockMovementType Direction,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchRecipeLineSnapshot(
    Guid Id,
    Guid MenuItemId,
    Guid StockItemId,
    decimal Quantity,
    int SortOrder,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Has no UpdatedAtUtc, unlike most records here; AdjustedAtUtc is its only timestamp.
/// UnitCostSnapshot keeps the cost on the adjustment itself.
/// </summary>
public sealed record DesktopBranchInventoryAdjustmentSnapshot(
    Guid Id,
    Guid StockItemId,
    StockMovementType Type,
    decimal Quantity,
    decimal UnitCostSnapshot,
    string Reason,
    Guid AdjustedByUserId,
    DateTimeOffset AdjustedAtUtc);

public sealed record DesktopBranchExpenseCategorySnapshot(
    Guid Id,
    string Name,
    ExpenseCategoryKind Kind,
    int SortOrder,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// ExpenseKind is stored on the expense as well as ExpenseCategoryId.
/// </summary>
public sealed record DesktopBranchExpenseSnapshot(
    Guid Id,
    Guid ExpenseCategoryId,
    ExpenseCategoryKind ExpenseKind,
    string Description,
    decimal Amount,
    DateTime SpentAt,
    PaymentMethod PaymentMethod,
    string? PaymentReference,
    ExpensePaymentSource PaymentSource,
    Guid RecordedByUserId,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// ClosedAt, ClosedByUserId and CashCounted are all nullable, so the shape can hold a shift that
/// has not been closed.
/// </summary>
public sealed record DesktopBranchPosShiftSnapshot(
    Guid Id,
    DateTimeOffset OpenedAt,
    Guid OpenedByUserId,
    decimal OpeningCash,
    DateTimeOffset? ClosedAt,
    Guid? ClosedByUserId,
    decimal? CashCounted,
    string? Notes,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// One row per shift and payment method, linked by ShiftId.
/// </summary>
public sealed record DesktopBranchPosShiftMethodTotalSnapshot(
    Guid Id,
    Guid ShiftId,
    PaymentMethod Method,
    decimal Amount,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchWaiterSnapshot(
    Guid Id,
    string DisplayName,
    string EmployeeCode,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchSupplierSnapshot(
    Guid Id,
    string Name,
    string ContactPerson,
    string Phone,
    string? Email,
    string? Notes,
    bool IsActive,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchPurchaseOrderSnapshot(
    Guid Id,
    Guid SupplierId,
    string Reference,
    PurchaseOrderStatus Status,
    decimal SubtotalValue,
    decimal TaxAmount,
    decimal TotalValue,
    DateTime? ExpectedDeliveryDate,
    string? Notes,
    Guid AuthorizedByUserId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Keyed by a long Id, unlike the Guid keys of most records here; DeletedPurchaseOrderLineIds uses
/// the same long type.
/// </summary>
public sealed record DesktopBranchPurchaseOrderLineSnapshot(
    long Id,
    Guid PurchaseOrderId,
    string ItemName,
    decimal QuantityOrdered,
    decimal UnitCost,
    DateTimeOffset UpdatedAtUtc);

public sealed record DesktopBranchGoodsReceivedNoteSnapshot(
    Guid Id,
    Guid PurchaseOrderId,
    string Reference,
    DateTime ReceivedAt,
    Guid ReceivedByUserId,
    string? Notes,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// PurchaseOrderLineId and StockItemId are nullable, so a received line need not refer to an
/// ordered line or to a stock item. ItemName and UnitCost are carried on the line itself rather
/// than looked up.
/// </summary>
public sealed record DesktopBranchGoodsReceivedNoteLineSnapshot(
    long Id,
    Guid GoodsReceivedNoteId,
    long? PurchaseOrderLineId,
    Guid? StockItemId,
    string ItemName,
    decimal QuantityReceived,
    decimal UnitCost,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Settings arrive as a single record rather than a list. There is no delete list for them.
/// </summary>
public sealed record DesktopBranchSettingsSnapshot(
    string RestaurantName,
    string BranchName,
    int KdsAlertMinutes,
    decimal TaxPercent,
    string CurrencyCode,
    bool AllowNegativeInventory,
    DateTimeOffset UpdatedAtUtc);
