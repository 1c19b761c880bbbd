/*
 * Immutable record holding one order line's menu item, status, quantity, unit price and line
 * total.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOrderDetailsLineItem(
    Guid LineId,
    Guid MenuItemId,
    string MenuItemName,
    string Status,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal);
