/*
 * States of a leave request, from Pending onward; 0 is undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum LeaveRequestStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Cancelled = 4
}
