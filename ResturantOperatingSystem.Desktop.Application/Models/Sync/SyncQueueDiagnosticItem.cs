/*
 * Diagnostic snapshot of one sync queue entry, pairing the operation and target entity with its
 * status and retry counters.
 */
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// NextAttemptUtc and LastError are nullable, so an entry may have no scheduled retry or recorded
/// error.
/// </summary>
public sealed record SyncQueueDiagnosticItem(
    Guid Id,
    Guid OperationId,
    Guid BranchId,
    string Module,
    string EntityType,
    Guid EntityId,
    string OperationType,
    SyncQueueStatus Status,
    int Attempts,
    DateTimeOffset? NextAttemptUtc,
    string? LastError,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);
