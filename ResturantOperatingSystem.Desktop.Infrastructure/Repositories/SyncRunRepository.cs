/*
 * Keeps diagnostic records of sync runs in the local EF Core database, copying each
 * SyncRunDiagnosticEntry field by field into a SyncRunEntity and back. AddRunAsync stores a new
 * run, then trims the table to the 20 newest by AttemptUtc. GetRecentRunsAsync reads the newest
 * rows, and ClearRunsAsync deletes every row. Sorting and paging happen in memory after every row
 * is loaded.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed class SyncRunRepository : ISyncRunRepository
{
    private readonly DesktopDbContext _db;

    public SyncRunRepository(DesktopDbContext db)
    {
        _db = db;
    }

    public async Task AddRunAsync(SyncRunDiagnosticEntry run, CancellationToken cancellationToken)
    {
        _db.SyncRuns.Add(new SyncRunEntity
        {
            Id = run.Id,
            AttemptUtc = run.AttemptUtc,
            StartedUtc = run.StartedUtc,
            EndedUtc = run.EndedUtc,
            BranchId = run.BranchId,
            IsOnline = run.IsOnline,
            IsAuthenticated = run.IsAuthenticated,
            StatusText = run.StatusText,
            PushQueuedCount = run.PushQueuedCount,
            PushAttemptedCount = run.PushAttemptedCount,
            PushAcceptedCount = run.PushAcceptedCount,
            PushDuplicateCount = run.PushDuplicateCount,
            PushConflictCount = run.PushConflictCount,
            PushFailedCount = run.PushFailedCount,
            PullStatus = run.PullStatus,
            PullMessage = run.PullMessage,
            PullSnapshotUtc = run.PullSnapshotUtc,
            PullTotalChangedCount = run.PullTotalChangedCount,
            PullTotalDeletedCount = run.PullTotalDeletedCount,
            PullDiningTablesCount = run.PullDiningTablesCount,
            PullDeletedDiningTablesCount = run.PullDeletedDiningTablesCount,
            PendingCount = run.PendingCount,
            FailedCount = run.FailedCount,
            ConflictCount = run.ConflictCount,
            LastError = run.LastError
        });

        // This first save commits the new row, so the trim below sees it and counts it among the
        // 20 kept.
        await _db.SaveChangesAsync(cancellationToken);

        // Loads every row, sorts newest first and skips 20; with 23 rows, the three with the
        // oldest AttemptUtc are removed.
        var stale = (await _db.SyncRuns
            .ToListAsync(cancellationToken))
            .OrderByDescending(x => x.AttemptUtc)
            .Skip(20)
            .ToList();

        // With 20 or fewer rows there is nothing to trim, so the second save is skipped.
        if (stale.Count == 0)
        {
            return;
        }

        _db.SyncRuns.RemoveRange(stale);
        // The trim is saved separately, so if it fails the new run is already stored.
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SyncRunDiagnosticEntry>> GetRecentRunsAsync(int take, CancellationToken cancellationToken)
    {
        // A take of zero or less falls back to 20, which matches the retention cap; larger values
        // are not capped.
        var normalizedTake = take <= 0 ? 20 : take;

        // AsNoTracking is used because rows are only copied into entries and never changed.
        var rows = await _db.SyncRuns
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // With take 5 and 20 stored rows, this returns the five latest attempts, newest first.
        return rows
            .OrderByDescending(x => x.AttemptUtc)
            .Take(normalizedTake)
            .Select(x => new SyncRunDiagnosticEntry(
                x.Id,
                x.AttemptUtc,
                x.StartedUtc,
                x.EndedUtc,
                x.BranchId,
                x.IsOnline,
                x.IsAuthenticated,
                x.StatusText,
                x.PushQueuedCount,
                x.PushAttemptedCount,
                x.PushAcceptedCount,
                x.PushDuplicateCount,
                x.PushConflictCount,
                x.PushFailedCount,
                x.PullStatus,
                x.PullMessage,
                x.PullSnapshotUtc,
                x.PullTotalChangedCount,
                x.PullTotalDeletedCount,
                x.PullDiningTablesCount,
                x.PullDeletedDiningTablesCount,
                x.PendingCount,
                x.FailedCount,
                x.ConflictCount,
                x.LastError))
            .ToList();
    }

    public async Task ClearRunsAsync(CancellationToken cancellationToken)
    {
        // Rows are loaded so the change tracker can remove them; on an empty table the save has
        // nothing to delete.
        var rows = await _db.SyncRuns.ToListAsync(cancellationToken);
        _db.SyncRuns.RemoveRange(rows);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
