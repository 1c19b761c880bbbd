/*
 * Marks an entity as belonging to one branch through BranchId.
 */
namespace ResturantOperatingSystem.Domain.Common;

public interface IBranchEntity
{
    Guid BranchId { get; set; }
}
