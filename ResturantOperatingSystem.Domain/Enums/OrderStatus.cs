/*
 * Order fulfilment states; payment progress is tracked separately in PaymentStatus.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum OrderStatus
{
    Placed = 1,
    SentToKitchen = 2,
    InProgress = 3,
    Ready = 4,
    PartiallyFulfilled = 5,
    Completed = 6,
    Cancelled = 7,
    /// <summary>
    /// Obsolete aliases share the numbers of current members, so a stored old value reads back as
    /// its replacement, e.g. BillRequested and Paid both equal 6, which is Completed.
    /// </summary>
    [Obsolete("Use Placed.")] Open = Placed,
    [Obsolete("Use Placed.")] Seated = Placed,
    [Obsolete("Use Placed.")] Ordering = Placed,
    [Obsolete("Use Completed.")] Served = Completed,
    [Obsolete("Use PartiallyFulfilled.")] PartlyServed = PartiallyFulfilled,
    [Obsolete("Use PaymentStatus.AwaitingPayment and Completed order status.")] BillRequested = Completed,
    [Obsolete("Use PaymentStatus.Processing and Completed order status.")] PaymentInProgress = Completed,
    [Obsolete("Use PaymentStatus.Paid and Completed order status.")] Paid = Completed
}
