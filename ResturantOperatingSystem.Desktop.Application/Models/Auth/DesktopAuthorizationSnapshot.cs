using System;
using System.Collections.Generic;

namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

/// <summary>
/// Immutable snapshot of one user's desktop authorization. The tab flags, TopNavLinks and
/// AllowedRoutes are separate values and nothing here keeps them consistent, so whoever builds a
/// snapshot must set them together. Record equality compares the set and list members by reference,
/// so two snapshots with the same roles and routes are only equal when they share the same
/// collection instances. Empty is a single shared instance whose sets use case-insensitive ordinal
/// comparison, so a lookup of "ADMIN" or "admin" gives the same result. Sets passed to the
/// constructor keep whatever comparer their creator chose. In Empty the DefaultRoute "/auth/signin"
/// is not in AllowedRoutes, so a fallback to DefaultRoute must not require that route to be
/// allowed.
/// </summary>
public sealed record DesktopAuthorizationSnapshot(
    //  PROPERTY: IsAuthenticated — Shared ROS user authenticated by the server.
    //  DEFAULT: None — Required so this record can never represent an anonymous shared auth session.
    //  SECURITY: Public shared sessions are intentionally outside this model.
    bool IsAuthenticated,

    //  PROPERTY: IsFullAccessRole — Indicates whether the user has an OWNER or ADMIN desktop role.
    //  DEFAULT: None — Required so role-based wildcard access is explicit and reviewable.
    //  SECURITY: Only security/system administration roles may receive all signed-in desktop routes.
    bool IsFullAccessRole,

    //  PROPERTY: ShowSidebar — Indicates whether the in-page sidebar should remain visible for this type of user.
    //  DEFAULT: None — Required so shell layout inherits the server authorization decision.
    //  CONSTRAINT: The top tab bar remains visible for all signed-in desktop users regardless of this value.
    bool ShowSidebar,

    //  PROPERTY: DefaultRoute — First allowed route for the signed-in user.
    //  DEFAULT: None — Required so unauthorized route fallback stays deterministic.
    //  SECURITY: Normal users cannot silently resume a protected default page from stale shell state.
    string DefaultRoute,

    //  PROPERTY: Roles — Role names granted to the signed-in user.
    //  DEFAULT: None — Required so diagnostics and shell decisions can use normalized role data.
    //  SECURITY: The signed-out snapshot uses case-insensitive role lookup.
    IReadOnlySet<string> Roles,

    //  PROPERTY: Permissions — Permission keys granted to the signed-in user.
    //  DEFAULT: None — Required so client diagnostics can report the authenticated grant set.
    //  SECURITY: Disabled backend permission rows must never be included.
    IReadOnlySet<string> Permissions,

    //  PROPERTY: AllowedRoutes — Desktop routes visible to the signed-in user.
    //  DEFAULT: None — Required so navigation filters hide disabled pages.
    //  SECURITY: Every protected page must still enforce its feature permission in its ViewModel.
    IReadOnlySet<string> AllowedRoutes,
    //  PROPERTY: TopNavLinks — Configured desktop top navigation links.
    //  DEFAULT: None — The signed-out snapshot provides a deterministic empty list.
    //  SECURITY: Route/label values contain no secrets and unauthorized routes remain blocked by authorization checks.
    IReadOnlyList<DesktopTopNavLink> TopNavLinks,

    //  PROPERTY: CanDashboardTab — Granular visibility for the Dashboard top tab.
    //  DEFAULT: None — Required so unauthorized users cannot see or activate the Dashboard tab.
    //  SECURITY: View controls do not replace backend feature authorization; protected page actions remain permission-gated.
    bool CanDashboardTab,

    //  PROPERTY: CanOperationsTab — Granular visibility for the Operations top tab.
    //  DEFAULT: None — Required so unauthorized users cannot see or activate the Operations tab.
    //  SECURITY: The ViewModel validates route access independently before selecting Operations content.
    bool CanOperationsTab,

    //  PROPERTY: CanFinanceTab — Granular visibility for the Finance top tab.
    //  DEFAULT: None — Required so unauthorized users cannot see or activate the Finance tab.
    //  SECURITY: Cash, expense, void, and closing actions remain protected by their route permissions.
    bool CanFinanceTab,

    //  PROPERTY: CanPeopleTab — Granular visibility for the People top tab.
    //  DEFAULT: None — Required so unauthorized users cannot see or activate the People tab.
    //  SECURITY: Employee data and shift actions are separately authorized in Dashboard and Employees.
    bool CanPeopleTab,

    //  PROPERTY: CanReportsTab — Granular visibility for the Reports top tab.
    //  DEFAULT: None — Required so unauthorized users cannot see or activate the Reports tab.
    //  SECURITY: Audit log and reporting access remains controlled by Administration permission.
    bool CanReportsTab)
{
    //  PROPERTY: Empty — Safe signed-out authorization snapshot.
    //  DEFAULT: Empty — Used when local state exists before a server snapshot refresh.
    //  SECURITY: Empty means no desktop session authority and therefore blocks all protected routes.
    public static DesktopAuthorizationSnapshot Empty { get; } = new(
        IsAuthenticated: false,
        IsFullAccessRole: false,
        ShowSidebar: false,
        DefaultRoute: "/auth/signin",
        Roles: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        Permissions: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        AllowedRoutes: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        TopNavLinks: Array.Empty<DesktopTopNavLink>(),
        CanDashboardTab: false,
        CanOperationsTab: false,
        CanFinanceTab: false,
        CanPeopleTab: false,
        CanReportsTab: false);
}
