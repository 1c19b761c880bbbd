/*
 * Calls the remote auth side for login, token refresh, assigned-branch lookup, login challenge
 * create and poll, and logout. Login and refresh share the same result type, so callers handle
 * both the same way.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;

public interface IRemoteAuthClient
{
    Task<DesktopLoginResult> LoginAsync(DesktopLoginRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Refresh needs the user, branch, device and refresh token together, and returns a full login
    /// result rather than a bare token.
    /// </summary>
    Task<DesktopLoginResult> RefreshAsync(
        Guid userId,
        Guid branchId,
        string deviceId,
        string refreshToken,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopAssignedBranchOption>> GetAssignedBranchesAsync(string email, string password, CancellationToken cancellationToken);

    Task<DesktopLoginChallengeCreateResult> CreateLoginChallengeAsync(string deviceId, CancellationToken cancellationToken);

    Task<DesktopLoginChallengeStatusResult> GetLoginChallengeStatusAsync(
        Guid challengeId,
        string challengeSecret,
        string deviceId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Logout identifies the session by user, device and refresh token; no branch id is passed.
    /// </summary>
    Task LogoutAsync(Guid userId, string deviceId, string refreshToken, CancellationToken cancellationToken);
}
