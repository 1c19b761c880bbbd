/*
 * Answers access questions for the signed-in desktop user. It can return a whole snapshot, check a
 * route, or check read and mutate rights per permission area. Each check comes as a bool-returning
 * query and as an Ensure variant that returns nothing.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;

public interface IDesktopAuthorizationService
{
    Task<DesktopAuthorizationSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    Task<bool> CanAccessRouteAsync(string routeOrAbsoluteUri, CancellationToken cancellationToken);

    Task<bool> CanReadAsync(DesktopPermissionArea area, CancellationToken cancellationToken);

    Task<bool> CanMutateAsync(DesktopPermissionArea area, CancellationToken cancellationToken);

    /// <summary>
    /// The Ensure variants take an error message in place of returning a bool, pairing one-to-one
    /// with CanReadAsync and CanMutateAsync.
    /// </summary>
    Task EnsureReadAsync(DesktopPermissionArea area, string errorMessage, CancellationToken cancellationToken);

    Task EnsureMutateAsync(DesktopPermissionArea area, string errorMessage, CancellationToken cancellationToken);
}
