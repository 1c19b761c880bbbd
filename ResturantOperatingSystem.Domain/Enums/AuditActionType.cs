/*
 * Insert, update and delete actions; values start at 1, leaving 0 undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum AuditActionType
{
    Insert = 1,
    Update = 2,
    Delete = 3
}
