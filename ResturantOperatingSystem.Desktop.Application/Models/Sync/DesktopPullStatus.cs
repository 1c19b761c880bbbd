/*
 * Six pull outcomes; an unset value defaults to Success (0).
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

public enum DesktopPullStatus
{
    Success,
    AuthRequired,
    BranchMismatch,
    CheckpointInvalid,
    TransientError,
    ServerError
}
