/*
 * Immutable branch expense record whose category is an optional name rather than an id.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchExpenseSnapshot(
    Guid Id,
    Guid BranchId,
    string? CategoryName,
    decimal Amount,
    string? Notes,
    DateTimeOffset ExpenseDateUtc);
