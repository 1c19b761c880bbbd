/*
 * Implements the sync trigger interface with a RequestSync that does nothing when called.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class NoOpSyncAutomationTrigger : ISyncAutomationTrigger
{
    public void RequestSync()
    {
    }
}
