/*
 * A branch-scoped order with optional table, customer and waiter links, its lines, money totals
 * and separate order and payment statuses.
 */
using ResturantOperatingSystem.Domain.Common;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class RestaurantOrder : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid? TableId { get; set; }

    public required string OrderNumber { get; set; }

    public string? KotNumber { get; set; }

    public DateTimeOffset OrderDateUtc { get; set; }

    /// <summary>
    /// Fulfilment progress starts at Placed, while payment progress is tracked separately in
    /// PaymentStatus, which starts Unpaid.
    /// </summary>
    public OrderStatus Status { get; set; } = OrderStatus.Placed;

    public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Unpaid;

    public decimal SubtotalAmount { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal ServiceChargeAmount { get; set; }

    public decimal TotalAmount { get; set; }

    public string? Notes { get; set; }

    public Guid? CustomerId { get; set; }

    public Guid? WaiterId { get; set; }

    public string? CustomerName { get; set; }

    public string? CustomerContact { get; set; }

    /// <summary>
    /// Records whether stock has already been deducted for this order.
    /// </summary>
    public bool InventoryDeducted { get; set; }

    public DiningTable? Table { get; set; }

    public Customer? Customer { get; set; }

    /// <summary>
    /// Starts as an empty list, so Lines is not null on a new instance.
    /// </summary>
    public List<RestaurantOrderLine> Lines { get; set; } = new();
}
