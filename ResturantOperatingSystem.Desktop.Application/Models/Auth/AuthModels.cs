/*
 * Immutable records carrying desktop authentication state: a provisioned user's identity and
 * branch, the outcome of a login attempt, and the locally held session with its tokens.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

public sealed record ProvisionedUserSnapshot(
    Guid UserId,
    string Email,
    string UserName,
    Guid BranchId,
    string BranchName,
    IReadOnlySet<string> Permissions,
    IReadOnlySet<string> Roles);

/// <summary>
/// Token, user and error fields are nullable, but BranchId and both sets are not, so even a failed
/// result must supply them.
/// </summary>
public sealed record DesktopLoginResult(
    bool Success,
    string? AccessToken,
    string? RefreshToken,
    DateTimeOffset? AccessTokenExpiresAtUtc,
    Guid? UserId,
    string? UserName,
    Guid BranchId,
    string? BranchName,
    IReadOnlySet<string> Permissions,
    IReadOnlySet<string> Roles,
    string? Error);

/// <summary>
/// BranchId is nullable here, unlike in the login result.
/// </summary>
public sealed record LocalSessionSnapshot(
    bool IsAuthenticated,
    Guid? UserId,
    string? UserName,
    Guid? BranchId,
    string? DeviceId,
    string? AccessToken,
    string? RefreshToken,
    DateTimeOffset? AccessTokenExpiresAtUtc,
    DateTimeOffset? LastSuccessfulOnlineLoginUtc,
    IReadOnlySet<string> Permissions,
    IReadOnlySet<string> Roles);
