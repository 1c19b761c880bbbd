using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Signs in against the server (browser challenge or password) and keeps the local session; users
/// who signed in online with a password are provisioned for offline login on this machine.
/// </summary>
internal sealed class DesktopAuthService : IDesktopAuthService
{
    private readonly IRemoteAuthClient _remoteAuthClient;
    private readonly ILocalSessionStore _sessionStore;
    private readonly ISyncAutomationTrigger _syncTrigger;

    public DesktopAuthService(IRemoteAuthClient remoteAuthClient, ILocalSessionStore sessionStore, ISyncAutomationTrigger syncTrigger)
    {
        _remoteAuthClient = remoteAuthClient;
        _sessionStore = sessionStore;
        _syncTrigger = syncTrigger;
    }

    public Task<DesktopLoginChallengeCreateResult> CreateLoginChallengeAsync(string deviceId, CancellationToken cancellationToken) =>
        _remoteAuthClient.CreateLoginChallengeAsync(deviceId, cancellationToken);

    /// <summary>
    /// An approved challenge carrying a successful login is saved as the session before the result
    /// is returned, since the caller navigates away on approval without saving anything. No offline
    /// credentials are provisioned here, because the browser approval supplies no password.
    /// </summary>
    public async Task<DesktopLoginChallengeStatusResult> GetLoginChallengeStatusAsync(
        Guid challengeId,
        string challengeSecret,
        string deviceId,
        CancellationToken cancellationToken)
    {
        var result = await _remoteAuthClient.GetLoginChallengeStatusAsync(challengeId, challengeSecret, deviceId, cancellationToken);
        if (result.Success
            && string.Equals(result.Status, "Approved", StringComparison.OrdinalIgnoreCase)
            && result.ApprovedLogin is { Success: true } login)
        {
            await SaveOnlineSessionAsync(login, deviceId, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// On success the session is saved and the user is provisioned for offline login with the
    /// password as typed (the store keeps only its hash). A failed login leaves the session as it
    /// was.
    /// </summary>
    public async Task<DesktopLoginResult> LoginOnlineAsync(DesktopLoginRequest request, CancellationToken cancellationToken)
    {
        var result = await _remoteAuthClient.LoginAsync(request, cancellationToken);
        if (!result.Success || result.UserId is null)
        {
            return result;
        }

        await SaveOnlineSessionAsync(result, request.DeviceId, cancellationToken);
        await _sessionStore.SaveProvisionedUserAsync(
            result.UserId.Value,
            request.Email,
            result.UserName ?? request.Email,
            request.Password,
            result.BranchId,
            result.BranchName ?? string.Empty,
            result.Permissions,
            result.Roles,
            cancellationToken);
        return result;
    }

    public Task<IReadOnlyList<DesktopAssignedBranchOption>> GetAssignedBranchesOnlineAsync(string email, string password, CancellationToken cancellationToken) =>
        _remoteAuthClient.GetAssignedBranchesAsync(email, password, cancellationToken);

    /// <summary>
    /// Signs in from the locally provisioned user without tokens; the device id and last online
    /// sign-in time are carried over from the previous session.
    /// </summary>
    public async Task<bool> LoginOfflineAsync(string email, string password, Guid branchId, CancellationToken cancellationToken)
    {
        if (!await _sessionStore.ValidateOfflineCredentialsAsync(email, password, branchId, cancellationToken))
        {
            return false;
        }

        var user = await _sessionStore.GetProvisionedUserAsync(email, branchId, cancellationToken);
        if (user is null)
        {
            return false;
        }

        var previous = await _sessionStore.GetSessionAsync(cancellationToken);
        await _sessionStore.SaveSessionAsync(new LocalSessionSnapshot(
            IsAuthenticated: true,
            UserId: user.UserId,
            UserName: user.UserName,
            BranchId: user.BranchId,
            DeviceId: previous.DeviceId ?? Environment.MachineName,
            AccessToken: null,
            RefreshToken: null,
            AccessTokenExpiresAtUtc: null,
            LastSuccessfulOnlineLoginUtc: previous.LastSuccessfulOnlineLoginUtc,
            Permissions: user.Permissions,
            Roles: user.Roles), cancellationToken);
        return true;
    }

    public Task<IReadOnlyList<ProvisionedBranchOption>> GetProvisionedBranchesAsync(string email, CancellationToken cancellationToken) =>
        _sessionStore.GetProvisionedBranchesAsync(email, cancellationToken);

    public Task<LocalSessionSnapshot> GetSessionAsync(CancellationToken cancellationToken) =>
        _sessionStore.GetSessionAsync(cancellationToken);

    /// <summary>
    /// The server is told when the session holds a refresh token; if it cannot be reached, the
    /// local session is cleared all the same, so logout works offline.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (session.UserId is { } userId
            && !string.IsNullOrWhiteSpace(session.DeviceId)
            && !string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            try
            {
                await _remoteAuthClient.LogoutAsync(userId, session.DeviceId, session.RefreshToken, cancellationToken);
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        await _sessionStore.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// Saves the session and asks for a sync, so the branch's data is pulled right after sign-in.
    /// </summary>
    private async Task SaveOnlineSessionAsync(DesktopLoginResult login, string deviceId, CancellationToken cancellationToken)
    {
        await _sessionStore.SaveSessionAsync(new LocalSessionSnapshot(
            IsAuthenticated: true,
            UserId: login.UserId,
            UserName: login.UserName,
            BranchId: login.BranchId,
            DeviceId: deviceId,
            AccessToken: login.AccessToken,
            RefreshToken: login.RefreshToken,
            AccessTokenExpiresAtUtc: login.AccessTokenExpiresAtUtc,
            LastSuccessfulOnlineLoginUtc: DateTimeOffset.UtcNow,
            Permissions: login.Permissions,
            Roles: login.Roles), cancellationToken);
        _syncTrigger.RequestSync();
    }
}
