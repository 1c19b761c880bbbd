/*
 * Lists fifteen desktop permission areas; with no explicit values, Dashboard is 0 and Treasury 14.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

public enum DesktopPermissionArea
{
    Dashboard,
    Orders,
    Pos,
    Kds,
    Inventory,
    Purchasing,
    Menu,
    Customers,
    Expenses,
    Hr,
    Identity,
    Branches,
    Reporting,
    Accounting,
    Treasury
}
