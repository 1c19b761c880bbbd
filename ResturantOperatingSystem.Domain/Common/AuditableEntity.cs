/*
 * Base for entities keyed by TKey that carry creation, update and soft-delete stamps, joining
 * Entity identity with the IAuditableEntity contract.
 */
namespace ResturantOperatingSystem.Domain.Common;

public abstract class AuditableEntity<TKey> : Entity<TKey>, IAuditableEntity
{
    public DateTimeOffset CreatedAtUtc { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTimeOffset? UpdatedAtUtc { get; set; }

    public Guid? UpdatedByUserId { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedAtUtc { get; set; }

    public Guid? DeletedByUserId { get; set; }
}
