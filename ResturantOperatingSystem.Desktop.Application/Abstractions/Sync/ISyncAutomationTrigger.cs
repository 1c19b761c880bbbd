/*
 * Lets callers request a sync; the void call returns no result.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

public interface ISyncAutomationTrigger
{
    void RequestSync();
}
