using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

/// <summary>
/// A supplier's invoice for purchased stock that supplier payments settle.
/// </summary>
public sealed class PurchaseInvoice : AuditableEntity<Guid>
{
}
