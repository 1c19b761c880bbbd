using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Holds the latest sync status in memory. Written by the sync cycle and read by the UI, so the
/// snapshot is swapped atomically and the change event is raised after the swap.
/// </summary>
internal sealed class InMemorySyncStatusStore : ISyncStatusStore
{
    private SyncStatusSnapshot _current = new(
        IsSyncing: false,
        PendingCount: 0,
        FailedCount: 0,
        ConflictCount: 0,
        LastSuccessUtc: null,
        StatusText: "Idle");

    public SyncStatusSnapshot CurrentStatus => Volatile.Read(ref _current);

    public event Action? SyncStatusChanged;

    public void Update(SyncStatusSnapshot snapshot)
    {
        Volatile.Write(ref _current, snapshot);
        SyncStatusChanged?.Invoke();
    }
}
