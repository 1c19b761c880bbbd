using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class DiningTable : AuditableEntity<Guid>
{
}
