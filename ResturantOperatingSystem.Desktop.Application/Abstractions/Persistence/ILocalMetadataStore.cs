/*
 * Stores last-pull checkpoints keyed by module name. They can be read or set singly, listed by
 * name prefix, or cleared by prefix or all at once.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface ILocalMetadataStore
{
    /// <summary>
    /// Returns a nullable value, so a module with no stored checkpoint must be handled by the
    /// caller.
    /// </summary>
    Task<DateTimeOffset?> GetLastPullCheckpointAsync(string module, CancellationToken cancellationToken);

    Task SetLastPullCheckpointAsync(string module, DateTimeOffset checkpointUtc, CancellationToken cancellationToken);

    /// <summary>
    /// Prefix lookups let related modules share a naming scheme and be listed or cleared together.
    /// </summary>
    Task<IReadOnlyList<LocalPullCheckpoint>> GetCheckpointsByPrefixAsync(string prefix, CancellationToken cancellationToken);

    Task ClearCheckpointsByPrefixAsync(string prefix, CancellationToken cancellationToken);

    Task ClearAllCheckpointsAsync(CancellationToken cancellationToken);
}
