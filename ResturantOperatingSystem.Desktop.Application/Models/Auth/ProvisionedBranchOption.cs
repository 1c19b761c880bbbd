/*
 * Immutable record pairing a branch identifier with its display name.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

public sealed record ProvisionedBranchOption(
    Guid BranchId,
    string BranchName);
