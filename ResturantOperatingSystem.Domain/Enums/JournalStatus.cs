/*
 * Journal entry states: draft, posted or reversed; 0 is undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum JournalStatus
{
    Draft = 1,
    Posted = 2,
    Reversed = 3
}
