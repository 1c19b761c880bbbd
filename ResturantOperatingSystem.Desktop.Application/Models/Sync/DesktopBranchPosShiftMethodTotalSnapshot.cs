/*
 * Immutable record of one payment method's count and amount, tied to a shift by ShiftCloseId.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchPosShiftMethodTotalSnapshot(
    long Id,
    Guid BranchId,
    Guid ShiftCloseId,
    string Method,
    int PaymentsCount,
    decimal Amount);
