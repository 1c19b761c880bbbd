/*
 * Holds a stock item's required, available and shortfall quantities under one unit of measure.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOutOfStockIngredientOption(
    string StockItemName,
    string Uom,
    decimal RequiredQuantity,
    decimal AvailableQuantity,
    decimal ShortfallQuantity);
