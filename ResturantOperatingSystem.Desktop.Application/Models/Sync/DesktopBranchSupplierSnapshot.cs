/*
 * Immutable record of one branch supplier, with contact details, a tax registration number and an
 * active flag.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchSupplierSnapshot(
    Guid Id,
    Guid BranchId,
    string Name,
    string Phone,
    string Email,
    string Address,
    string TaxRegistrationNo,
    bool IsActive);
