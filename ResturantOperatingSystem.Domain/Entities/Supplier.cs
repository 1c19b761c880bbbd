using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A supplier that supplier payments are made to.
/// </summary>
public sealed class Supplier : AuditableEntity<Guid>
{
}
