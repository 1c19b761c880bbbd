/*
 * Stores one pull checkpoint per sync module, the UTC time of its last pull, in the
 * SyncCheckpoints table of the injected DbContext. Reads use no-tracking queries. Writes load
 * tracked rows, change them and call SaveChangesAsync, so each write commits on its own.
 * Checkpoints can be read or upserted one module at a time, and listed or deleted by module-name
 * prefix or all at once.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed class LocalMetadataStore : ILocalMetadataStore
{
    private readonly DesktopDbContext _db;

    public LocalMetadataStore(DesktopDbContext db)
    {
        _db = db;
    }

    public async Task<DateTimeOffset?> GetLastPullCheckpointAsync(string module, CancellationToken cancellationToken)
    {
        // The row is only read, so no tracking is needed; a module with no row yields null.
        var entity = await _db.SyncCheckpoints
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Module == module, cancellationToken);
        return entity?.LastPulledUtc;
    }

    public async Task SetLastPullCheckpointAsync(string module, DateTimeOffset checkpointUtc, CancellationToken cancellationToken)
    {
        // The row is loaded with tracking so the assignment in the else branch is picked up as a
        // change by SaveChangesAsync.
        var entity = await _db.SyncCheckpoints.FirstOrDefaultAsync(x => x.Module == module, cancellationToken);
        if (entity == null)
        {
            _db.SyncCheckpoints.Add(new SyncCheckpointEntity
            {
                Id = Guid.NewGuid(),
                Module = module,
                LastPulledUtc = checkpointUtc
            });
        }
        else
        {
            entity.LastPulledUtc = checkpointUtc;
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<LocalPullCheckpoint>> GetCheckpointsByPrefixAsync(string prefix, CancellationToken cancellationToken)
    {
        // A null prefix becomes empty, and StartsWith then matches every module name.
        var normalizedPrefix = prefix ?? string.Empty;
        var checkpoints = await _db.SyncCheckpoints
            .AsNoTracking()
            .Where(x => x.Module.StartsWith(normalizedPrefix))
            .OrderBy(x => x.Module)
            .ToListAsync(cancellationToken);

        // The projection runs in memory after the query, so the module-name order is kept.
        return checkpoints
            .Select(x => new LocalPullCheckpoint(x.Module, x.LastPulledUtc))
            .ToList();
    }

    public async Task ClearCheckpointsByPrefixAsync(string prefix, CancellationToken cancellationToken)
    {
        var normalizedPrefix = prefix ?? string.Empty;
        var checkpoints = await _db.SyncCheckpoints
            .Where(x => x.Module.StartsWith(normalizedPrefix))
            .ToListAsync(cancellationToken);
        // When no rows match, the method returns without calling SaveChangesAsync.
        if (checkpoints.Count == 0)
        {
            return;
        }

        _db.SyncCheckpoints.RemoveRange(checkpoints);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task ClearAllCheckpointsAsync(CancellationToken cancellationToken)
    {
        // Every row is loaded into memory first, because RemoveRange takes entity instances.
        var checkpoints = await _db.SyncCheckpoints.ToListAsync(cancellationToken);
        _db.SyncCheckpoints.RemoveRange(checkpoints);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
