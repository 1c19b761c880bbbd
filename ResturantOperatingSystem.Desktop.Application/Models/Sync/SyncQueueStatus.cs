/*
 * Five queue item states; an unset status defaults to Pending (0).
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public enum SyncQueueStatus
{
    Pending,
    Syncing,
    Synced,
    Failed,
    Conflict
}
