using System.Text.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Records stock adjustments for the signed-in branch locally and queues each one for upload.
/// </summary>
internal sealed class InventoryOpsService : IInventoryOpsService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _repo;
    private readonly ISyncQueueService _queue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public InventoryOpsService(
        ILocalSessionStore sessionStore,
        IOperationalRepository repo,
        ISyncQueueService queue,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _repo = repo;
        _queue = queue;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// Checks run in order: permission, authenticated session with a branch, non-zero quantity.
    /// A positive quantity adds stock and a negative one removes it. The row is saved before it is
    /// queued, so a failed save queues nothing.
    /// </summary>
    public async Task<Guid> QueueAdjustmentAsync(Guid stockItemId, decimal quantity, string? notes, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Inventory, "You do not have permission to adjust inventory.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            throw new InvalidOperationException("No authenticated session.");
        }

        if (quantity == 0)
        {
            throw new InvalidOperationException("Adjustment quantity must not be zero.");
        }

        var branchId = session.BranchId.Value;
        // Whitespace-only notes are stored as null; other notes are trimmed.
        var noteValue = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        var id = await _repo.AddInventoryAdjustmentAsync(branchId, stockItemId, quantity, noteValue, cancellationToken);
        var payload = JsonSerializer.Serialize(new
        {
            id,
            stockItemId,
            quantity,
            unitCost = (decimal?)null,
            notes = noteValue,
            atUtc = DateTimeOffset.UtcNow
        });
        await _queue.EnqueueAsync(SyncQueueFactory.Create(branchId, "inventory", "adjustment", id, "adjust", payload), cancellationToken);
        return id;
    }
}
