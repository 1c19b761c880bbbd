/*
 * Marks an entity as belonging to one restaurant through RestaurantId.
 */
namespace ResturantOperatingSystem.Domain.Common;

public interface IRestaurantEntity
{
    Guid RestaurantId { get; set; }
}
