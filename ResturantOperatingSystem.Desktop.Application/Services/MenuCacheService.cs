/*
 * Keeps a local per-branch copy of the menu. RefreshCacheAsync fetches a snapshot from the remote
 * menu client using the session's branch and access token, then hands its categories and items to
 * the cache repository. GetCachedCountAsync asks the repository how many items are stored for that
 * branch. Both read the current session first, and when the session has no usable branch they do
 * nothing or report zero instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Menu;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class MenuCacheService : IMenuCacheService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IRemoteMenuClient _remoteMenuClient;
    private readonly IMenuCacheRepository _menuCacheRepository;

    public MenuCacheService(
        ILocalSessionStore sessionStore,
        IRemoteMenuClient remoteMenuClient,
        IMenuCacheRepository menuCacheRepository)
    {
        _sessionStore = sessionStore;
        _remoteMenuClient = remoteMenuClient;
        _menuCacheRepository = menuCacheRepository;
    }

    public async Task RefreshCacheAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        // Without an authenticated session, a branch and a non-blank access token there is nothing
        // to fetch with, so the call returns without touching the existing cache.
        if (!session.IsAuthenticated || !session.BranchId.HasValue || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return;
        }

        var snapshot = await _remoteMenuClient.GetMenuSnapshotAsync(session.BranchId.Value, session.AccessToken, cancellationToken);
        // Categories and items go to the repository in one call, keyed by the same branch id that
        // was used for the fetch.
        await _menuCacheRepository.ReplaceAsync(session.BranchId.Value, snapshot.Categories, snapshot.Items, cancellationToken);
    }

    public async Task<int> GetCachedCountAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        // No token is checked here because only the cache repository is read; an unauthenticated
        // or branchless session counts as 0.
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            return 0;
        }

        return await _menuCacheRepository.CountItemsAsync(session.BranchId.Value, cancellationToken);
    }
}
