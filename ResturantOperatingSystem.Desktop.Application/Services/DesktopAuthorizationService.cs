/*
 * Turns the stored session's roles and permission keys into yes/no answers for pages, top tabs and
 * data areas. GetSnapshotAsync walks RouteCatalog once to build the allowed route set, the default
 * route and the top navigation links. CanAccessRouteAsync normalizes an address and lets the first
 * catalog template that matches it decide. CanRead/CanMutate and their Ensure variants check a
 * single area. The only instance state is the session store; the role lists and route table are
 * static, and HasPermission and IsFullAccess are the shared rules behind every answer.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Derives route, tab and area access from the current local session, read again on every call so
/// sign-in, sign-out and branch switches take effect at once. Permission keys have the form
/// "{Area}.{Action}" or "Crud.{Area}.{Action}": any key of an area grants read, and a Create,
/// Update, Delete or Manage action grants mutate. Full-access roles are granted everything.
/// </summary>
internal sealed class DesktopAuthorizationService : IDesktopAuthorizationService
{
    /// <summary>
    /// Used as the DefaultRoute when no catalog route is allowed, and exempted from every check in
    /// CanAccessRouteAsync.
    /// </summary>
    private const string AccessDeniedRoute = "/access-denied";
    /// <summary>
    /// Compared ordinally and case-sensitively, both in GetSnapshotAsync and in RouteMatches, so
    /// templates must spell the placeholder exactly like this.
    /// </summary>
    private const string GuidSegment = "{guid}";
    /// <summary>
    /// Matched against session roles ignoring case but otherwise exactly, so spellings with and
    /// without a space are listed separately: "Platform Admin" would not match "PlatformAdmin".
    /// </summary>
    private static readonly string[] FullAccessRoles = { "Owner", "Admin", "PlatformAdmin", "Platform Admin" };
    /// <summary>
    /// Manager roles only turn on the sidebar; they grant no route or area by themselves.
    /// </summary>
    private static readonly string[] ManagerRoles = { "BranchManager", "Branch Manager" };
    /// <summary>
    /// Besides these three, any action whose text contains "Manage" also grants mutate; see
    /// HasPermission.
    /// </summary>
    private static readonly string[] MutateActions = { "Create", "Update", "Delete" };
    /// <summary>
    /// Areas of the "/operations" section route, which opens when any one of these seven areas can
    /// be read.
    /// </summary>
    private static readonly DesktopPermissionArea[] OperationsAreas =
    {
        DesktopPermissionArea.Orders,
        DesktopPermissionArea.Pos,
        DesktopPermissionArea.Kds,
        DesktopPermissionArea.Customers,
        DesktopPermissionArea.Menu,
        DesktopPermissionArea.Inventory,
        DesktopPermissionArea.Purchasing
    };
    /// <summary>
    /// Areas of the "/finance" section route, which opens when any one of these three areas can be
    /// read.
    /// </summary>
    private static readonly DesktopPermissionArea[] FinanceAreas =
    {
        DesktopPermissionArea.Accounting,
        DesktopPermissionArea.Treasury,
        DesktopPermissionArea.Expenses
    };

    /// <summary>
    /// The shell's routes in navigation order, each with the areas that open it; the first allowed
    /// page becomes the default route. "{guid}" matches one Guid segment. A route with no areas is
    /// open to full-access roles only.
    /// </summary>
    private static readonly (string Route, DesktopPermissionArea[] Areas)[] RouteCatalog =
    {
        ("/", new[] { DesktopPermissionArea.Dashboard }),
        ("/orders", new[] { DesktopPermissionArea.Orders }),
        ("/operations/waiter-workspace", new[] { DesktopPermissionArea.Orders }),
        ("/operations/waiter-board", new[] { DesktopPermissionArea.Orders }),
        ("/orders/create", new[] { DesktopPermissionArea.Orders }),
        ("/orders/{guid}", new[] { DesktopPermissionArea.Orders }),
        ("/pos", new[] { DesktopPermissionArea.Pos }),
        ("/kds", new[] { DesktopPermissionArea.Kds }),
        ("/operations/customers", new[] { DesktopPermissionArea.Customers }),
        ("/master-data/menu-items", new[] { DesktopPermissionArea.Menu }),
        ("/menu", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/menu-items/create", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/menu-items/{guid}/edit", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/menu-categories", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/menu-categories/create", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/menu-categories/{guid}/edit", new[] { DesktopPermissionArea.Menu }),
        ("/master-data/inventory", new[] { DesktopPermissionArea.Inventory }),
        ("/inventory", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/inventory/adjustment", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/inventory/transfer", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/inventory/wastage", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/inventory/ledger", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/stock-items", new[] { DesktopPermissionArea.Inventory }),
        ("/master-data/suppliers", new[] { DesktopPermissionArea.Purchasing }),
        ("/master-data/purchase-orders", new[] { DesktopPermissionArea.Purchasing }),
        ("/master-data/goods-received", new[] { DesktopPermissionArea.Purchasing }),
        ("/master-data/expenses", new[] { DesktopPermissionArea.Expenses }),
        ("/expenses", new[] { DesktopPermissionArea.Expenses }),
        ("/master-data/expense-categories", new[] { DesktopPermissionArea.Expenses }),
        ("/finance/dashboard", new[] { DesktopPermissionArea.Accounting }),
        ("/finance/accounting", new[] { DesktopPermissionArea.Accounting }),
        ("/finance/treasury", new[] { DesktopPermissionArea.Treasury }),
        ("/reports", new[] { DesktopPermissionArea.Reporting }),
        ("/people", new[] { DesktopPermissionArea.Hr }),
        ("/people/employees", new[] { DesktopPermissionArea.Hr }),
        ("/people/attendance", new[] { DesktopPermissionArea.Hr }),
        ("/people/leave", new[] { DesktopPermissionArea.Hr }),
        ("/people/payroll", new[] { DesktopPermissionArea.Hr }),
        ("/security/roles-permissions", new[] { DesktopPermissionArea.Identity }),
        ("/security/permission-board", new[] { DesktopPermissionArea.Identity }),
        ("/settings/diagnostics", new[] { DesktopPermissionArea.Identity }),
        ("/security/branches-settings", new[] { DesktopPermissionArea.Branches }),
        // Section routes of the top tabs, open when any area of the section is.
        ("/operations", OperationsAreas),
        ("/finance", FinanceAreas),
        ("/danger/reset-demo-data", Array.Empty<DesktopPermissionArea>())
    };

    private readonly ILocalSessionStore _sessionStore;

    public DesktopAuthorizationService(ILocalSessionStore sessionStore)
    {
        _sessionStore = sessionStore;
    }

    /// <summary>
    /// Builds the whole snapshot from one session read; an unauthenticated session yields the Empty
    /// snapshot, with no routes at all.
    /// </summary>
    public async Task<DesktopAuthorizationSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated)
        {
            return DesktopAuthorizationSnapshot.Empty;
        }

        // Case-insensitive sets, so the UI's later lookups ignore case, and duplicate roles or
        // keys in the session collapse into one entry.
        var roles = new HashSet<string>(session.Roles, StringComparer.OrdinalIgnoreCase);
        var permissions = new HashSet<string>(session.Permissions, StringComparer.OrdinalIgnoreCase);
        // Computed once; when true every route without a Guid placeholder is allowed below.
        var isFullAccess = IsFullAccess(session);
        var allowedRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? defaultRoute = null;
        // Catalog order decides the default route. Example: a user whose only key is "Kds.View"
        // fails "/" (Dashboard) and every Orders and Pos entry, so "/kds" becomes the default;
        // "/operations" is allowed too, because Kds is one of the OperationsAreas.
        foreach (var (route, areas) in RouteCatalog)
        {
            // Templates with a Guid placeholder are not concrete routes, so they are left out of
            // the allowed set; CanAccessRouteAsync still matches them against real paths.
            if (route.Contains(GuidSegment, StringComparison.Ordinal) || !IsAllowed(areas, isFullAccess, permissions))
            {
                continue;
            }

            allowedRoutes.Add(route);
            // The ??= keeps the first allowed route, so later catalog entries never replace it.
            defaultRoute ??= route;
        }

        // Each tab depends on one catalog route: "/people" needs Hr, "/reports" needs Reporting,
        // and the section routes need any of their areas.
        var canDashboard = allowedRoutes.Contains("/");
        var canOperations = allowedRoutes.Contains("/operations");
        var canFinance = allowedRoutes.Contains("/finance");
        var canPeople = allowedRoutes.Contains("/people");
        var canReports = allowedRoutes.Contains("/reports");
        var topNavLinks = new List<DesktopTopNavLink>();
        if (canDashboard) topNavLinks.Add(new DesktopTopNavLink("/", "Dashboard", MatchAll: true));
        if (canOperations) topNavLinks.Add(new DesktopTopNavLink("/operations", "Operations"));
        if (canFinance) topNavLinks.Add(new DesktopTopNavLink("/finance", "Finance"));
        if (canPeople) topNavLinks.Add(new DesktopTopNavLink("/people", "People"));
        if (canReports) topNavLinks.Add(new DesktopTopNavLink("/reports", "Reports"));

        // ShowSidebar tests ManagerRoles against the case-insensitive role set, so a role stored
        // as "branchmanager" also shows it.
        return new DesktopAuthorizationSnapshot(
            IsAuthenticated: true,
            IsFullAccessRole: isFullAccess,
            ShowSidebar: isFullAccess || ManagerRoles.Any(roles.Contains),
            DefaultRoute: defaultRoute ?? AccessDeniedRoute,
            Roles: roles,
            Permissions: permissions,
            AllowedRoutes: allowedRoutes,
            TopNavLinks: topNavLinks,
            CanDashboardTab: canDashboard,
            CanOperationsTab: canOperations,
            CanFinanceTab: canFinance,
            CanPeopleTab: canPeople,
            CanReportsTab: canReports);
    }

    /// <summary>
    /// An absolute URI is reduced to its path; query, fragment and a trailing "/" are ignored and
    /// case does not matter. The access-denied page is always open, so a redirect there cannot loop.
    /// </summary>
    public async Task<bool> CanAccessRouteAsync(string routeOrAbsoluteUri, CancellationToken cancellationToken)
    {
        // Example: "/orders/?tab=2#top" becomes "/orders", which then matches the "/orders"
        // template.
        var path = NormalizeRoute(routeOrAbsoluteUri);
        // Checked before the session is read, so the page stays reachable even when signed out.
        if (string.Equals(path, AccessDeniedRoute, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated)
        {
            return false;
        }

        // Full-access roles pass for any path, including paths that are not in the catalog.
        var isFullAccess = IsFullAccess(session);
        if (isFullAccess)
        {
            return true;
        }

        // The first template that matches decides. "/orders/create" cannot be taken by
        // "/orders/{guid}", because "create" does not parse as a Guid.
        foreach (var (route, areas) in RouteCatalog)
        {
            if (RouteMatches(route, path))
            {
                // isFullAccess is always false at this point, so the answer rests only on the
                // route's areas and the permission keys.
                return IsAllowed(areas, isFullAccess, session.Permissions);
            }
        }

        // A path that matches no template is denied to everyone without a full-access role.
        return false;
    }

    /// <summary>
    /// Read needs any key of the area, whatever its action.
    /// </summary>
    public async Task<bool> CanReadAsync(DesktopPermissionArea area, CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        return session.IsAuthenticated && (IsFullAccess(session) || HasPermission(session.Permissions, area, requireMutate: false));
    }

    /// <summary>
    /// Mutate needs a key of the area whose action is Create, Update, Delete or contains "Manage".
    /// </summary>
    public async Task<bool> CanMutateAsync(DesktopPermissionArea area, CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        return session.IsAuthenticated && (IsFullAccess(session) || HasPermission(session.Permissions, area, requireMutate: true));
    }

    /// <summary>
    /// Throws UnauthorizedAccessException with the caller's message, letting services stop before
    /// touching any data.
    /// </summary>
    public async Task EnsureReadAsync(DesktopPermissionArea area, string errorMessage, CancellationToken cancellationToken)
    {
        if (!await CanReadAsync(area, cancellationToken))
        {
            throw new UnauthorizedAccessException(errorMessage);
        }
    }

    public async Task EnsureMutateAsync(DesktopPermissionArea area, string errorMessage, CancellationToken cancellationToken)
    {
        if (!await CanMutateAsync(area, cancellationToken))
        {
            throw new UnauthorizedAccessException(errorMessage);
        }
    }

    /// <summary>
    /// Roles are not trimmed, so " Owner" with a leading space does not count as full access.
    /// </summary>
    private static bool IsFullAccess(LocalSessionSnapshot session) =>
        session.Roles.Any(role => FullAccessRoles.Contains(role, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Any over an empty array is false, which is how an entry with no areas stays closed to
    /// everyone but full-access roles.
    /// </summary>
    private static bool IsAllowed(DesktopPermissionArea[] areas, bool isFullAccess, IReadOnlySet<string> permissions) =>
        isFullAccess || areas.Any(area => HasPermission(permissions, area, requireMutate: false));

    /// <summary>
    /// Matches "{Area}.{Action}" and "Crud.{Area}.{Action}" keys, ignoring case.
    /// </summary>
    private static bool HasPermission(IReadOnlySet<string> permissions, DesktopPermissionArea area, bool requireMutate)
    {
        // The enum member name is the expected area segment; case is ignored, so "HR.View" matches
        // Hr, but a key for a different name such as "People.View" does not.
        var areaName = area.ToString();
        foreach (var permission in permissions)
        {
            // Empty segments are dropped and each segment is trimmed: " orders . create " and
            // "Orders..Create" both become ["orders", "Create"] or ["Orders", "Create"].
            var parts = permission.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A leading "Crud" shifts the area to the second segment. Example: "Crud.Menu.Update"
            // gives offset 1, area "Menu" and action "Update"; "Crud.View" has only two parts,
            // fewer than the three it needs, so it is skipped, as is a bare "Orders".
            var offset = parts.Length > 0 && string.Equals(parts[0], "Crud", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (parts.Length < offset + 2 || !string.Equals(parts[offset], areaName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the segment right after the area is the action; "Orders.Create.Extra" counts as
            // "Create".
            var action = parts[offset + 1];
            // Example: for Inventory, "Inventory.View" grants read but not mutate, while
            // "Inventory.ManageStock" grants both through the "Manage" substring test.
            if (!requireMutate
                || MutateActions.Contains(action, StringComparer.OrdinalIgnoreCase)
                || action.Contains("Manage", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Also reached when the permission set is empty.
        return false;
    }

    private static string NormalizeRoute(string routeOrAbsoluteUri)
    {
        // A null or blank input becomes empty here and ends up as "/", the dashboard route.
        var value = routeOrAbsoluteUri?.Trim() ?? string.Empty;
        // A leading "/" is always a relative route (on Unix it would also parse as a file URI).
        if (!value.StartsWith('/') && Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            value = uri.AbsolutePath;
        }

        // The cut runs after the URI step, so query and fragment are removed from relative routes
        // as well.
        var cut = value.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0)
        {
            value = value[..cut];
        }

        // Trim removes every leading and trailing slash: "//orders//" becomes "/orders", and an
        // empty value becomes "/".
        value = "/" + value.Trim('/');
        return value;
    }

    private static bool RouteMatches(string template, string path)
    {
        // "/" splits into zero segments, so it matches only the root path.
        var templateSegments = template.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var pathSegments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Segment counts must be equal, so "/orders/{guid}" never matches "/orders" or
        // "/orders/x/y".
        if (templateSegments.Length != pathSegments.Length)
        {
            return false;
        }

        for (var i = 0; i < templateSegments.Length; i++)
        {
            // A placeholder segment accepts any text Guid.TryParse accepts; literal segments are
            // compared ignoring case.
            var matches = templateSegments[i] == GuidSegment
                ? Guid.TryParse(pathSegments[i], out _)
                : string.Equals(templateSegments[i], pathSegments[i], StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                return false;
            }
        }

        return true;
    }
}
