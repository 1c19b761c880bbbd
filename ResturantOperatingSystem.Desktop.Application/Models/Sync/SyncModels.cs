/*
 * Immutable positional records that carry sync data: a queued entity change with its retry
 * bookkeeping, a summary of sync state, and an operation envelope; as records they compare by
 * value.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record SyncQueueItemModel(
    Guid Id,
    Guid OperationId,
    Guid BranchId,
    string Module,
    string EntityType,
    Guid EntityId,
    string OperationType,
    string PayloadJson,
    SyncQueueStatus Status,
    int Attempts,
    DateTimeOffset? NextAttemptUtc,
    string? LastError,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// The last four parameters default to null, so callers can build a snapshot from only the first
/// six values.
/// </summary>
public sealed record SyncStatusSnapshot(
    bool IsSyncing,
    int PendingCount,
    int FailedCount,
    int ConflictCount,
    DateTimeOffset? LastSuccessUtc,
    string StatusText,
    DateTimeOffset? LastAttemptUtc = null,
    DateTimeOffset? NextRetryUtc = null,
    string? LastError = null,
    string? LastPullResult = null);

/// <summary>
/// The entity payload travels as a string.
/// </summary>
public sealed record SyncOperationEnvelope(
    Guid OperationId,
    Guid BranchId,
    string Module,
    string EntityType,
    Guid EntityId,
    string Operation,
    string Payload,
    DateTimeOffset OccurredUtc,
    string ClientVersion);
