/*
 * Immutable record of one logged sync conflict, tied to an operation and entity.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record SyncConflictSummary(
    Guid OperationId,
    string Module,
    string EntityType,
    Guid EntityId,
    string Details,
    DateTimeOffset LoggedUtc);
