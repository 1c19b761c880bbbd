/*
 * Declares storage for sync run diagnostic entries: adding one run, reading recent runs, and
 * clearing stored runs.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface ISyncRunRepository
{
    Task AddRunAsync(SyncRunDiagnosticEntry run, CancellationToken cancellationToken);
    
    /// <summary>
    /// take bounds how many entries are returned.
    /// </summary>
    Task<IReadOnlyList<SyncRunDiagnosticEntry>> GetRecentRunsAsync(int take, CancellationToken cancellationToken);
    
    Task ClearRunsAsync(CancellationToken cancellationToken);
}
