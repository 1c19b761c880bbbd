/*
 * Passes sync-run diagnostic entries to and from ISyncRunRepository and adds no logic of its own:
 * each method forwards its arguments and returns the repository's task unchanged, so ordering,
 * limits and errors all come from the repository.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class SyncDiagnosticsStore : ISyncDiagnosticsStore
{
    private readonly ISyncRunRepository _repo;

    public SyncDiagnosticsStore(ISyncRunRepository repo)
    {
        _repo = repo;
    }

    public Task AddRunAsync(SyncRunDiagnosticEntry entry, CancellationToken cancellationToken) => _repo.AddRunAsync(entry, cancellationToken);

    /// <summary>
    /// take reaches the repository exactly as given, with no range check here.
    /// </summary>
    public Task<IReadOnlyList<SyncRunDiagnosticEntry>> GetRecentRunsAsync(int take, CancellationToken cancellationToken) => _repo.GetRecentRunsAsync(take, cancellationToken);

    public Task ClearRunsAsync(CancellationToken cancellationToken) => _repo.ClearRunsAsync(cancellationToken);
}
