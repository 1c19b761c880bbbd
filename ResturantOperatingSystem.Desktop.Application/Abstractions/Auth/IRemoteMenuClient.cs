/*
 * Fetches one branch's menu using an access token, returning categories and items together as a
 * named tuple.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Menu;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;

public interface IRemoteMenuClient
{
    Task<(IReadOnlyList<MenuCategoryCacheModel> Categories, IReadOnlyList<MenuItemCacheModel> Items)> GetMenuSnapshotAsync(
        Guid branchId,
        string accessToken,
        CancellationToken cancellationToken);
}
