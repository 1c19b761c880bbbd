using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class PurchaseInvoice : AuditableEntity<Guid>
{
}
