/*
 * States of a payroll run, from draft to paid or cancelled.
 */
namespace ResturantOperatingSystem.Domain.Enums;

public enum PayrollRunStatus
{
    Draft = 1,
    Approved = 2,
    Paid = 3,
    Cancelled = 4
}
