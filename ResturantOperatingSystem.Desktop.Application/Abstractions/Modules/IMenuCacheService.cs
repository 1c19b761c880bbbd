/*
 * Refreshes the cached menu and reports how many entries it holds.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IMenuCacheService
{
    Task RefreshCacheAsync(CancellationToken cancellationToken);

    Task<int> GetCachedCountAsync(CancellationToken cancellationToken);
}
