using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Services;

/// <summary>
/// Wakes the sync worker. Requests made while one is already waiting fold into it, and
/// RequestSync never blocks, so it can be called after every enqueue.
/// </summary>
internal sealed class DesktopSyncAutomationTrigger : ISyncAutomationTrigger
{
    private readonly SemaphoreSlim _requested = new(0, 1);

    public void RequestSync()
    {
        try
        {
            _requested.Release();
        }
        catch (SemaphoreFullException)
        {
            // A request is already waiting.
        }
    }

    /// <summary>
    /// Returns true when a sync was requested, false when the timeout passed first.
    /// </summary>
    public Task<bool> WaitForRequestAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _requested.WaitAsync(timeout, cancellationToken);
}
