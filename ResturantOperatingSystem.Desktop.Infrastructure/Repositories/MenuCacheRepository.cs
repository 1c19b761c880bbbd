/*
 * Keeps a local per-branch copy of menu categories and items in the desktop database. ReplaceAsync
 * swaps a branch's cached rows for the supplied lists in one transaction. CountItemsAsync reports
 * how many cached items a branch holds.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Menu;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed class MenuCacheRepository(Persistence.DesktopDbContext db) : IMenuCacheRepository
{
    public async Task ReplaceAsync(
        Guid branchId,
        IReadOnlyList<MenuCategoryCacheModel> categories,
        IReadOnlyList<MenuItemCacheModel> items,
        CancellationToken cancellationToken)
    {
        // The transaction is disposed without commit on any exception, so a failed load or save
        // leaves the branch's previous cache in place.
        using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var existingCats = await db.MenuCategoriesCache
            .Where(x => x.BranchId == branchId)
            .ToListAsync(cancellationToken);
        // Removal is only tracked here. The deletes and inserts reach the database together at
        // SaveChangesAsync. Passing empty lists leaves the branch with no cached menu.
        db.MenuCategoriesCache.RemoveRange(existingCats);

        var existingItems = await db.MenuItemsCache
            .Where(x => x.BranchId == branchId)
            .ToListAsync(cancellationToken);
        db.MenuItemsCache.RemoveRange(existingItems);

        db.MenuCategoriesCache.AddRange(categories.Select(x => new MenuCategoryCacheEntity
        {
            Id = x.Id,
            BranchId = branchId,
            Name = x.Name,
            SortOrder = x.SortOrder,
            IsActive = x.IsActive
        }));

        // EstimatedCost is not taken from the incoming model and is always stored as zero.
        db.MenuItemsCache.AddRange(items.Select(x => new MenuItemCacheEntity
        {
            Id = x.Id,
            BranchId = branchId,
            CategoryId = x.CategoryId,
            Name = x.Name,
            Code = x.Code,
            Price = x.Price,
            EstimatedCost = 0,
            IsTaxable = x.IsTaxable,
            IsServiceChargeApplicable = x.IsServiceChargeApplicable,
            IsActive = x.IsActive,
            ImageUrl = x.ImageUrl
        }));

        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Inactive items are counted too, since no IsActive filter is applied.
    /// </summary>
    public Task<int> CountItemsAsync(Guid branchId, CancellationToken cancellationToken) =>
        db.MenuItemsCache.CountAsync(x => x.BranchId == branchId, cancellationToken);
}
