/*
 * Ledger account categories; values start at 1, leaving 0 undefined.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum AccountType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    Expense = 5
}
