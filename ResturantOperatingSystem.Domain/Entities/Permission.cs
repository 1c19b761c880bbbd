using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A permission that roles are granted through role permissions.
/// </summary>
public sealed class Permission : AuditableEntity<Guid>
{
}
