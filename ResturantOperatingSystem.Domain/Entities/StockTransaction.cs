/*
 * One stock movement of a branch's stock item: its type, quantity, optional unit cost and time.
 */
using ResturantOperatingSystem.Domain.Common;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class StockTransaction : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid StockItemId { get; set; }

    public StockTransactionType Type { get; set; }

    public decimal Quantity { get; set; }

    public decimal? UnitCost { get; set; }

    public DateTimeOffset OccurredAtUtc { get; set; }

    /// <summary>
    /// SourceType and SourceId together point to the record that caused this movement.
    /// </summary>
    public string? SourceType { get; set; }

    public Guid? SourceId { get; set; }

    public string? Notes { get; set; }

    public StockItem StockItem { get; set; } = null!;
}
