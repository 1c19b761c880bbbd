/*
 * Input for one order line: the chosen menu item, its quantity and unit price.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOrderLineInput(
    Guid MenuItemId,
    string MenuItemName,
    decimal Quantity,
    decimal UnitPrice);
