/*
 * A branch-scoped invoice built from one restaurant order, copying its customer details and money
 * totals and tracking submission to an external reporting provider.
 */
namespace ResturantOperatingSystem.Domain.Entities;

using ResturantOperatingSystem.Domain.Common;
using ResturantOperatingSystem.Domain.Enums;

public sealed class SalesInvoice : AuditableEntity<Guid>, IBranchEntity
{
    public Guid BranchId { get; set; }

    public Guid RestaurantOrderId { get; set; }

    /// <summary>
    /// Non-nullable with a default, so an instance can exist before a number is assigned.
    /// </summary>
    public string InvoiceNumber { get; set; } = string.Empty;

    public string? CustomerName { get; set; }

    public string? CustomerContact { get; set; }

    public decimal SubtotalAmount { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal ServiceChargeAmount { get; set; }

    public decimal TotalAmount { get; set; }

    public DateTimeOffset GeneratedAtUtc { get; set; }

    /// <summary>
    /// Submission starts as Pending; LastAttemptedAtUtc and SubmittedAtUtc stamp the attempts and
    /// the submission.
    /// </summary>
    public FbrInvoiceSubmissionStatus SubmissionStatus { get; set; } = FbrInvoiceSubmissionStatus.Pending;

    public DateTimeOffset? LastAttemptedAtUtc { get; set; }

    public DateTimeOffset? SubmittedAtUtc { get; set; }

    public string? ReportingProvider { get; set; }

    public string? ExternalReference { get; set; }

    /// <summary>
    /// Raw request and response bodies of the submission are stored as strings.
    /// </summary>
    public string? RequestPayload { get; set; }

    public string? ResponsePayload { get; set; }

    public RestaurantOrder RestaurantOrder { get; set; } = null!;
}
