/*
 * Immutable record of a waiter's id, name and active flag.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchWaiterSnapshot(
    Guid Id,
    string Name,
    bool IsActive);
