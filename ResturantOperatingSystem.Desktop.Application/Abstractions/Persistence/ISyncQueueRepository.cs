using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

/// <summary>
/// Persistence contract for the local queue of changes waiting to be pushed.
/// </summary>
public interface ISyncQueueRepository
{
    Task EnqueueAsync(SyncQueueItemModel item, CancellationToken cancellationToken);
    
    /// <summary>
    /// Takes the current time from the caller so that items whose next attempt lies in the future
    /// can be held back from the batch.
    /// </summary>
    Task<IReadOnlyList<SyncQueueItemModel>> GetPendingBatchAsync(int batchSize, DateTimeOffset utcNow, CancellationToken cancellationToken);
    
    /// <summary>
    /// Sets status, retry time and error together in one call and adds attempts to the stored
    /// attempt count.
    /// </summary>
    Task UpdateStatusAsync(Guid id, SyncQueueStatus status, int attempts, DateTimeOffset? nextAttemptUtc, string? lastError, CancellationToken cancellationToken);
    
    Task<int> CountByStatusAsync(SyncQueueStatus status, CancellationToken cancellationToken);
    
    Task<DateTimeOffset?> GetNextRetryUtcAsync(CancellationToken cancellationToken);
    
    Task<string?> GetMostRecentErrorAsync(CancellationToken cancellationToken);

    Task<int> GetConflictCountAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncConflictSummary>> GetRecentConflictsAsync(int take, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncQueueDiagnosticItem>> GetQueueDiagnosticsAsync(int take, CancellationToken cancellationToken);

    /// <summary>
    /// Clears queue sync state across all items, not one item.
    /// </summary>
    Task ResetSyncStateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sets every Syncing item last updated at or before the given time back to Pending with no
    /// retry time.
    /// </summary>
    Task ResetStuckSyncingAsync(DateTimeOffset updatedBeforeUtc, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes at most maxItems Synced items last updated before the given time, oldest first.
    /// </summary>
    Task DeleteSyncedAsync(DateTimeOffset syncedBeforeUtc, int maxItems, CancellationToken cancellationToken);
}
