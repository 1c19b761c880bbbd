/*
 * Declares storage of sync run diagnostic entries with the same three member signatures as
 * ISyncRunRepository: add, read recent, clear.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface ISyncDiagnosticsStore
{
    Task AddRunAsync(SyncRunDiagnosticEntry entry, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncRunDiagnosticEntry>> GetRecentRunsAsync(int take, CancellationToken cancellationToken);

    Task ClearRunsAsync(CancellationToken cancellationToken);
}
