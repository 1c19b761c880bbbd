/*
 * Immutable record carrying email, password, chosen branch identifier and device identifier
 * together.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

public sealed record DesktopLoginRequest(
    string Email,
    string Password,
    Guid BranchId,
    string DeviceId);
