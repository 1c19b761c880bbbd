/*
 * Immutable record holding one branch expense category's id, branch, name and active flag.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopBranchExpenseCategorySnapshot(
    Guid Id,
    Guid BranchId,
    string Name,
    bool IsActive);
