/*
 * Reports online state, raises a parameterless change event, and probes the server on demand.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;

public interface IConnectivityService
{
    bool IsOnline { get; }

    event Action ConnectivityChanged;

    Task<bool> ProbeServerAsync(CancellationToken cancellationToken);
}
