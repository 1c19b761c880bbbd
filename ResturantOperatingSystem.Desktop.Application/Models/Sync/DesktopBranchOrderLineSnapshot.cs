/*
 * Immutable order line record; LineTotal is carried as given, not computed here from Quantity and
 * UnitPrice.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchOrderLineSnapshot(
    Guid Id,
    Guid OrderId,
    Guid MenuItemId,
    string MenuItemName,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    string Status);
