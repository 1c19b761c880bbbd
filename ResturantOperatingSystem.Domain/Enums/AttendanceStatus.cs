/*
 * Daily attendance outcomes; values start at 1, leaving 0 undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum AttendanceStatus
{
    Present = 1,
    Absent = 2,
    Late = 3,
    HalfDay = 4
}
