/*
 * Top-level restaurant record with a required Name, active by default.
 */
using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class Restaurant : AuditableEntity<Guid>
{
    public required string Name { get; set; }

    public bool IsActive { get; set; } = true;
}
