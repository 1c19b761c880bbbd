/*
 * Ways an order can be paid; values start at 1, leaving 0 undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum OrderPaymentMethod
{
    Cash = 1,
    Card = 2,
    Wallet = 3,
    BankTransfer = 4
}
