/*
 * Mutable view models for the waiter screens, all built around one order card type. The workspace
 * sorts cards into active, ready, unassigned-ready and recently served lists. The management board
 * holds unassigned cards plus per-waiter buckets, and each bucket carries its own cards. Every
 * collection starts as an empty array and every flag as false, so an unfilled model reads as empty
 * with no access granted.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

/// <summary>
/// Text fields default to placeholder labels ("Takeaway", "Open", "No active items") rather than
/// empty strings. The nullable fields, including WaiterId, may stay unset.
/// </summary>
public sealed class DesktopWaiterOrderCard
{
    public Guid OrderId { get; set; }

    public string OrderNumber { get; set; } = string.Empty;

    public string? KotNumber { get; set; }

    public string ServiceLabel { get; set; } = "Takeaway";

    public string Status { get; set; } = "Open";

    public string StageLabel { get; set; } = "Open";

    public string? TableName { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    public int ItemCount { get; set; }

    /// <summary>
    /// This is a decimal rather than an integer like ItemCount, so summed quantities may be
    /// fractional.
    /// </summary>
    public decimal ItemQuantity { get; set; }

    public decimal TotalAmount { get; set; }

    public decimal DueAmount { get; set; }

    public Guid? WaiterId { get; set; }

    public string? WaiterName { get; set; }

    public string ItemSummary { get; set; } = "No active items";

    public bool IsReadyToServe { get; set; }
}

public sealed class DesktopWaiterWorkspace
{
    public DateTimeOffset LastUpdatedUtc { get; set; }

    public bool CanRead { get; set; }

    public bool CanUpdate { get; set; }

    public IReadOnlyList<DesktopWaiterOption> Waiters { get; set; } = Array.Empty<DesktopWaiterOption>();

    public IReadOnlyList<DesktopWaiterOrderCard> MyActiveOrders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();

    public IReadOnlyList<DesktopWaiterOrderCard> MyReadyOrders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();

    public IReadOnlyList<DesktopWaiterOrderCard> UnassignedReadyOrders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();

    public IReadOnlyList<DesktopWaiterOrderCard> RecentlyServedOrders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();
}

public sealed class DesktopWaiterBucket
{
    public Guid WaiterId { get; set; }

    public string WaiterName { get; set; } = string.Empty;

    /// <summary>
    /// The count and total are plain settable values, not computed from Orders, so whoever fills
    /// the bucket must keep them consistent with it.
    /// </summary>
    public int ActiveOrderCount { get; set; }

    public decimal ActiveOrderTotal { get; set; }

    public IReadOnlyList<DesktopWaiterOrderCard> Orders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();
}

public sealed class DesktopWaiterManagementBoard
{
    public DateTimeOffset LastUpdatedUtc { get; set; }

    public bool CanRead { get; set; }

    public bool CanManage { get; set; }

    public IReadOnlyList<DesktopWaiterOption> Waiters { get; set; } = Array.Empty<DesktopWaiterOption>();

    public IReadOnlyList<DesktopWaiterOrderCard> UnassignedOrders { get; set; } = Array.Empty<DesktopWaiterOrderCard>();

    public IReadOnlyList<DesktopWaiterBucket> WaiterBuckets { get; set; } = Array.Empty<DesktopWaiterBucket>();
}
