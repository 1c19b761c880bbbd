/*
 * Gives entities identity-based equality: any two Entity<TKey> instances, even of different
 * subclasses, are equal when their Id values match.
 */
namespace ResturantOperatingSystem.Domain.Common;

public abstract class Entity<TKey>
{
    public TKey Id { get; set; } = default!;

    public override bool Equals(object? obj)
    {
        return obj is Entity<TKey> other && EqualityComparer<TKey>.Default.Equals(Id, other.Id);
    }

    public override int GetHashCode() => EqualityComparer<TKey>.Default.GetHashCode(Id);
}
