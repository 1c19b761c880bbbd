/*
 * Payment state of a purchase invoice, from unpaid to paid, or cancelled.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum PurchaseInvoiceStatus
{
    Unpaid = 1,
    PartiallyPaid = 2,
    Paid = 3,
    Cancelled = 4
}
