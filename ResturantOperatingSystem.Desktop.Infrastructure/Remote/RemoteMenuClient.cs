/*
 * Fetches a branch's menu from the remote API as two lists, categories and items, for the desktop
 * cache. A client named "desktop-api" is given the caller's bearer token, then two GET requests
 * run one after the other, each filtered by the branch id.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Menu;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Remote;

internal sealed class RemoteMenuClient : IRemoteMenuClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public RemoteMenuClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<(IReadOnlyList<MenuCategoryCacheModel> Categories, IReadOnlyList<MenuItemCacheModel> Items)> GetMenuSnapshotAsync(
        Guid branchId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // A JSON body of literal null becomes an empty list, so the caller always receives two
        // non-null lists; a non-success status makes GetFromJsonAsync throw instead.
        var categories = await client.GetFromJsonAsync<List<MenuCategoryCacheModel>>(
                             $"api/menu/categories?branchId={branchId}",
                             cancellationToken)
                         ?? [];

        var items = await client.GetFromJsonAsync<List<MenuItemCacheModel>>(
                        $"api/menu/items?branchId={branchId}",
                        cancellationToken)
                    ?? [];

        return (categories, items);
    }
}
