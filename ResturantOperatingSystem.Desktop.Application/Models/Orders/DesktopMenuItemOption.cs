/*
 * Describes one orderable menu item with its category, sort order, price and tax and
 * service-charge flags.
 */
using System;

namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopMenuItemOption(
    Guid Id,
    string Name,
    Guid CategoryId,
    string CategoryName,
    int CategorySortOrder,
    string Code,
    decimal Price,
    bool IsTaxable,
    bool IsServiceChargeApplicable);
