namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// One sync run's diagnostics. PullStatus, PullMessage, PullSnapshotUtc and LastError may be null,
/// so a run with no pull or no error still forms a valid record; the remaining counts and texts
/// always carry values.
/// </summary>
public sealed record SyncRunDiagnosticEntry(
    Guid Id,
    DateTimeOffset AttemptUtc,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    Guid? BranchId,
    bool IsOnline,
    bool IsAuthenticated,
    string StatusText,
    int PushQueuedCount,
    int PushAttemptedCount,
    int PushAcceptedCount,
    int PushDuplicateCount,
    int PushConflictCount,
    int PushFailedCount,
    string? PullStatus,
    string? PullMessage,
    DateTimeOffset? PullSnapshotUtc,
    int PullTotalChangedCount,
    int PullTotalDeletedCount,
    int PullDiningTablesCount,
    int PullDeletedDiningTablesCount,
    int PendingCount,
    int FailedCount,
    int ConflictCount,
    string? LastError);
