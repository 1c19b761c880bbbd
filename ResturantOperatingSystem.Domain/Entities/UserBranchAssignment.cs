/*
 * Links a user to a branch; IsDefault marks which assignment is the user's default.
 */
using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class UserBranchAssignment : Entity<long>
{
    public Guid UserId { get; set; }

    public Guid BranchId { get; set; }

    public bool IsDefault { get; set; }
}
