/*
 * Discount kinds; None is 0, so an unset value means no discount.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum CustomerDiscountType
{
    None = 0,
    Percentage = 1,
    FixedAmount = 2
}
