/*
 * Queues a stock adjustment by item id, quantity and optional notes, returning a Guid.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IInventoryOpsService
{
    Task<Guid> QueueAdjustmentAsync(
        Guid stockItemId,
        decimal quantity,
        string? notes,
        CancellationToken cancellationToken);
}
