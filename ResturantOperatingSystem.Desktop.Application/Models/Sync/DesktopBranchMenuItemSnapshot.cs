/*
 * Immutable record holding one menu item's category link, price, estimated cost, tax and
 * service-charge flags, and image URL.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchMenuItemSnapshot(
    Guid Id,
    Guid CategoryId,
    string Name,
    string Code,
    decimal Price,
    decimal EstimatedCost,
    bool IsTaxable,
    bool IsServiceChargeApplicable,
    bool IsActive,
    string ImageUrl);
