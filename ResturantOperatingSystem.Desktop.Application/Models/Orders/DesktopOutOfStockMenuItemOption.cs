/*
 * Immutable record describing an out-of-stock menu item with its price, availability status,
 * display label and ingredient shortages.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOutOfStockMenuItemOption(
    Guid Id,
    string Name,
    decimal Price,
    DesktopMenuAvailabilityStatus AvailabilityStatus,
    string AvailabilityLabel,
    IReadOnlyList<DesktopOutOfStockIngredientOption> Shortages);
