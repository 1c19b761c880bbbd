using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Services;

/// <summary>
/// Drives sync: waits for a request, the interval, the next retry time of a failed item or a
/// return online, then runs one cycle in its own scope. A failed cycle is dropped and the loop
/// goes on.
/// </summary>
internal sealed class SyncBackgroundWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    // Lets a burst of enqueues (an order and its payment steps) go out in one cycle.
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DesktopSyncAutomationTrigger _trigger;
    private readonly IConnectivityService _connectivity;
    private readonly ISyncStatusStore _status;

    public SyncBackgroundWorker(
        IServiceScopeFactory scopeFactory,
        ISyncAutomationTrigger trigger,
        IConnectivityService connectivity,
        ISyncStatusStore status)
    {
        _scopeFactory = scopeFactory;
        _trigger = (DesktopSyncAutomationTrigger)trigger;
        _connectivity = connectivity;
        _status = status;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _connectivity.ConnectivityChanged += OnConnectivityChanged;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await WaitForNextCycleAsync(stoppingToken);
                await Task.Delay(Debounce, stoppingToken);
                await RunCycleAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            _connectivity.ConnectivityChanged -= OnConnectivityChanged;
        }
    }

    private async Task WaitForNextCycleAsync(CancellationToken stoppingToken)
    {
        // A retry time still ahead shortens the wait; one already past is left to the interval, so
        // an offline device does not loop.
        var wait = Interval;
        if (_status.CurrentStatus.NextRetryUtc is { } nextRetryUtc)
        {
            var untilRetry = nextRetryUtc - DateTimeOffset.UtcNow;
            if (untilRetry > TimeSpan.Zero && untilRetry < wait)
            {
                wait = untilRetry;
            }
        }

        await _trigger.WaitForRequestAsync(wait, stoppingToken);
    }

    private async Task RunCycleAsync(CancellationToken stoppingToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<ISyncOrchestrator>();
            await orchestrator.RunSyncCycleAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // The next cycle runs on schedule.
        }
    }

    private void OnConnectivityChanged()
    {
        if (_connectivity.IsOnline)
        {
            _trigger.RequestSync();
        }
    }
}
