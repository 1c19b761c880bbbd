/*
 * Immutable summary of one order for a list view. Positional members hold identity, status and
 * money totals. Init-only properties add optional kitchen, waiter, line-count and action-flag
 * data. Computed properties derive display labels and the amount still owed.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOrderListItem(
    Guid Id,
    string OrderNumber,
    string CustomerName,
    string Status,
    string PaymentStatus,
    string ServiceMode,
    string TableName,
    decimal SubtotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal ServiceChargeAmount,
    decimal TotalAmount,
    decimal PaidAmount,
    DateTimeOffset CreatedUtc)
{
    public string? KotNumber { get; init; }

    public Guid? WaiterId { get; init; }

    public string? WaiterName { get; init; }

    public int ItemCount { get; init; }

    public decimal ItemQuantity { get; init; }

    public string ItemSummary { get; init; } = "-";

    public bool CanSendToKitchen { get; init; }

    public bool CanMoveToServed { get; init; }

    public bool CanCancel { get; init; }

    public bool CanPay { get; init; }

    public int PendingLineCount { get; init; }

    public int InProgressLineCount { get; init; }

    public int ReadyLineCount { get; init; }

    public int ServedLineCount { get; init; }

    /// <summary>
    /// A null or whitespace mode falls back to "Takeaway". Otherwise only the first character is
    /// uppercased, so "delivery" becomes "Delivery".
    /// </summary>
    public string ServiceLabel =>
        string.IsNullOrWhiteSpace(ServiceMode)
            ? "Takeaway"
            : char.ToUpper(ServiceMode[0]) + ServiceMode[1..];

    public string TableLabel =>
        string.IsNullOrWhiteSpace(TableName)
            ? "No table"
            : TableName;

    /// <summary>
    /// Clamped at zero so that overpayment never shows as negative: a total of 50 with 60 paid
    /// gives 0, not -10.
    /// </summary>
    public decimal DueAmount => Math.Max(0, TotalAmount - PaidAmount);
}
