/*
 * Declares the desktop sign-in contract. It covers a device-bound login challenge that is created
 * and then polled, online login and branch lookup with credentials, and offline login against one
 * chosen branch. It also reads the local session and logs out. Status polling takes the challenge
 * id and secret together with the same kind of device id that creation takes.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;

public interface IDesktopAuthService
{
    Task<DesktopLoginChallengeCreateResult> CreateLoginChallengeAsync(string deviceId, CancellationToken cancellationToken = default);

    Task<DesktopLoginChallengeStatusResult> GetLoginChallengeStatusAsync(
        Guid challengeId,
        string challengeSecret,
        string deviceId,
        CancellationToken cancellationToken);

    Task<DesktopLoginResult> LoginOnlineAsync(DesktopLoginRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopAssignedBranchOption>> GetAssignedBranchesOnlineAsync(string email, string password, CancellationToken cancellationToken);

    /// <summary>
    /// Returns only a bool, so a caller learns whether offline sign-in for that branch succeeded
    /// and nothing more.
    /// </summary>
    Task<bool> LoginOfflineAsync(string email, string password, Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes an email but no password, unlike the online branch lookup.
    /// </summary>
    Task<IReadOnlyList<ProvisionedBranchOption>> GetProvisionedBranchesAsync(string email, CancellationToken cancellationToken);

    Task<LocalSessionSnapshot> GetSessionAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken);
}
