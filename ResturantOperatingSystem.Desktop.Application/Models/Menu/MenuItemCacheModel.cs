/*
 * Immutable record for a menu item: ids, name, code, price, tax, service-charge, active flags and
 * image URL.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Menu;

public sealed record MenuItemCacheModel(
    Guid Id,
    Guid CategoryId,
    string Name,
    string Code,
    decimal Price,
    bool IsTaxable,
    bool IsServiceChargeApplicable,
    bool IsActive,
    string ImageUrl);
