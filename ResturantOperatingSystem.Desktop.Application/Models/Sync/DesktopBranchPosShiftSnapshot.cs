/*
 * Immutable record of a branch POS shift: its time window, who opened and closed it, cash figures
 * and payment totals.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// Close time, closer id, counted cash and over/short are nullable, while the closer's name is a
/// plain string.
/// </summary>
public sealed record DesktopBranchPosShiftSnapshot(
    Guid Id,
    Guid BranchId,
    DateOnly CloseDateUtc,
    string ShiftCode,
    string ShiftName,
    DateTimeOffset ShiftStartUtc,
    DateTimeOffset ShiftEndUtc,
    DateTimeOffset OpenedAtUtc,
    Guid? OpenedByUserId,
    string OpenedByUserName,
    DateTimeOffset? ClosedAtUtc,
    Guid? ClosedByUserId,
    string ClosedByUserName,
    decimal OpeningFloat,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? CashOverShort,
    int TotalTransactions,
    decimal TotalPayments,
    string Notes,
    bool IsFinalized,
    DateTimeOffset UpdatedUtc);
