/*
 * Declares sync queue queries for next retry time, latest error, conflicts and diagnostics, plus a
 * state reset; all six members match ISyncQueueRepository members by name and signature.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface ISyncQueueInspector
{
    Task<DateTimeOffset?> GetNextRetryUtcAsync(CancellationToken cancellationToken);

    Task<string?> GetMostRecentErrorAsync(CancellationToken cancellationToken);

    Task<int> GetConflictCountAsync(CancellationToken cancellationToken);

    /// <summary>
    /// take bounds how many conflict summaries are returned.
    /// </summary>
    Task<IReadOnlyList<SyncConflictSummary>> GetRecentConflictsAsync(int take, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncQueueDiagnosticItem>> GetQueueDiagnosticsAsync(int take, CancellationToken cancellationToken);

    Task ResetSyncStateAsync(CancellationToken cancellationToken);
}
