/*
 * Plain mutable data types for payments, kitchen tickets, stock adjustments, expenses, shift
 * drafts, orders and order lines, cached expense categories, per-method shift totals and sync
 * bookkeeping (queued operations, conflicts, checkpoints and run summaries). None of them has
 * behaviour or navigation properties. Records relate only through matching Guid values such as
 * OrderId, BranchId or OperationId, so nothing in these types checks that a referenced row exists.
 * Non-nullable strings start as an empty string or a fixed literal, so a new object never holds
 * null there. Unset Guid, DateOnly and DateTimeOffset properties keep their defaults, such as
 * Guid.Empty.
 */
namespace ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

public sealed class OrderPaymentEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid OrderId { get; set; }
    /// <summary>
    /// Money amounts in these types are decimal, so a sum such as 0.10 plus 0.20 stays exactly 0.30
    /// and picks up no binary floating-point error.
    /// </summary>
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public DateTimeOffset PaidAtUtc { get; set; }
}

public sealed class KdsTicketEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid OrderId { get; set; }
    /// <summary>
    /// Statuses are free strings that start at the literal shown. No set of allowed values is
    /// enforced here, so a caller's misspelled status is stored as it is.
    /// </summary>
    public string TicketStatus { get; set; } = "Pending";
    public DateTimeOffset CreatedUtc { get; set; }
}

public sealed class InventoryAdjustmentEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid StockItemId { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// UnitCost, SourceType and SourceId may all be null, so an adjustment can be stored with no
    /// cost and with no link to whatever caused it.
    /// </summary>
    public decimal? UnitCost { get; set; }
    public string Type { get; set; } = "Adjustment";
    public string? SourceType { get; set; }
    public Guid? SourceId { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
}

public sealed class BranchExpenseEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset ExpenseDateUtc { get; set; }
}

public sealed class PosShiftDraftEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string ShiftCode { get; set; } = string.Empty;
    public string ShiftName { get; set; } = string.Empty;
    /// <summary>
    /// CloseDateUtc holds only a date, while the shift window and the open and close moments keep
    /// full timestamps with an offset.
    /// </summary>
    public DateOnly CloseDateUtc { get; set; }
    public DateTimeOffset ShiftStartUtc { get; set; }
    public DateTimeOffset ShiftEndUtc { get; set; }
    public DateTimeOffset OpenedAtUtc { get; set; }
    public Guid? OpenedByUserId { get; set; }
    public string? OpenedByUserName { get; set; }
    /// <summary>
    /// The closing fields are nullable and nothing here ties them to IsFinalized, so readers cannot
    /// assume ClosedAtUtc is set whenever IsFinalized is true, or the reverse.
    /// </summary>
    public DateTimeOffset? ClosedAtUtc { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public string? ClosedByUserName { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// CountedCash and CashOverShort are nullable, which keeps a count not yet entered apart from a
    /// counted zero. Nothing in this type derives CashOverShort from ExpectedCash and CountedCash.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal? CashOverShort { get; set; }
    public int TotalTransactions { get; set; }
    public decimal TotalPayments { get; set; }
    public string? Notes { get; set; }
    public bool IsFinalized { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

public sealed class SyncCheckpointEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Module is a free string key, and nothing in this type stops two checkpoints from sharing the
    /// same Module.
    /// </summary>
    public string Module { get; set; } = string.Empty;
    public DateTimeOffset LastPulledUtc { get; set; }
}

public sealed class SyncRunEntity
{
    public Guid Id { get; set; }
    public DateTimeOffset AttemptUtc { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset EndedUtc { get; set; }
    public Guid? BranchId { get; set; }
    public bool IsOnline { get; set; }
    public bool IsAuthenticated { get; set; }
    /// <summary>
    /// The push and pull counters are stored as given. This type does not require the accepted,
    /// duplicate, conflict and failed counts to add up to PushAttemptedCount.
    /// </summary>
    public int PushQueuedCount { get; set; }
    public int PushAttemptedCount { get; set; }
    public int PushAcceptedCount { get; set; }
    public int PushDuplicateCount { get; set; }
    public int PushConflictCount { get; set; }
    public int PushFailedCount { get; set; }
    public string? PullStatus { get; set; }
    public string? PullMessage { get; set; }
    public DateTimeOffset? PullSnapshotUtc { get; set; }
    public int PullTotalChangedCount { get; set; }
    public int PullTotalDeletedCount { get; set; }
    public int PullDiningTablesCount { get; set; }
    public int PullDeletedDiningTablesCount { get; set; }
    public int PendingCount { get; set; }
    public int FailedCount { get; set; }
    public int ConflictCount { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string? LastError { get; set; }
}

public sealed class OrderEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? KotNumber { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerContact { get; set; }
    /// <summary>
    /// The defaults use different casing ("dinein" against "Placed" and "Unpaid"), so any string
    /// comparison on these fields has to follow each field's own convention.
    /// </summary>
    public string ServiceMode { get; set; } = "dinein";
    public Guid? TableId { get; set; }
    public string? TableName { get; set; }
    public Guid? WaiterId { get; set; }
    public string? WaiterName { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "Placed";
    public string PaymentStatus { get; set; } = "Unpaid";
    public decimal SubtotalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal ServiceChargeAmount { get; set; }
    /// <summary>
    /// TotalAmount is stored, not computed from the subtotal, discount, tax and service charge, so
    /// writers must keep it consistent with those parts.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
}

public sealed class OrderLineEntity
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid MenuItemId { get; set; }
    public string MenuItemName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// LineTotal is stored, not derived, so writers must keep it in step with its parts. For
    /// example, 2 × 4.50 is saved as 9.00.
    /// </summary>
    public decimal LineTotal { get; set; }
    public string Status { get; set; } = "Pending";
}

public sealed class ExpenseCategoryCacheEntity
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public sealed class PosShiftMethodTotalEntity
{
    /// <summary>
    /// This key is a long, while every other type here uses a Guid. Nothing here enforces one row
    /// per Method for a given ShiftCloseId.
    /// </summary>
    public long Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid ShiftCloseId { get; set; }
    public string Method { get; set; } = string.Empty;
    public int PaymentsCount { get; set; }
    public decimal Amount { get; set; }
}

public sealed class SyncQueueItemEntity
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid BranchId { get; set; }
    public string Module { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>
    /// Status is a bare int with no named values in this type. Attempts counts tries, and a null
    /// NextAttemptUtc means no retry time has been set.
    /// </summary>
    public int Status { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttemptUtc { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

public sealed class SyncConflictEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// OperationId matches the field of the same name on SyncQueueItemEntity, and that value is the
    /// only link from a conflict back to its queued operation. Details is free text.
    /// </summary>
    public Guid OperationId { get; set; }
    public string Module { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset LoggedUtc { get; set; }
}
