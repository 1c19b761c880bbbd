/*
 * Immutable record holding one order's identifiers, customer, table and waiter details, status,
 * and money amounts from subtotal through total.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

/// <summary>
/// Members declared nullable, such as KotNumber, TableId or WaiterId, may be unset; the others are
/// not.
/// </summary>
public sealed record DesktopBranchOrderSnapshot(
    Guid Id,
    Guid BranchId,
    string OrderNumber,
    string? KotNumber,
    string? CustomerName,
    string? CustomerContact,
    string ServiceMode,
    Guid? TableId,
    string? TableName,
    Guid? WaiterId,
    string? WaiterName,
    string? Notes,
    string Status,
    decimal SubtotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal ServiceChargeAmount,
    decimal TotalAmount,
    DateTimeOffset CreatedUtc);
