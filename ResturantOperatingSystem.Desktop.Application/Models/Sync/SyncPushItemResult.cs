/*
 * Outcome of pushing one sync operation: accepted, duplicate and conflict flags plus an optional
 * error.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record SyncPushItemResult(
    Guid OperationId,
    bool Accepted,
    bool Duplicate,
    bool Conflict,
    string? Error);
