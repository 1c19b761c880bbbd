/*
 * Immutable records bundling option lists and charge settings for creating a desktop order.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

/// <summary>
/// Each percent has its own enable flag, so a disabled charge can still hold a percent value.
/// </summary>
public sealed record DesktopCreateOrderContext(
    IReadOnlyList<DesktopTableOption> Tables,
    IReadOnlyList<DesktopWaiterOption> Waiters,
    IReadOnlyList<DesktopMenuItemOption> MenuItems,
    IReadOnlyList<DesktopOutOfStockMenuItemOption> OutOfStockMenuItems,
    bool IsTaxEnabled,
    decimal TaxPercent,
    bool IsServiceChargeEnabled,
    decimal ServiceChargePercent);

public sealed record DesktopWaiterOption(Guid Id, string Name);
