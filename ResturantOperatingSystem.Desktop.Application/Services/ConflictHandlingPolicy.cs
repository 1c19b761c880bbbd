namespace ResturantOperatingSystem.Desktop.Application.Services;

internal static class ConflictHandlingPolicy
{
    /// <summary>
    /// A queue item left in Syncing longer than this is treated as abandoned (a crash or a lost
    /// response) and returned to Pending. It exceeds the 30 s HTTP timeout of the push client, so
    /// an item still in flight is never recovered.
    /// </summary>
    public static readonly TimeSpan StuckProcessingWindow = TimeSpan.FromMinutes(2);
}
