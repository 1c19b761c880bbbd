/*
 * A period when a dining table is in use, from OpenedAtUtc until ClosedAtUtc, optionally with a
 * waiter; active by default.
 */
using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class TableSession : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid TableId { get; set; }

    public Guid? WaiterId { get; set; }

    public DateTimeOffset OpenedAtUtc { get; set; }

    public DateTimeOffset? ClosedAtUtc { get; set; }

    public bool IsActive { get; set; } = true;

    public DiningTable Table { get; set; } = null!;
}
