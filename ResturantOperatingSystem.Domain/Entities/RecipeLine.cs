/*
 * Links one menu item to one stock item with a Quantity, forming one branch-scoped recipe line.
 */
using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class RecipeLine : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid MenuItemId { get; set; }

    public Guid StockItemId { get; set; }

    public decimal Quantity { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// The null! initializer silences nullable warnings; the property stays null until assigned.
    /// </summary>
    public MenuItem MenuItem { get; set; } = null!;
    public StockItem StockItem { get; set; } = null!;
}
