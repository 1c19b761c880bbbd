using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

/// <summary>
/// Provides persistence for the outbound sync queue, including inserting new operations, polling pending operations,
/// tracking statuses, logging conflicts, reset support, and collecting operational health data.
/// </summary>
internal sealed class SyncQueueRepository : ISyncQueueRepository
{
    private readonly DesktopDbContext _db;

    public SyncQueueRepository(DesktopDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Enqueues a new sync operation if one with the same OperationId does not already exist.
    /// </summary>
    /// <param name="item">The model representing the sync operation to queue.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public async Task EnqueueAsync(SyncQueueItemModel item, CancellationToken cancellationToken)
    {
        // Deduplication is by OperationId, not by Id, so a repeat enqueue of the same logical
        // change is silently dropped. The check and the insert are separate round trips, so two
        // concurrent enqueues of one OperationId can both pass the check.
        var exists = await _db.SyncQueueItems.AnyAsync(x => x.OperationId == item.OperationId, cancellationToken);
        if (exists)
        {
            return;
        }

        _db.SyncQueueItems.Add(new SyncQueueItemEntity
        {
            Id = item.Id,
            OperationId = item.OperationId,
            BranchId = item.BranchId,
            Module = item.Module,
            EntityType = item.EntityType,
            EntityId = item.EntityId,
            OperationType = item.OperationType,
            PayloadJson = item.PayloadJson,
            Status = (int)item.Status,
            Attempts = item.Attempts,
            NextAttemptUtc = item.NextAttemptUtc,
            LastError = item.LastError,
            CreatedUtc = item.CreatedUtc,
            UpdatedUtc = item.UpdatedUtc
        });

        // Status is stored as its integer value, so changing the numeric values of SyncQueueStatus
        // alters how existing rows are read back.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Retrieves a batch of queued operations that are pending and ready for upload (either never attempted or whose next attempt time has passed).
    /// </summary>
    /// <param name="batchSize">The number of operations to pull in this batch.</param>
    /// <param name="utcNow">The current time used to determine if retry time has elapsed.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of pending sync operation models.</returns>
    public async Task<IReadOnlyList<SyncQueueItemModel>> GetPendingBatchAsync(int batchSize, DateTimeOffset utcNow, CancellationToken cancellationToken)
    {
        // This step only narrows by status; the due-time filter, ordering and limit are applied
        // after the rows are loaded.
        var entities = await _db.SyncQueueItems
            .AsNoTracking()
            .Where(x => x.Status == (int)SyncQueueStatus.Pending || x.Status == (int)SyncQueueStatus.Failed)
            .ToListAsync(cancellationToken);

        // Pending rows are always due regardless of NextAttemptUtc, and Failed rows are due when
        // NextAttemptUtc is null or not later than utcNow. The DateTimeOffset comparison and
        // ordering run in memory after the load, so every Pending and Failed row is read each poll
        // before Take trims the batch. Oldest CreatedUtc goes first; a batchSize of zero yields an
        // empty list.
        return entities
            .Where(x => x.Status == (int)SyncQueueStatus.Pending || x.NextAttemptUtc is null || x.NextAttemptUtc <= utcNow)
            .OrderBy(x => x.CreatedUtc)
            .Take(batchSize)
            .Select(ToModel)
            .ToList();
    }

    /// <summary>
    /// Updates the status and retry tracking information for a queued operation.
    /// </summary>
    /// <param name="id">The unique identifier of the queued operation.</param>
    /// <param name="status">The new status of the operation.</param>
    /// <param name="attempts">The number of attempts to add to the operation's total.</param>
    /// <param name="nextAttemptUtc">The timestamp when the next attempt should be made, or null if not applicable.</param>
    /// <param name="lastError">The error message from the most recent attempt, if any.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public async Task UpdateStatusAsync(Guid id, SyncQueueStatus status, int attempts, DateTimeOffset? nextAttemptUtc, string? lastError, CancellationToken cancellationToken)
    {
        // An unknown id leaves the queue and conflict log untouched and returns without error.
        var item = await _db.SyncQueueItems.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (item is null)
        {
            return;
        }

        item.Status = (int)status;
        // Attempts is added to the stored total, not replaced, so callers pass the increment for
        // this attempt, for example 1 after a single failed upload turns a stored 2 into 3.
        item.Attempts += attempts;
        item.NextAttemptUtc = nextAttemptUtc;
        item.LastError = lastError;
        item.UpdatedUtc = DateTimeOffset.UtcNow;

        // Each call with Conflict adds a new conflict row, so reporting the same operation as
        // Conflict twice logs two conflicts for one OperationId.
        if (status == SyncQueueStatus.Conflict)
        {
            _db.SyncConflicts.Add(new SyncConflictEntity
            {
                Id = Guid.NewGuid(),
                OperationId = item.OperationId,
                Module = item.Module,
                EntityType = item.EntityType,
                EntityId = item.EntityId,
                Details = lastError ?? "Conflict",
                LoggedUtc = DateTimeOffset.UtcNow
            });
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Counts the number of queued operations that match a specific status.
    /// </summary>
    /// <param name="status">The status to count.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>The total count of operations matching the specified status.</returns>
    public Task<int> CountByStatusAsync(SyncQueueStatus status, CancellationToken cancellationToken)
    {
        return _db.SyncQueueItems.CountAsync(x => x.Status == (int)status, cancellationToken);
    }

    /// <summary>
    /// Determines the earliest scheduled retry time for operations currently in a failed state.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>The minimum retry time if any failed operations are awaiting retry; otherwise null.</returns>
    public async Task<DateTimeOffset?> GetNextRetryUtcAsync(CancellationToken cancellationToken)
    {
        var values = await _db.SyncQueueItems
            .AsNoTracking()
            .Where(x => x.Status == (int)SyncQueueStatus.Failed && x.NextAttemptUtc.HasValue)
            .Select(x => x.NextAttemptUtc)
            .ToListAsync(cancellationToken);

        // Min over nullable values returns null for an empty list, so no failed row with a retry
        // time gives null rather than throwing.
        return values.Min();
    }

    /// <summary>
    /// Retrieves the most recent failure or conflict message associated with the queue.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>The last error message recorded on a failed or conflicted operation; or null if none exist.</returns>
    public async Task<string?> GetMostRecentErrorAsync(CancellationToken cancellationToken)
    {
        var errors = await _db.SyncQueueItems
            .AsNoTracking()
            .Where(x => x.Status == (int)SyncQueueStatus.Failed || x.Status == (int)SyncQueueStatus.Conflict)
            .Where(x => x.LastError != null)
            .Select(x => new { x.LastError, x.UpdatedUtc })
            .ToListAsync(cancellationToken);

        // Ordering by UpdatedUtc happens in memory after loading every failed or conflicted row
        // that has an error; the newest update wins.
        return errors
            .OrderByDescending(x => x.UpdatedUtc)
            .Select(x => x.LastError)
            .FirstOrDefault();
    }

    /// <summary>
    /// Retrieves the total number of sync conflicts recorded.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>The total count of sync conflicts.</returns>
    public Task<int> GetConflictCountAsync(CancellationToken cancellationToken)
    {
        return _db.SyncConflicts
            .AsNoTracking()
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Retrieves the most recent sync conflicts, limited by an optional number of records.
    /// </summary>
    /// <param name="take">The maximum number of recent conflicts to return. Defaults to 5 if less than or equal to 0.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of the recent conflicts.</returns>
    public async Task<IReadOnlyList<SyncConflictSummary>> GetRecentConflictsAsync(int take, CancellationToken cancellationToken)
    {
        // A take of zero or below falls back to five; for example take -1 returns up to the five
        // newest conflicts.
        var normalizedTake = take <= 0 ? 5 : take;

        var entities = await _db.SyncConflicts
            .AsNoTracking()
            .Select(x => new SyncConflictSummary(
                x.OperationId,
                x.Module,
                x.EntityType,
                x.EntityId,
                x.Details,
                x.LoggedUtc))
            .ToListAsync(cancellationToken);

        // All conflict rows are loaded and then sorted by LoggedUtc in memory, newest first.
        return entities
            .OrderByDescending(x => x.LoggedUtc)
            .Take(normalizedTake)
            .ToList();
    }

    /// <summary>
    /// Retrieves diagnostic metadata for operations recently moved into a failed or conflict state.
    /// </summary>
    /// <param name="take">The maximum number of diagnostics to return. Defaults to 20 if less than or equal to 0.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of diagnostic details for operations.</returns>
    public async Task<IReadOnlyList<SyncQueueDiagnosticItem>> GetQueueDiagnosticsAsync(int take, CancellationToken cancellationToken)
    {
        // A take of zero or below falls back to twenty rows.
        var normalizedTake = take <= 0 ? 20 : take;

        var entities = await _db.SyncQueueItems
            .AsNoTracking()
            .Where(x => x.Status == (int)SyncQueueStatus.Failed || x.Status == (int)SyncQueueStatus.Conflict)
            .ToListAsync(cancellationToken);

        // Rows are ordered newest UpdatedUtc first after loading all failed and conflicted items,
        // and PayloadJson is left out of the diagnostic shape.
        return entities
            .OrderByDescending(x => x.UpdatedUtc)
            .Take(normalizedTake)
            .Select(x => new SyncQueueDiagnosticItem(
                x.Id,
                x.OperationId,
                x.BranchId,
                x.Module,
                x.EntityType,
                x.EntityId,
                x.OperationType,
                (SyncQueueStatus)x.Status,
                x.Attempts,
                x.NextAttemptUtc,
                x.LastError,
                x.CreatedUtc,
                x.UpdatedUtc))
            .ToList();
    }

    /// <summary>
    /// Clears all outbound sync queue records and sync conflict records.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public async Task ResetSyncStateAsync(CancellationToken cancellationToken)
    {
        // Rows are loaded and tracked so RemoveRange can mark each one deleted; both tables are
        // cleared by the single save below, so a failure there removes neither.
        var queueItemList = await _db.SyncQueueItems.ToListAsync(cancellationToken);
        _db.SyncQueueItems.RemoveRange(queueItemList);

        var conflictList = await _db.SyncConflicts.ToListAsync(cancellationToken);
        _db.SyncConflicts.RemoveRange(conflictList);

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Sets Syncing items last updated at or before the given time back to Pending, keeping their
    /// attempt count. The time comparison runs in memory, as elsewhere in this class.
    /// </summary>
    public async Task ResetStuckSyncingAsync(DateTimeOffset updatedBeforeUtc, CancellationToken cancellationToken)
    {
        var stuck = (await _db.SyncQueueItems
            .Where(x => x.Status == (int)SyncQueueStatus.Syncing)
            .ToListAsync(cancellationToken))
            .Where(x => x.UpdatedUtc <= updatedBeforeUtc)
            .ToList();
        if (stuck.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var item in stuck)
        {
            item.Status = (int)SyncQueueStatus.Pending;
            item.NextAttemptUtc = null;
            item.UpdatedUtc = now;
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes at most maxItems Synced items last updated before the given time, oldest first.
    /// </summary>
    public async Task DeleteSyncedAsync(DateTimeOffset syncedBeforeUtc, int maxItems, CancellationToken cancellationToken)
    {
        var synced = (await _db.SyncQueueItems
            .Where(x => x.Status == (int)SyncQueueStatus.Synced)
            .ToListAsync(cancellationToken))
            .Where(x => x.UpdatedUtc < syncedBeforeUtc)
            .OrderBy(x => x.UpdatedUtc)
            .Take(maxItems)
            .ToList();
        if (synced.Count == 0)
        {
            return;
        }

        _db.SyncQueueItems.RemoveRange(synced);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Status is cast back from its stored integer without range checking, so an unknown stored
    /// value becomes an undefined enum value.
    /// </summary>
    private static SyncQueueItemModel ToModel(SyncQueueItemEntity entity)
    {
        return new SyncQueueItemModel(
            entity.Id,
            entity.OperationId,
            entity.BranchId,
            entity.Module,
            entity.EntityType,
            entity.EntityId,
            entity.OperationType,
            entity.PayloadJson,
            (SyncQueueStatus)entity.Status,
            entity.Attempts,
            entity.NextAttemptUtc,
            entity.LastError,
            entity.CreatedUtc,
            entity.UpdatedUtc);
    }
}
