/*
 * Immutable record of a branch stock item; ReorderLevel is nullable, so it may be absent.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchStockItemSnapshot(
    Guid Id,
    Guid BranchId,
    string Name,
    string Code,
    string Uom,
    decimal? ReorderLevel,
    bool IsActive);
