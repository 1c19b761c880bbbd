/*
 * Holds one branch's data as a single immutable record: a branch identifier, two timestamps, a
 * flag for whether the snapshot is full, lists of removed record keys and lists of current rows
 * for each entity kind, plus a settings object. Removed keys and current rows sit in separate
 * lists, so one snapshot carries both removals and updates.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// Most deleted-key lists hold Guids, but purchase-order lines and goods-received-note lines use
/// long keys. Expense categories, shift method totals and waiters have rows but no deleted-key
/// list. Record equality compares list references, not list contents.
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
    // Not a positional parameter, so it stays out of the constructor and deconstruction; it is
    // null unless set through an initializer or a with expression. It still counts in record
    // equality.
    public DesktopPullMetadata? PullMetadata { get; init; }
}
