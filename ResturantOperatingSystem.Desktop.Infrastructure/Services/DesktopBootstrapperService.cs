using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Services;

/// <summary>
/// At start, asks the sync worker for a first cycle for the signed-in branch. The first time a
/// branch starts under the current projection version ("projection-bootstrap-v3"), its pull
/// checkpoint is cleared so that cycle pulls a full snapshot.
/// </summary>
internal sealed class DesktopBootstrapperService : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISyncAutomationTrigger _trigger;

    public DesktopBootstrapperService(IServiceScopeFactory scopeFactory, ISyncAutomationTrigger trigger)
    {
        _scopeFactory = scopeFactory;
        _trigger = trigger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var session = await scope.ServiceProvider.GetRequiredService<ILocalSessionStore>().GetSessionAsync(cancellationToken);
            if (!session.IsAuthenticated || session.BranchId is not { } branchId)
            {
                return;
            }

            var metadata = scope.ServiceProvider.GetRequiredService<ILocalMetadataStore>();
            var bootstrapKey = SyncOrchestrator.GetProjectionBootstrapKey(branchId);
            if (await metadata.GetLastPullCheckpointAsync(bootstrapKey, cancellationToken) is null)
            {
                await metadata.ClearCheckpointsByPrefixAsync(SyncOrchestrator.GetCheckpointKey(branchId), cancellationToken);
                await metadata.SetLastPullCheckpointAsync(bootstrapKey, DateTimeOffset.UtcNow, cancellationToken);
            }

            _trigger.RequestSync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed bootstrap leaves the first cycle to the worker's interval.
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
