using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

/// <summary>
/// Queue operations used during a sync cycle, named by the status each call sets.
/// </summary>
public interface ISyncQueueService
{
    Task EnqueueAsync(SyncQueueItemModel item, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SyncQueueItemModel>> GetPendingBatchAsync(int batchSize, CancellationToken cancellationToken);

    Task MarkSyncingAsync(Guid id, CancellationToken cancellationToken);

    Task MarkSyncedAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// The item stays in the queue and becomes eligible again at the given retry time.
    /// </summary>
    Task MarkFailedAsync(Guid id, string error, DateTimeOffset nextAttemptUtc, CancellationToken cancellationToken);

    /// <summary>
    /// A conflict takes no retry time, unlike a failure.
    /// </summary>
    Task MarkConflictAsync(Guid id, string error, CancellationToken cancellationToken);

    Task<int> GetPendingCountAsync(CancellationToken cancellationToken);

    Task<int> GetFailedCountAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns items left in Syncing for longer than the given time to Pending, so an abandoned
    /// push is retried.
    /// </summary>
    Task RecoverStuckProcessingAsync(TimeSpan stuckFor, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes at most maxItems synced items last updated before the given time, oldest first.
    /// </summary>
    Task PruneSyncedLogsAsync(DateTimeOffset syncedBeforeUtc, int maxItems, CancellationToken cancellationToken);
}
