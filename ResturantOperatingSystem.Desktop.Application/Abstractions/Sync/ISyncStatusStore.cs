/*
 * Declares a sync status snapshot, an Update method and a change event with no arguments, so
 * handlers read CurrentStatus.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface ISyncStatusStore
{
    SyncStatusSnapshot CurrentStatus { get; }
    event Action SyncStatusChanged;
    void Update(SyncStatusSnapshot snapshot);
}
