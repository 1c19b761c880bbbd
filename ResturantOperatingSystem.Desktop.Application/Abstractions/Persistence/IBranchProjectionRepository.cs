/*
 * Applies a whole branch snapshot to local storage in one call.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface IBranchProjectionRepository
{
    Task ApplySnapshotAsync(DesktopBranchSnapshot snapshot, CancellationToken cancellationToken);
}
