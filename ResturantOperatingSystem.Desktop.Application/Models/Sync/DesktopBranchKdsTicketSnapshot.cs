/*
 * Immutable ticket record linking a branch to an order, with its status kept as text.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchKdsTicketSnapshot(
    Guid Id,
    Guid BranchId,
    Guid OrderId,
    string TicketStatus,
    DateTimeOffset CreatedUtc);
