/*
 * Kinds of stock movement held in StockTransaction.Type, including paired transfer out and in.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum StockTransactionType
{
    Receipt = 1,
    Consumption = 2,
    Adjustment = 3,
    Wastage = 4,
    TransferOut = 5,
    TransferIn = 6
}
