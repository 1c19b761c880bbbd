/*
 * One menu item on an order with quantity, unit price and its own status, which starts at Pending.
 */
using ResturantOperatingSystem.Domain.Common;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class RestaurantOrderLine : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid OrderId { get; set; }

    public Guid MenuItemId { get; set; }

    public decimal Quantity { get; set; }

    /// <summary>
    /// The price per unit is held on the line itself, apart from the menu item.
    /// </summary>
    public decimal UnitPrice { get; set; }

    public OrderLineStatus Status { get; set; } = OrderLineStatus.Pending;

    public RestaurantOrder Order { get; set; } = null!;
    public MenuItem MenuItem { get; set; } = null!;
}
