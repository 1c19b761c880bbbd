/*
 * Immutable record of one branch stock adjustment, where the type is a plain string and the unit
 * cost and source are optional.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchInventoryAdjustmentSnapshot(
    Guid Id,
    Guid BranchId,
    Guid StockItemId,
    decimal Quantity,
    string Type,
    decimal? UnitCost,
    string? SourceType,
    Guid? SourceId,
    string? Notes,
    DateTimeOffset OccurredAtUtc);
