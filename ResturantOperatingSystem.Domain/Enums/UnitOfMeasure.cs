/*
 * Units for stock items, covering weight, volume and counted pieces.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum UnitOfMeasure
{
    Gram = 1,
    Kilogram = 2,
    Milliliter = 3,
    Liter = 4,
    Piece = 5
}
