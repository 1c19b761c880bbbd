using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A customer an order can be placed for.
/// </summary>
public sealed class Customer : AuditableEntity<Guid>
{
}
