/*
 * Immutable record linking a menu item to a quantity of a stock item, with non-nullable notes.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchRecipeLineSnapshot(
    Guid Id,
    Guid BranchId,
    Guid MenuItemId,
    Guid StockItemId,
    decimal Quantity,
    string Notes);
