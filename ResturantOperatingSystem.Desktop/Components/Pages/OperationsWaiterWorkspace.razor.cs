/*
 * Shows the waiter's order workspace, loading it from the workspace service on initialization and
 * again every 15 seconds. The claim-ready and mark-served actions call the service for one order
 * and then reload. Exceptions are caught and their text is kept in _message. The _loading and
 * _saving flags drop overlapping reloads and actions instead of queueing them.
 */
using Microsoft.AspNetCore.Components;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

public partial class OperationsWaiterWorkspace : ComponentBase, IDisposable
{
    [Inject] private IWaiterWorkspaceService WaiterWorkspaceService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Starts empty so the page can render before the first load; a failed reload keeps the last
    /// successful workspace.
    /// </summary>
    private DesktopWaiterWorkspace _workspace = new();
    private bool _loading;
    private bool _saving;
    private string _message = string.Empty;
    private PeriodicTimer? _refreshTimer;
    private CancellationTokenSource? _timerCts;
    private bool _disposed;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
        // A page left during the first load is already disposed and gets no timer.
        if (!_disposed)
        {
            StartAutoRefresh();
        }
    }

    private async Task ReloadAsync()
    {
        // A reload that arrives while another is running, such as a timer tick during an action's
        // reload, is skipped, not queued.
        if (_loading)
        {
            return;
        }

        try
        {
            _loading = true;
            _workspace = await WaiterWorkspaceService.GetWorkspaceAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
        finally
        {
            _loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void StartAutoRefresh()
    {
        _timerCts = new CancellationTokenSource();
        _refreshTimer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // The loop runs on the thread pool, and each tick passes ReloadAsync to the component's
        // dispatcher through InvokeAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                while (_refreshTimer is not null && await _refreshTimer.WaitForNextTickAsync(_timerCts.Token))
                {
                    await InvokeAsync(ReloadAsync);
                }
            }
            catch (OperationCanceledException)
            {
                // expected
            }
        });
    }

    private async Task ClaimReadyAsync(Guid orderId)
    {
        // Both actions share this flag, so a second click on either action is ignored until the
        // pending request finishes.
        if (_saving)
        {
            return;
        }

        try
        {
            _saving = true;
            _message = string.Empty;
            await WaiterWorkspaceService.ClaimReadyAsync(orderId, CancellationToken.None);
            // ReloadAsync catches its own errors, so this catch sees only failures of the claim
            // call.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task MarkServedAsync(Guid orderId)
    {
        if (_saving)
        {
            return;
        }

        try
        {
            _saving = true;
            _message = string.Empty;
            await WaiterWorkspaceService.MarkServedAsync(orderId, CancellationToken.None);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    private void OpenDetails(Guid orderId)
    {
        Navigation.NavigateTo($"/orders/{orderId}");
    }

    public void Dispose()
    {
        _disposed = true;
        // Cancelling ends a pending tick wait with OperationCanceledException, which stops the
        // refresh loop.
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _refreshTimer?.Dispose();
    }
}
