/*
 * Records a payment for an order by amount and method, returning a Guid.
 */
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IPosBillingService
{
    Task<Guid> RecordPaymentAsync(Guid orderId, decimal amount, OrderPaymentMethod method, CancellationToken cancellationToken);
}
