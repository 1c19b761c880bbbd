/*
 * Payment progress of an order, kept apart from OrderStatus; orders start Unpaid.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum PaymentStatus
{
    Unpaid = 1,
    AwaitingPayment = 2,
    Processing = 3,
    Paid = 4,
    Failed = 5,
    Refunded = 6,
    PartiallyPaid = 7
}
