/*
 * Wraps the sync queue repository so callers move queued items between the Pending, Syncing,
 * Synced, Failed and Conflict statuses by id without touching storage directly. It also serves
 * read-only counts, errors, conflicts and diagnostics through the inspector interface. Enqueueing
 * saves the item and then requests a sync run. Items left in Syncing can be reset once they pass a
 * time window. A full reset clears both the queue state and the stored checkpoints.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class SyncQueueService : ISyncQueueService, ISyncQueueInspector
{
    private readonly ISyncQueueRepository _repo;
    private readonly ILocalMetadataStore _metadata;
    private readonly ISyncAutomationTrigger _syncAutomationTrigger;

    public SyncQueueService(
        ISyncQueueRepository repo,
        ILocalMetadataStore metadata,
        ISyncAutomationTrigger syncAutomationTrigger)
    {
        _repo = repo;
        _metadata = metadata;
        _syncAutomationTrigger = syncAutomationTrigger;
    }

    public async Task EnqueueAsync(SyncQueueItemModel item, CancellationToken cancellationToken)
    {
        // The item is saved before the sync request, so a run started by the trigger can already
        // find it in the queue.
        await _repo.EnqueueAsync(item, cancellationToken);
        _syncAutomationTrigger.RequestSync();
    }

    public Task<IReadOnlyList<SyncQueueItemModel>> GetPendingBatchAsync(int batchSize, CancellationToken cancellationToken) =>
        _repo.GetPendingBatchAsync(batchSize, DateTimeOffset.UtcNow, cancellationToken);

    public Task MarkSyncingAsync(Guid id, CancellationToken cancellationToken) =>
        _repo.UpdateStatusAsync(id, SyncQueueStatus.Syncing, 0, null, null, cancellationToken);

    public Task MarkSyncedAsync(Guid id, CancellationToken cancellationToken) =>
        _repo.UpdateStatusAsync(id, SyncQueueStatus.Synced, 0, null, null, cancellationToken);

    /// <summary>
    /// Failed and Conflict pass 1 in the third argument where Syncing and Synced pass 0. Only
    /// Failed supplies a next-attempt time, so a conflict gets no scheduled retry.
    /// </summary>
    public async Task MarkFailedAsync(Guid id, string error, DateTimeOffset nextAttemptUtc, CancellationToken cancellationToken) =>
        await _repo.UpdateStatusAsync(id, SyncQueueStatus.Failed, 1, nextAttemptUtc, error, cancellationToken);

    public Task MarkConflictAsync(Guid id, string error, CancellationToken cancellationToken) =>
        _repo.UpdateStatusAsync(id, SyncQueueStatus.Conflict, 1, null, error, cancellationToken);

    public Task<int> GetPendingCountAsync(CancellationToken cancellationToken) =>
        _repo.CountByStatusAsync(SyncQueueStatus.Pending, cancellationToken);

    public Task<int> GetFailedCountAsync(CancellationToken cancellationToken) =>
        _repo.CountByStatusAsync(SyncQueueStatus.Failed, cancellationToken);

    /// <summary>
    /// Turns the duration into an absolute cutoff: with stuckFor of 5 minutes at 12:00 UTC, the
    /// repository gets 11:55 UTC.
    /// </summary>
    public Task RecoverStuckProcessingAsync(TimeSpan stuckFor, CancellationToken cancellationToken) =>
        _repo.ResetStuckSyncingAsync(DateTimeOffset.UtcNow - stuckFor, cancellationToken);

    public Task PruneSyncedLogsAsync(DateTimeOffset syncedBeforeUtc, int maxItems, CancellationToken cancellationToken) =>
        _repo.DeleteSyncedAsync(syncedBeforeUtc, maxItems, cancellationToken);

    public Task<DateTimeOffset?> GetNextRetryUtcAsync(CancellationToken cancellationToken) =>
        _repo.GetNextRetryUtcAsync(cancellationToken);

    public Task<string?> GetMostRecentErrorAsync(CancellationToken cancellationToken) =>
        _repo.GetMostRecentErrorAsync(cancellationToken);

    public Task<int> GetConflictCountAsync(CancellationToken cancellationToken) =>
        _repo.GetConflictCountAsync(cancellationToken);

    public Task<IReadOnlyList<SyncConflictSummary>> GetRecentConflictsAsync(int take, CancellationToken cancellationToken) =>
        _repo.GetRecentConflictsAsync(take, cancellationToken);

    public Task<IReadOnlyList<SyncQueueDiagnosticItem>> GetQueueDiagnosticsAsync(int take, CancellationToken cancellationToken) =>
        _repo.GetQueueDiagnosticsAsync(take, cancellationToken);

    public async Task ResetSyncStateAsync(CancellationToken cancellationToken)
    {
        // Queue state is reset before the checkpoints are cleared, so if the first call throws,
        // the checkpoints stay as they were.
        await _repo.ResetSyncStateAsync(cancellationToken);
        await _metadata.ClearAllCheckpointsAsync(cancellationToken);
    }
}
