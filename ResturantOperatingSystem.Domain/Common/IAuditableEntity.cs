/*
 * Contract for creation, update and soft-delete stamps, so they can be read and set through the
 * interface whatever the entity type.
 */
namespace ResturantOperatingSystem.Domain.Common;

public interface IAuditableEntity
{
    DateTimeOffset CreatedAtUtc { get; set; }

    Guid? CreatedByUserId { get; set; }

    DateTimeOffset? UpdatedAtUtc { get; set; }

    Guid? UpdatedByUserId { get; set; }

    bool IsDeleted { get; set; }

    DateTimeOffset? DeletedAtUtc { get; set; }

    Guid? DeletedByUserId { get; set; }
}
