/*
 * Builds a new outbound sync queue item in the Pending state for a local change. The item gets two
 * freshly generated GUIDs, a zero count, two null fields, and both timestamps set to the same
 * current UTC instant.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Services;

public static class SyncQueueFactory
{
    public static SyncQueueItemModel Create(
        Guid branchId,
        string module,
        string entityType,
        Guid entityId,
        string operationType,
        string payloadJson)
    {
        var now = DateTimeOffset.UtcNow;
        return new SyncQueueItemModel(
            Guid.NewGuid(),
            Guid.NewGuid(),
            branchId,
            module,
            entityType,
            entityId,
            operationType,
            payloadJson,
            SyncQueueStatus.Pending,
            0,
            null,
            null,
            now,
            now);
    }
}
