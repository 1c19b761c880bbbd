/*
 * Snapshot of one goods-received-note line for a branch: stock item, quantity and unit cost.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchGoodsReceivedNoteLineSnapshot(
    long Id,
    Guid BranchId,
    Guid GoodsReceivedNoteId,
    Guid StockItemId,
    string StockItemName,
    decimal Quantity,
    decimal UnitCost);
