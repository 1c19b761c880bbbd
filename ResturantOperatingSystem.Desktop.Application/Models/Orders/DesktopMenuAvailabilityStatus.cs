/*
 * Three menu availability outcomes; Sufficient is 0, the enum default.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public enum DesktopMenuAvailabilityStatus
{
    Sufficient,
    InsufficientIngredients,
    NoRecipeConfigured
}
