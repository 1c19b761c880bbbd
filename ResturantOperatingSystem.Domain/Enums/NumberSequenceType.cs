/*
 * Document kinds whose numbers come from separate sequences; values start at 1, leaving 0
 * undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum NumberSequenceType
{
    PurchaseOrder = 1,
    GoodsReceivedNote = 2,
    PurchaseInvoice = 3,
    SupplierPayment = 4,
    CustomerOrder = 5,
    KitchenOrderTicket = 6,
    JournalEntry = 7,
    SalesInvoice = 8
}
