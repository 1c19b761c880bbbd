/*
 * Declares one sync cycle; isManualTrigger is false unless passed.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface ISyncOrchestrator
{
    Task RunSyncCycleAsync(CancellationToken cancellationToken, bool isManualTrigger = false);
}
