/*
 * Pushes queued sync operations to the desktop sync API and pulls branch snapshots from it,
 * keeping the stored desktop session usable along the way. Each public call first loads the
 * session through EnsureActiveSessionAsync, which refreshes the access token when it is blank or
 * close to expiry. On a 401 the session is refreshed once and the request is retried, and a second
 * 401 clears the stored session. Refresh failures are counted in instance state shared by push and
 * pull. Push reports problems as per-operation failure results, while pull maps them to
 * DesktopPullStatus values.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Remote;

internal sealed class RemoteSyncClient : IRemoteSyncClient
{
    /// <summary>
    /// Refresh failures allowed in a row before the stored session is cleared: the first failure
    /// keeps it and the second clears it, unless a caller forces the clear.
    /// </summary>
    private const int RefreshFailureThreshold = 2;
    /// <summary>
    /// Tokens expiring within this window are refreshed before use: a token with 90 seconds left is
    /// refreshed, while one with 3 minutes left is sent as it is.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(2);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalSessionStore _sessionStore;
    private readonly IRemoteAuthClient _remoteAuthClient;
    /// <summary>
    /// Counts refresh failures since the last successful refresh on this instance, shared by push
    /// and pull.
    /// </summary>
    private int _refreshFailureCount;

    public RemoteSyncClient(
        IHttpClientFactory httpClientFactory,
        ILocalSessionStore sessionStore,
        IRemoteAuthClient remoteAuthClient)
    {
        _httpClientFactory = httpClientFactory;
        _sessionStore = sessionStore;
        _remoteAuthClient = remoteAuthClient;
    }

    public async Task<IReadOnlyList<SyncPushItemResult>> PushAsync(IReadOnlyList<SyncOperationEnvelope> operations, CancellationToken cancellationToken)
    {
        // An empty batch returns without reading the session store or calling the network.
        if (operations.Count == 0)
        {
            return Array.Empty<SyncPushItemResult>();
        }

        var session = await EnsureActiveSessionAsync(cancellationToken);
        // Without a session, every operation still gets a result keyed by its own id.
        if (session is null)
        {
            return operations.Select(x => new SyncPushItemResult(x.OperationId, false, false, false, "No authenticated desktop session.")).ToList();
        }

        var response = await CreateAuthorizedClient(session.AccessToken)
            .PostAsJsonAsync("api/desktop/sync/push", new { Operations = operations }, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshed = await RefreshSessionAsync(session, cancellationToken);
            if (refreshed is null)
            {
                return operations.Select(x => new SyncPushItemResult(x.OperationId, false, false, false, "Desktop session expired. Sign in online again.")).ToList();
            }

            response = await CreateAuthorizedClient(refreshed.AccessToken)
                .PostAsJsonAsync("api/desktop/sync/push", new { Operations = operations }, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 right after a successful refresh clears the stored session whatever the
                // failure count is, so the next call finds no authenticated session.
                await RegisterRefreshFailureAsync(cancellationToken, forceClear: true);
                return operations.Select(x => new SyncPushItemResult(x.OperationId, false, false, false, "Desktop session expired. Sign in online again.")).ToList();
            }
        }

        // Any other non-success code, including a non-401 from the retry, fails every operation
        // with the numeric status, e.g. "Push failed: 503".
        if (!response.IsSuccessStatusCode)
        {
            return operations.Select(x => new SyncPushItemResult(x.OperationId, false, false, false, $"Push failed: {(int)response.StatusCode}")).ToList();
        }

        var payload = await response.Content.ReadFromJsonAsync<PushResponse>(cancellationToken);
        // Per-operation results come from the server body; a null body yields an empty list, not
        // per-operation failures.
        return payload?.Results ?? Array.Empty<SyncPushItemResult>();
    }

    public async Task<DesktopPullResult> PullAsync(Guid branchId, DateTimeOffset? sinceUtc, CancellationToken cancellationToken)
    {
        try
        {
            var session = await EnsureActiveSessionAsync(cancellationToken);
            if (session is null)
            {
                return new DesktopPullResult(DesktopPullStatus.AuthRequired, null, "No authenticated desktop session.");
            }

            // A session bound to another branch is rejected before any request is sent; a session
            // with no branch id passes this check.
            if (session.BranchId.HasValue && session.BranchId.Value != branchId)
            {
                return new DesktopPullResult(DesktopPullStatus.BranchMismatch, null, "Desktop session branch does not match selected branch.");
            }

            // The checkpoint is written in round-trip format and URL-escaped, so an offset such as
            // +02:00 travels as %2B02%3A00 and the '+' is not read as a space.
            var query = sinceUtc is null
                ? $"?branchId={branchId}"
                : $"?branchId={branchId}&since={Uri.EscapeDataString(sinceUtc.Value.ToString("O"))}";

            var response = await CreateAuthorizedClient(session.AccessToken)
                .GetAsync($"api/desktop/sync/pull{query}", cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshed = await RefreshSessionAsync(session, cancellationToken);
                if (refreshed is null)
                {
                    return new DesktopPullResult(DesktopPullStatus.AuthRequired, null, "Desktop session expired. Sign in online again.");
                }

                response = await CreateAuthorizedClient(refreshed.AccessToken)
                    .GetAsync($"api/desktop/sync/pull{query}", cancellationToken);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RegisterRefreshFailureAsync(cancellationToken, forceClear: true);
                    return new DesktopPullResult(DesktopPullStatus.AuthRequired, null, "Desktop session expired. Sign in online again.");
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                return await CreateFailedPullResultAsync(response, cancellationToken);
            }

            var snapshot = await response.Content.ReadFromJsonAsync<DesktopBranchSnapshot>(cancellationToken);
            if (snapshot is null)
            {
                return new DesktopPullResult(DesktopPullStatus.ServerError, null, "Pull succeeded but no snapshot payload was returned.");
            }

            // The returned snapshot is checked against the requested branch, so data for another
            // branch never comes back as Success.
            if (snapshot.BranchId != branchId)
            {
                return new DesktopPullResult(DesktopPullStatus.BranchMismatch, null, "Server returned snapshot for a different branch.");
            }

            return new DesktopPullResult(DesktopPullStatus.Success, snapshot, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request, such as an HttpClient timeout, is
            // reported as a transient timeout.
            return new DesktopPullResult(DesktopPullStatus.TransientError, null, "Pull request timed out.");
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures are classed as transient, the same as timeouts.
            return new DesktopPullResult(DesktopPullStatus.TransientError, null, "Network error during pull: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The caller's own cancellation is left to propagate.
            return new DesktopPullResult(DesktopPullStatus.ServerError, null, "Unexpected pull error: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps a failed pull response to a status. A 400 body is read first as a JSON error code, then
    /// searched for keywords, and only after that is the status code alone used.
    /// </summary>
    private async Task<DesktopPullResult> CreateFailedPullResultAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var statusCode = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // Only a 400 with a non-blank body is inspected here; other codes go straight to the
        // status-code rules below.
        if (response.StatusCode == HttpStatusCode.BadRequest && !string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // Web defaults match property names without regard to case, so a body with
                // lowercase "code" and "message" still binds to the record.
                var envelope = System.Text.Json.JsonSerializer.Deserialize<PullErrorResponse>(
                    body,
                    new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));

                if (envelope is not null)
                {
                    if (string.Equals(envelope.Code, "BranchMismatch", StringComparison.OrdinalIgnoreCase))
                    {
                        return new DesktopPullResult(DesktopPullStatus.BranchMismatch, null, envelope.Message);
                    }

                    if (string.Equals(envelope.Code, "CheckpointInvalid", StringComparison.OrdinalIgnoreCase))
                    {
                        return new DesktopPullResult(DesktopPullStatus.CheckpointInvalid, null, envelope.Message);
                    }

                    // Any other parsed code, including a missing one, is reported as a server
                    // error. The keyword checks below therefore run only when the body fails to
                    // parse or parses to null.
                    return new DesktopPullResult(DesktopPullStatus.ServerError, null, envelope.Message);
                }
            }
            catch
            {
                // Ignore deserialization failure and fall back to plain text matching.
            }

            // As an example of the keyword fallback, a plain-text body "Invalid since value" has
            // no "branch mismatch" but does contain "since", so it is classed as
            // CheckpointInvalid.
            if (body.Contains("branch mismatch", StringComparison.OrdinalIgnoreCase))
            {
                return new DesktopPullResult(DesktopPullStatus.BranchMismatch, null, "Branch mismatch.");
            }

            if (body.Contains("checkpoint", StringComparison.OrdinalIgnoreCase)
                || body.Contains("since", StringComparison.OrdinalIgnoreCase))
            {
                return new DesktopPullResult(DesktopPullStatus.CheckpointInvalid, null, "Invalid sync checkpoint.");
            }
        }

        // Timeouts, rate limiting and 5xx codes are transient: 429 or 502 give TransientError,
        // while 403, 404 or an unmatched 400 give ServerError.
        if (response.StatusCode == HttpStatusCode.RequestTimeout
            || response.StatusCode == HttpStatusCode.TooManyRequests
            || statusCode >= 500)
        {
            return new DesktopPullResult(DesktopPullStatus.TransientError, null, $"Pull failed: {statusCode}");
        }

        return new DesktopPullResult(DesktopPullStatus.ServerError, null, $"Pull failed: {statusCode}");
    }

    /// <summary>
    /// The token is set as the client's default Authorization header, so it goes with every request
    /// sent through this client instance.
    /// </summary>
    private HttpClient CreateAuthorizedClient(string accessToken)
    {
        var client = _httpClientFactory.CreateClient("desktop-api");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// Returns null when the store reports no authentication. A blank access token is replaced
    /// through a refresh, which yields null if that refresh fails.
    /// </summary>
    private async Task<LocalSessionSnapshot?> EnsureActiveSessionAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return await RefreshSessionAsync(session, cancellationToken);
        }

        if (session.AccessTokenExpiresAtUtc.HasValue
            && session.AccessTokenExpiresAtUtc.Value <= DateTimeOffset.UtcNow.Add(RefreshSkew))
        {
            var refreshed = await RefreshSessionAsync(session, cancellationToken);
            // When a refresh near expiry fails, the old session is still returned and the request
            // goes out with the current token; a 401 then takes the refresh-and-retry path.
            return refreshed ?? session;
        }

        return session;
    }

    private async Task<LocalSessionSnapshot?> RefreshSessionAsync(LocalSessionSnapshot session, CancellationToken cancellationToken)
    {
        // A refresh needs the user, branch, device and refresh token. If any of them is missing,
        // the attempt counts as a failure and no network call is made.
        if (session.UserId is null || session.BranchId is null || string.IsNullOrWhiteSpace(session.DeviceId) || string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            await RegisterRefreshFailureAsync(cancellationToken);
            return null;
        }

        var result = await _remoteAuthClient.RefreshAsync(
            session.UserId.Value,
            session.BranchId.Value,
            session.DeviceId,
            session.RefreshToken,
            cancellationToken);

        if (!result.Success || result.UserId is null || string.IsNullOrWhiteSpace(result.AccessToken))
        {
            await RegisterRefreshFailureAsync(cancellationToken);
            return null;
        }

        // A successful refresh resets the count, so only failures in a row reach the threshold.
        _refreshFailureCount = 0;

        // The new snapshot keeps the local device id, takes the user, branch, tokens, expiry,
        // permissions and roles from the refresh result, and stamps the online-login time as now.
        var updated = new LocalSessionSnapshot(
            IsAuthenticated: true,
            UserId: result.UserId,
            UserName: result.UserName,
            BranchId: result.BranchId,
            DeviceId: session.DeviceId,
            AccessToken: result.AccessToken,
            RefreshToken: result.RefreshToken,
            AccessTokenExpiresAtUtc: result.AccessTokenExpiresAtUtc,
            LastSuccessfulOnlineLoginUtc: DateTimeOffset.UtcNow,
            Permissions: result.Permissions,
            Roles: result.Roles);

        // The refreshed session is saved before it is returned, so later calls read the new tokens
        // from the store.
        await _sessionStore.SaveSessionAsync(updated, cancellationToken);
        return updated;
    }

    /// <summary>
    /// The count rises before the check. With a threshold of 2, the first failure gives 1 and keeps
    /// the session, and the second gives 2 and clears it; forceClear clears it at once.
    /// </summary>
    private async Task RegisterRefreshFailureAsync(CancellationToken cancellationToken, bool forceClear = false)
    {
        _refreshFailureCount++;
        if (forceClear || _refreshFailureCount >= RefreshFailureThreshold)
        {
            await _sessionStore.ClearAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Shape of the push response body; its Results list is handed back to the caller unchanged.
    /// </summary>
    private sealed record PushResponse(IReadOnlyList<SyncPushItemResult> Results);

    /// <summary>
    /// Error body of a 400 pull response, read by CreateFailedPullResultAsync.
    /// </summary>
    private sealed record PullErrorResponse(string Code, string Message);
}
