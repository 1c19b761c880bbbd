/*
 * Calls the desktop authentication endpoints of a remote API and maps each HTTP response into an
 * application result record. Each method creates the named "desktop-api" client from the factory.
 * Login and refresh share ToLoginResultAsync, which turns a non-success status or empty body into
 * a failed result. The challenge pair forms a polling flow: CreateLoginChallengeAsync returns an
 * id and secret, and GetLoginChallengeStatusAsync must be called with them until the status is
 * approved, when it returns a full login result. The private records at the end mirror the JSON
 * shapes read from responses.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Remote;

internal sealed class RemoteAuthClient : IRemoteAuthClient
{
    /// <summary>
    /// Only the factory is held, so each call gets a fresh client from it and no client state is
    /// shared between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public RemoteAuthClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<DesktopLoginResult> LoginAsync(DesktopLoginRequest request, CancellationToken cancellationToken)
    {
        // The relative path only resolves if the "desktop-api" client is registered with a base
        // address.
        var client = _httpClientFactory.CreateClient("desktop-api");
        var response = await client.PostAsJsonAsync("api/desktop/auth/login", request, cancellationToken);
        // The requested branch is passed along so that a failed result still reports which branch
        // was asked for, because the server sends no branch on failure.
        return await ToLoginResultAsync(response, request.BranchId, "Login failed", cancellationToken);
    }

    public async Task<DesktopLoginResult> RefreshAsync(Guid userId, Guid branchId, string deviceId, string refreshToken, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        // The anonymous object is serialized with web JSON defaults, so the server receives
        // camel-cased names such as userId and refreshToken.
        var response = await client.PostAsJsonAsync(
            "api/desktop/auth/refresh",
            new { UserId = userId, BranchId = branchId, DeviceId = deviceId, RefreshToken = refreshToken },
            cancellationToken);

        return await ToLoginResultAsync(response, branchId, "Refresh failed", cancellationToken);
    }

    public async Task<IReadOnlyList<DesktopAssignedBranchOption>> GetAssignedBranchesAsync(string email, string password, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        var response = await client.PostAsJsonAsync(
            "api/desktop/auth/branches",
            new { Email = email, Password = password },
            cancellationToken);

        // Any non-success status, including rejected credentials, yields an empty list, so callers
        // cannot tell bad credentials apart from a user with no assigned branches.
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<DesktopAssignedBranchOption>();
        }

        var payload = await response.Content.ReadFromJsonAsync<List<BranchResponse>>(cancellationToken);
        // A body of JSON null deserializes to null and is also mapped to an empty list.
        return payload?.Select(x => new DesktopAssignedBranchOption(x.BranchId, x.BranchName)).ToList() ?? new List<DesktopAssignedBranchOption>();
    }

    public async Task<DesktopLoginChallengeCreateResult> CreateLoginChallengeAsync(string deviceId, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        var response = await client.PostAsJsonAsync("api/desktop/auth/challenges", new { DeviceId = deviceId }, cancellationToken);
        // The error carries only the numeric status, for example "Failed to create challenge:
        // 404", and the response body is not read.
        if (!response.IsSuccessStatusCode)
        {
            return new DesktopLoginChallengeCreateResult(
                Success: false,
                ChallengeId: null,
                ChallengeCode: null,
                ChallengeSecret: null,
                WebLoginUrl: null,
                ExpiresAtUtc: null,
                Error: $"Failed to create challenge: {(int)response.StatusCode}");
        }

        var payload = await response.Content.ReadFromJsonAsync<ChallengeCreateResponse>(cancellationToken);
        if (payload is null)
        {
            return new DesktopLoginChallengeCreateResult(false, null, null, null, null, null, "No challenge payload was returned.");
        }

        return new DesktopLoginChallengeCreateResult(
            Success: true,
            ChallengeId: payload.ChallengeId,
            ChallengeCode: payload.ChallengeCode,
            ChallengeSecret: payload.ChallengeSecret,
            WebLoginUrl: payload.WebLoginUrl,
            ExpiresAtUtc: payload.ExpiresAtUtc,
            Error: null);
    }

    public async Task<DesktopLoginChallengeStatusResult> GetLoginChallengeStatusAsync(Guid challengeId, string challengeSecret, string deviceId, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        // The secret and device id are escaped so characters such as "&" or "+" cannot split or
        // alter the query string.
        var path = $"api/desktop/auth/challenges/{challengeId}?challengeSecret={Uri.EscapeDataString(challengeSecret)}&deviceId={Uri.EscapeDataString(deviceId)}";
        var response = await client.GetAsync(path, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read so the server's explanation reaches the caller. Trim drops the
            // trailing space when the body is empty, so a 410 with no body gives "Challenge
            // polling failed: 410".
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return new DesktopLoginChallengeStatusResult(
                Success: false,
                Status: null,
                ExpiresAtUtc: null,
                ApprovedLogin: null,
                Error: $"Challenge polling failed: {(int)response.StatusCode} {body}".Trim());
        }

        var payload = await response.Content.ReadFromJsonAsync<ChallengeStatusResponse>(cancellationToken);
        if (payload is null)
        {
            return new DesktopLoginChallengeStatusResult(false, null, null, null, "No challenge status payload was returned.");
        }

        // The status is matched case-insensitively, so "approved" and "APPROVED" both count. Any
        // other status falls through to the last return.
        if (string.Equals(payload.Status, "Approved", StringComparison.OrdinalIgnoreCase))
        {
            // An approved status is only usable when the ids, both tokens and the expiry are all
            // present. UserName and BranchName are allowed to be null.
            if (!payload.UserId.HasValue || !payload.BranchId.HasValue || string.IsNullOrWhiteSpace(payload.AccessToken) || string.IsNullOrWhiteSpace(payload.RefreshToken) || !payload.AccessTokenExpiresAtUtc.HasValue)
            {
                return new DesktopLoginChallengeStatusResult(false, payload.Status, payload.ExpiresAtUtc, null, "Approved challenge payload is incomplete.");
            }

            // Missing permission or role lists become empty sets. The case-insensitive comparer
            // merges entries differing only in case, so "Orders.View" and "orders.view" become one
            // entry.
            var login = new DesktopLoginResult(
                Success: true,
                AccessToken: payload.AccessToken,
                RefreshToken: payload.RefreshToken,
                AccessTokenExpiresAtUtc: payload.AccessTokenExpiresAtUtc,
                UserId: payload.UserId,
                UserName: payload.UserName,
                BranchId: payload.BranchId.Value,
                BranchName: payload.BranchName,
                Permissions: (payload.Permissions ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase),
                Roles: (payload.Roles ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase),
                Error: null);

            return new DesktopLoginChallengeStatusResult(true, payload.Status, payload.ExpiresAtUtc, login, null);
        }

        // Success here means the poll itself worked, not that login was approved. A pending or
        // expired challenge returns true with a null ApprovedLogin, and callers keep polling or
        // stop based on Status.
        return new DesktopLoginChallengeStatusResult(true, payload.Status, payload.ExpiresAtUtc, null, null);
    }

    /// <summary>
    /// The response is discarded, so a failed logout on the server is not reported to the caller.
    /// </summary>
    public async Task LogoutAsync(Guid userId, string deviceId, string refreshToken, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        await client.PostAsJsonAsync(
            "api/desktop/auth/logout",
            new { UserId = userId, DeviceId = deviceId, RefreshToken = refreshToken },
            cancellationToken);
    }

    /// <summary>
    /// The operation label prefixes the error text, for example "Refresh failed: 401". Failure
    /// results still carry empty, non-null permission and role sets, so callers can query them
    /// without null checks.
    /// </summary>
    private static async Task<DesktopLoginResult> ToLoginResultAsync(HttpResponseMessage response, Guid branchId, string operation, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            return new DesktopLoginResult(
                Success: false,
                AccessToken: null,
                RefreshToken: null,
                AccessTokenExpiresAtUtc: null,
                UserId: null,
                UserName: null,
                BranchId: branchId,
                BranchName: null,
                Permissions: new HashSet<string>(),
                Roles: new HashSet<string>(),
                Error: $"{operation}: {(int)response.StatusCode}");
        }

        // A body of JSON null gives a null payload here, while a malformed body makes
        // ReadFromJsonAsync throw instead of returning a result.
        var payload = await response.Content.ReadFromJsonAsync<DesktopLoginResponse>(cancellationToken);
        if (payload is null)
        {
            return new DesktopLoginResult(
                Success: false,
                AccessToken: null,
                RefreshToken: null,
                AccessTokenExpiresAtUtc: null,
                UserId: null,
                UserName: null,
                BranchId: branchId,
                BranchName: null,
                Permissions: new HashSet<string>(),
                Roles: new HashSet<string>(),
                Error: "No response payload.");
        }

        return new DesktopLoginResult(
            Success: true,
            AccessToken: payload.AccessToken,
            RefreshToken: payload.RefreshToken,
            AccessTokenExpiresAtUtc: payload.AccessTokenExpiresAtUtc,
            UserId: payload.UserId,
            UserName: payload.UserName,
            BranchId: payload.BranchId,
            BranchName: payload.BranchName,
            Permissions: payload.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase),
            Roles: payload.Roles.ToHashSet(StringComparer.OrdinalIgnoreCase),
            Error: null);
    }

    /// <summary>
    /// Bound with web JSON defaults, so property names match the response case-insensitively.
    /// </summary>
    private sealed record DesktopLoginResponse(
        Guid UserId,
        string UserName,
        Guid BranchId,
        string BranchName,
        string AccessToken,
        string RefreshToken,
        DateTimeOffset AccessTokenExpiresAtUtc,
        IReadOnlyList<string> Permissions,
        IReadOnlyList<string> Roles);

    private sealed record BranchResponse(Guid BranchId, string BranchName);

    private sealed record ChallengeCreateResponse(
        Guid ChallengeId,
        string ChallengeCode,
        string ChallengeSecret,
        string WebLoginUrl,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Every field except Status is nullable because only an approved challenge carries identity
    /// and token data.
    /// </summary>
    private sealed record ChallengeStatusResponse(
        string Status,
        DateTimeOffset? ExpiresAtUtc,
        Guid? UserId,
        string? UserName,
        Guid? BranchId,
        string? BranchName,
        string? AccessToken,
        string? RefreshToken,
        DateTimeOffset? AccessTokenExpiresAtUtc,
        IReadOnlyList<string>? Permissions,
        IReadOnlyList<string>? Roles);
}
