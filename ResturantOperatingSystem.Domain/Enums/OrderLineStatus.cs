/*
 * Per-line preparation progress; RestaurantOrderLine starts at Pending.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum OrderLineStatus
{
    Pending = 1,
    InProgress = 2,
    Ready = 3,
    Served = 4,
    Cancelled = 5
}
