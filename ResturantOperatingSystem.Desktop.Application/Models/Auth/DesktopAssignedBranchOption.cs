/*
 * Immutable record pairing a branch identifier with its display name.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

public sealed record DesktopAssignedBranchOption(
    Guid BranchId,
    string BranchName);
