using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A table in a branch's dining room that orders and table sessions are seated at.
/// </summary>
public sealed class DiningTable : AuditableEntity<Guid>
{
}
