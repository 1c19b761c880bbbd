/*
 * Checks that entity equality depends on the id alone: the same id with different names is equal,
 * and different ids are not.
 */
using ResturantOperatingSystem.Domain.Entities;

namespace ResturantOperatingSystem.Tests;

public class DomainTests
{
    [Fact]
    public void Entities_are_equal_by_id_alone()
    {
        var id = Guid.NewGuid();
        Assert.Equal(new StockItem { Id = id, Name = "Milk" }, new StockItem { Id = id, Name = "Flour" });
        Assert.NotEqual(new StockItem { Id = id, Name = "Milk" }, new StockItem { Id = Guid.NewGuid(), Name = "Milk" });
    }
}
