using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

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
    private readonly ILogger<DesktopBootstrapperService> _logger;

    public DesktopBootstrapperService(
        IServiceScopeFactory scopeFactory,
        ISyncAutomationTrigger trigger,
        ILogger<DesktopBootstrapperService> logger)
    {
        _scopeFactory = scopeFactory;
        _trigger = trigger;
        _logger = logger;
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
            var bootstrapKey = $"projection-bootstrap-v3:{branchId:N}";
            if (await metadata.GetLastPullCheckpointAsync(bootstrapKey, cancellationToken) is null)
            {
                await metadata.ClearCheckpointsByPrefixAsync($"projection:{branchId:N}", cancellationToken);
                await metadata.SetLastPullCheckpointAsync(bootstrapKey, DateTimeOffset.UtcNow, cancellationToken);
            }

            _trigger.RequestSync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Sync bootstrap failed.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
