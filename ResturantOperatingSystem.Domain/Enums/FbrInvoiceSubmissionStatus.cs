/*
 * Submission states of a sales invoice, which starts at Pending.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum FbrInvoiceSubmissionStatus
{
    Pending = 1,
    InProgress = 2,
    Reported = 3,
    Failed = 4,
    Manual = 5
}
