/*
 * Gathers everything the order-creation screen needs for one branch in a single async pass: active
 * tables marked as reserved when an open order holds them, waiters, menu items split into sellable
 * and out-of-stock lists, and the branch's tax and service-charge settings. Menu items are loaded
 * first. Then come their recipe lines, and finally names and summed inventory adjustments for only
 * the stock items those recipes use. The loop then checks each recipe line's quantity against that
 * summed balance to decide where each menu item goes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    // Create Order Composite Context
    public async Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(
        Guid branchId,
        int maxMenuItems,
        CancellationToken cancellationToken)
    {
        // An order holds its table while its status is anything other than Completed or Cancelled.
        // The ids are deduplicated and put in a hash set so the table projection below can test
        // membership.
        var unavailableTableIdSet = (await _db.Orders
                .AsNoTracking()
                .Where(x => x.BranchId == branchId
                            && x.TableId.HasValue
                            && x.Status != "Completed"
                            && x.Status != "Cancelled")
                .Select(x => x.TableId!.Value)
                .Distinct()
                .ToListAsync(cancellationToken))
            .ToHashSet();

        // Inactive tables are left out entirely. An active table found in the set comes back
        // flagged with the label "Reserved"; any other table gets a null label.
        var tables = await _db.DiningTablesCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new DesktopTableOption(
                x.Id,
                x.Name,
                unavailableTableIdSet.Contains(x.Id),
                unavailableTableIdSet.Contains(x.Id) ? "Reserved" : null))
            .ToListAsync(cancellationToken);

        var waiters = await GetWaitersAsync(branchId, cancellationToken);

        // The join matches on both branch and category id, so an item drops out if its category
        // row belongs to another branch or is inactive. The cap is applied after ordering by
        // category sort order, category name and item name, so later categories are cut first. A
        // maxMenuItems of zero or less falls back to 300: for example, 0 gives at most 300 rows,
        // while 50 gives 50.
        var rawMenuItems = await _db.MenuItemsCache
            .AsNoTracking()
            .Join(
                inner: _db.MenuCategoriesCache.AsNoTracking(),
                outerKeySelector: item => new { item.BranchId, item.CategoryId },
                innerKeySelector: category => new { category.BranchId, CategoryId = category.Id },
                resultSelector: (item, category) => new { item, category })
            .Where(joined => joined.item.BranchId == branchId
                        && joined.item.IsActive
                        && joined.category.IsActive)
            .OrderBy(joined => joined.category.SortOrder)
            .ThenBy(joined => joined.category.Name)
            .ThenBy(joined => joined.item.Name)
            .Select(joined => new DesktopMenuItemOption(
                joined.item.Id,
                joined.item.Name,
                joined.item.CategoryId,
                joined.category.Name,
                joined.category.SortOrder,
                joined.item.Code,
                joined.item.Price,
                joined.item.IsTaxable,
                joined.item.IsServiceChargeApplicable))
            .Take(maxMenuItems <= 0 ? 300 : maxMenuItems)
            .ToListAsync(cancellationToken);

        var activeMenuIds = rawMenuItems.Select(x => x.Id).Distinct().ToList();

        // Recipe lines with a quantity of zero or less are ignored. When no menu items came back,
        // the database is not queried at all.
        var allRecipeLines = activeMenuIds.Count > 0
            ? await _db.RecipeLinesCache
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && activeMenuIds.Contains(x.MenuItemId) && x.Quantity > 0)
                .ToListAsync(cancellationToken)
            : new List<RecipeLineCacheEntity>();

        var stockItemIds = allRecipeLines.Select(x => x.StockItemId).Distinct().ToList();

        // Only name and unit of measure are kept, keyed by stock item id, to label shortfalls
        // below.
        var stockDetails = stockItemIds.Count > 0
            ? (await _db.StockItemsCache
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && stockItemIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Name, x.Uom })
                .ToListAsync(cancellationToken))
                .ToDictionary(x => x.Id, x => (x.Name, x.Uom))
            : new Dictionary<Guid, (string Name, string Uom)>();

        // A stock item's available quantity is the sum of all its adjustment quantities, so
        // adjustments of +10 and -4 give 6. A stock item with no adjustments has no entry and
        // reads as 0 in the loop.
        var adjustments = stockItemIds.Count > 0
            ? (await _db.InventoryAdjustments
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && stockItemIds.Contains(x.StockItemId))
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.StockItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity))
            : new Dictionary<Guid, decimal>();

        var recipeLinesByMenuItem = allRecipeLines
            .GroupBy(x => x.MenuItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var availableMenuItems = new List<DesktopMenuItemOption>(rawMenuItems.Count);
        var outOfStockMenuItems = new List<DesktopOutOfStockMenuItemOption>();

        foreach (var mi in rawMenuItems)
        {
            // A menu item with no usable recipe lines, whether none were recorded or all had a
            // quantity of zero or less, is listed as out of stock rather than sellable.
            if (!recipeLinesByMenuItem.TryGetValue(mi.Id, out var recipeLines) || recipeLines.Count == 0)
            {
                outOfStockMenuItems.Add(new DesktopOutOfStockMenuItemOption(
                    mi.Id,
                    mi.Name,
                    mi.Price,
                    DesktopMenuAvailabilityStatus.NoRecipeConfigured,
                    "No Recipe",
                    Array.Empty<DesktopOutOfStockIngredientOption>()));

                continue;
            }

            var missingIngredients = new List<DesktopOutOfStockIngredientOption>();

            foreach (var recipeLine in recipeLines)
            {
                var requiredQuantity = recipeLine.Quantity;
                // Each recipe line is compared to the whole balance on its own. So with a balance
                // of 5, two lines of 3 on the same stock item both pass.
                var availableQuantity = adjustments.GetValueOrDefault(recipeLine.StockItemId);

                if (availableQuantity >= requiredQuantity)
                {
                    continue;
                }

                // When the stock item is missing from the cache, its id text and the unit "Piece"
                // are used as its name and unit.
                var stockDetail = stockDetails.TryGetValue(
                    recipeLine.StockItemId,
                    out var itemInfo)
                    ? itemInfo
                    : (Name: recipeLine.StockItemId.ToString(), Uom: "Piece");

                // Shortfall is required minus available, so needing 2 with 0.5 on hand gives 1.5.
                // A negative balance makes the shortfall larger than the requirement.
                missingIngredients.Add(new DesktopOutOfStockIngredientOption(
                    stockDetail.Name,
                    stockDetail.Uom,
                    requiredQuantity,
                    availableQuantity,
                    requiredQuantity - availableQuantity));
            }

            if (missingIngredients.Count == 0)
            {
                availableMenuItems.Add(mi);
                continue;
            }

            // Missing ingredients are listed largest shortfall first, with ties ordered by stock
            // item name.
            outOfStockMenuItems.Add(new DesktopOutOfStockMenuItemOption(
                mi.Id,
                mi.Name,
                mi.Price,
                DesktopMenuAvailabilityStatus.InsufficientIngredients,
                "Short Ingredients",
                missingIngredients
                    .OrderByDescending(x => x.ShortfallQuantity)
                    .ThenBy(x => x.StockItemName)
                    .ToList()));
        }

        var branchSettings = await _db.BranchSettingsCache
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BranchId == branchId, cancellationToken);

        // When the branch has no settings row, tax and service charge come back disabled at 0
        // percent.
        return new DesktopCreateOrderContext(
            Tables: tables,
            Waiters: waiters,
            MenuItems: availableMenuItems,
            OutOfStockMenuItems: outOfStockMenuItems,
            IsTaxEnabled: branchSettings?.IsTaxEnabled ?? false,
            TaxPercent: branchSettings?.TaxPercent ?? 0m,
            IsServiceChargeEnabled: branchSettings?.IsServiceChargeEnabled ?? false,
            ServiceChargePercent: branchSettings?.ServiceChargePercent ?? 0m);
    }
}
