/*
 * Immutable record of one payment against an order, with Method held as free text.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchOrderPaymentSnapshot(
    Guid Id,
    Guid BranchId,
    Guid OrderId,
    decimal Amount,
    string Method,
    DateTimeOffset PaidAtUtc);
