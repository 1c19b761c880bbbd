/*
 * Immutable record for one purchase order line, keyed by a long Id and tied to its order through
 * PurchaseOrderId.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchPurchaseOrderLineSnapshot(
    long Id,
    Guid BranchId,
    Guid PurchaseOrderId,
    Guid StockItemId,
    string StockItemName,
    decimal Quantity,
    decimal UnitPrice,
    decimal QuantityReceived);
