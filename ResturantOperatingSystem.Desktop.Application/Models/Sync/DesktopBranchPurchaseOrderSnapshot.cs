/*
 * Immutable record for a branch purchase order; Status is held as a raw int rather than an enum.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchPurchaseOrderSnapshot(
    Guid Id,
    Guid BranchId,
    string PoNumber,
    Guid SupplierId,
    string SupplierName,
    DateTimeOffset OrderDateUtc,
    int Status,
    string Notes);
