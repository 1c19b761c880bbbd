/*
 * Immutable record holding one goods received note for a branch; PurchaseOrderId may be null, so a
 * note can exist without a linked order.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchGoodsReceivedNoteSnapshot(
    Guid Id,
    Guid BranchId,
    string GrnNumber,
    Guid SupplierId,
    string SupplierName,
    Guid? PurchaseOrderId,
    DateTimeOffset ReceivedAtUtc,
    string Notes);
