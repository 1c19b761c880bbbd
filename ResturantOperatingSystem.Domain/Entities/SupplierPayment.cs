/*
 * A payment to a supplier in one branch, optionally tied to a specific purchase invoice, which is
 * why PurchaseInvoice is nullable.
 */
using ResturantOperatingSystem.Domain.Common;

namespace ResturantOperatingSystem.Domain.Entities;

public sealed class SupplierPayment : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public required string PaymentNumber { get; set; }

    public Guid SupplierId { get; set; }

    public Guid? PurchaseInvoiceId { get; set; }

    public DateTimeOffset PaymentDateUtc { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// Payment mode and reference are free text.
    /// </summary>
    public string? PaymentMode { get; set; }

    public string? Reference { get; set; }

    public Supplier Supplier { get; set; } = null!;
    public PurchaseInvoice? PurchaseInvoice { get; set; }
}
