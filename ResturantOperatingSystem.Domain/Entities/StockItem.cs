/*
 * An inventory item in one branch, measured in a single unit of measure, with an optional reorder
 * level; active by default.
 */
using ResturantOperatingSystem.Domain.Common;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class StockItem : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public required string Name { get; set; }

    public string? Code { get; set; }

    public UnitOfMeasure Uom { get; set; }

    public decimal? ReorderLevel { get; set; }

    public bool IsActive { get; set; } = true;
}
