/*
 * Carries one pull's status, plus an optional branch snapshot and message.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public sealed record DesktopPullResult(
    DesktopPullStatus Status,
    DesktopBranchSnapshot? Snapshot,
    string? Message);
