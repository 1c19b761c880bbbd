/*
 * Declares the remote side of sync: pushing a batch of operation envelopes, and pulling for one
 * branch.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface IRemoteSyncClient
{
    Task<IReadOnlyList<SyncPushItemResult>> PushAsync(
        IReadOnlyList<SyncOperationEnvelope> operations,
        CancellationToken cancellationToken);

    /// <summary>
    /// Because sinceUtc is nullable, a caller may pull without giving a start time.
    /// </summary>
    Task<DesktopPullResult> PullAsync(
        Guid branchId,
        DateTimeOffset? sinceUtc,
        CancellationToken cancellationToken);
}
