/*
 * Kinds of floor layout element; values start at 1, leaving 0 undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum FloorLayoutElementType
{
    Bar = 1,
    Entrance = 2,
    Custom = 3
}
