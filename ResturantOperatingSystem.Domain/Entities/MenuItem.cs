using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A dish or drink on the menu that recipe lines and order lines refer to.
/// </summary>
public sealed class MenuItem : AuditableEntity<Guid>
{
}
