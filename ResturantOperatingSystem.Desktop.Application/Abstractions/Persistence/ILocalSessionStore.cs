/*
 * Keeps the local session and the provisioned users that offline sign-in relies on. A session
 * snapshot is saved, read and cleared as a whole. Provisioned users are saved per user and branch
 * with their permissions and roles, then looked up by email and branch for credential checks and
 * branch lists.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface ILocalSessionStore
{
    Task SaveSessionAsync(LocalSessionSnapshot snapshot, CancellationToken cancellationToken);

    Task<LocalSessionSnapshot> GetSessionAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Receives the plain password and stores only its hash, so offline sign-in can check a typed
    /// password without keeping it.
    /// </summary>
    Task SaveProvisionedUserAsync(
        Guid userId,
        string email,
        string userName,
        string password,
        Guid branchId,
        string branchName,
        IReadOnlySet<string> permissions,
        IReadOnlySet<string> roles,
        CancellationToken cancellationToken);

    /// <summary>
    /// Checks credentials for one branch only, so a user provisioned for another branch does not
    /// match here.
    /// </summary>
    Task<bool> ValidateOfflineCredentialsAsync(string email, string password, Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns null-capable results, keyed by both email and branch.
    /// </summary>
    Task<ProvisionedUserSnapshot?> GetProvisionedUserAsync(string email, Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only an email, so it can list branches before any password is checked.
    /// </summary>
    Task<IReadOnlyList<ProvisionedBranchOption>> GetProvisionedBranchesAsync(string email, CancellationToken cancellationToken);
}
