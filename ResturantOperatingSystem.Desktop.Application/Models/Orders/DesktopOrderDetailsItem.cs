/*
 * Immutable snapshot of one order's header fields, money totals and line items, with two display
 * values worked out on each read.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopOrderDetailsItem(
    Guid Id,
    string OrderNumber,
    string KotNumber,
    string Status,
    string PaymentStatus,
    string ServiceMode,
    string WaiterName,
    string TableName,
    DateTimeOffset CreatedUtc,
    string CustomerName,
    string CustomerContact,
    string Notes,
    decimal SubtotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal ServiceChargeAmount,
    decimal TotalAmount,
    decimal PaidAmount,
    IReadOnlyList<DesktopOrderDetailsLineItem> Lines)
{
    /// <summary>
    /// A null or blank mode falls back to "Takeaway". Otherwise only the first character is
    /// uppercased, so "dine-in" becomes "Dine-in".
    /// </summary>
    public string ServiceLabel => string.IsNullOrWhiteSpace(ServiceMode)
        ? "Takeaway"
        : char.ToUpper(ServiceMode[0]) + ServiceMode[1..];

    /// <summary>
    /// Overpayment clamps to zero: a total of 50 with 60 paid gives 0, not -10.
    /// </summary>
    public decimal DueAmount => Math.Max(0m, TotalAmount - PaidAmount);
}
