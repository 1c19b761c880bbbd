/*
 * Replaces a branch's cached menu categories and items and counts its cached items.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Menu;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface IMenuCacheRepository
{
    /// <summary>
    /// Takes categories and items in one call, so both are replaced together for the branch.
    /// </summary>
    Task ReplaceAsync(
        Guid branchId,
        IReadOnlyList<MenuCategoryCacheModel> categories,
        IReadOnlyList<MenuItemCacheModel> items,
        CancellationToken cancellationToken);

    Task<int> CountItemsAsync(Guid branchId, CancellationToken cancellationToken);
}
