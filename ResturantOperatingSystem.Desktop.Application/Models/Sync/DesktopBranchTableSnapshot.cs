/*
 * Immutable record giving a table's identity, branch, display name and active flag.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchTableSnapshot(
    Guid Id,
    Guid BranchId,
    string Name,
    bool IsActive);
