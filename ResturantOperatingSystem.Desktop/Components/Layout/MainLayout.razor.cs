/*
 * Renders the desktop shell around each routed page: a sidebar filtered by permissions, a top bar
 * with a branch switcher and account and logout controls, a connectivity and sync strip, and the
 * page body. On initialization and on every navigation it reloads the authorization snapshot,
 * opens the sidebar group that matches the current path, and runs EnforceAuthRedirectAsync, which
 * may navigate elsewhere. On routes other than sign-in it then loads the user's branches from the
 * local database and copies the sync status. The connectivity, sync-status and location events are
 * subscribed during initialization and detached in Dispose. Sign-in routes render only the page
 * body inside a bare wrapper.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Layout;

/// <summary>
/// Builds its markup by overriding BuildRenderTree directly. The fields below hold the view state
/// that rendering reads and the event handlers change.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ISyncStatusStore SyncStatusStore { get; set; } = default!;
    [Inject] private IConnectivityService Connectivity { get; set; } = default!;
    [Inject] private IDesktopAuthorizationService AuthorizationService { get; set; } = default!;
    [Inject] private IDesktopAuthService AuthService { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Each NavItem holds a route, a Bootstrap Icons class and a label. A group is rendered only if
    /// at least one of its routes passes CanRoute. Inside an open group each item is filtered
    /// again, so only permitted links appear.
    /// </summary>
    private static readonly NavItem[] OperationsLinks =
    [
        new("/orders", "bi-receipt", "Orders"),
        new("/operations/waiter-workspace", "bi-person-workspace", "Waiter Workspace"),
        new("/operations/waiter-board", "bi-diagram-3", "Waiter Board"),
        new("/pos", "bi-credit-card", "POS"),
        new("/kds", "bi-clipboard-check", "Kitchen (KDS)"),
        new("/operations/customers", "bi-people", "Customers")
    ];

    private static readonly NavItem[] MasterDataLinks =
    [
        new("/master-data/menu-items", "bi-list-ul", "Menu & Recipes"),
        new("/master-data/inventory", "bi-box-seam", "Inventory"),
        new("/master-data/suppliers", "bi-truck", "Suppliers"),
        new("/master-data/purchase-orders", "bi-file-earmark-text", "Purchase Orders"),
        new("/master-data/goods-received", "bi-box-arrow-in-down", "Goods Received"),
        new("/master-data/stock-items", "bi-boxes", "Stock Items"),
        new("/master-data/expenses", "bi-cash-coin", "Expenses")
    ];

    /// <summary>
    /// The Finance and People groups also appear when only the section root ("/finance" or
    /// "/people") is allowed. In that case the group can open with no links inside it.
    /// </summary>
    private static readonly NavItem[] FinanceLinks =
    [
        new("/finance/dashboard", "bi-speedometer2", "Finance Dashboard"),
        new("/finance/accounting", "bi-journal-text", "Accounting"),
        new("/finance/treasury", "bi-bank", "Treasury"),
        new("/reports", "bi-graph-up", "Business Reports")
    ];

    private static readonly NavItem[] PeopleLinks =
    [
        new("/people/employees", "bi-person-badge", "Employees"),
        new("/people/attendance", "bi-calendar-check", "Attendance"),
        new("/people/leave", "bi-calendar-minus", "Leave"),
        new("/people/payroll", "bi-cash-stack", "Payroll")
    ];

    private static readonly NavItem[] SecurityLinks =
    [
        new("/security/roles-permissions", "bi-shield-lock", "Roles & Permissions"),
        new("/security/permission-board", "bi-sliders2", "Permission Board"),
        new("/security/branches-settings", "bi-diagram-3", "Branches & Settings")
    ];

    /// <summary>
    /// Rendered with the extra "admin-nav-danger" class on its group section.
    /// </summary>
    private static readonly NavItem[] DangerLinks =
    [
        new("/danger/reset-demo-data", "bi-arrow-clockwise", "Reset Demo Data")
    ];

    /// <summary>
    /// Mirrors Connectivity.IsOnline and is refreshed by OnConnectivityChanged.
    /// </summary>
    private bool _isOnline;
    /// <summary>
    /// _pendingCount and _syncStatusText are copied from SyncStatusStore.CurrentStatus by
    /// UpdateSyncFromStore. "Idle" and 0 show until the first copy.
    /// </summary>
    private int _pendingCount;
    private string _syncStatusText = "Idle";
    /// <summary>
    /// An empty or whitespace value hides the warning alert. Branch loading and branch selection
    /// set or clear it.
    /// </summary>
    private string _layoutWarning = string.Empty;
    /// <summary>
    /// Falls back to "Account" whenever the session's user name is blank.
    /// </summary>
    private string _userDisplayName = "Account";
    /// <summary>
    /// When true, BuildRenderTree skips the whole shell and the branch and sync loading is skipped.
    /// </summary>
    private bool _isAuthRoute;
    /// <summary>
    /// Starts as the Empty snapshot so a render before the first async load still has values to
    /// read. Every call to RefreshAuthorizationSnapshotAsync replaces it.
    /// </summary>
    private Application.Models.Auth.DesktopAuthorizationSnapshot _authorizationSnapshot = Application.Models.Auth.DesktopAuthorizationSnapshot.Empty;
    /// <summary>
    /// At most one of these six flags is true, because SetSidebarOpenGroup assigns all of them
    /// together.
    /// </summary>
    private bool _operationsOpen;
    private bool _masterDataOpen;
    private bool _financeOpen;
    private bool _peopleOpen;
    private bool _securityOpen;
    private bool _dangerOpen;
    /// <summary>
    /// _branches and _branchOptions are kept in the same order. Each option's value is the Guid's
    /// default string form, which OnBranchChanged parses back with Guid.TryParse.
    /// </summary>
    private List<BranchOption> _branches = [];
    private List<InlineSelectOption> _branchOptions = [];
    /// <summary>
    /// True only when more than one branch option exists. With a single branch the switcher is not
    /// rendered.
    /// </summary>
    private bool _canSwitchBranch;
    /// <summary>
    /// Null until LoadBranchContextAsync reads the session. _selectedBranchIdText is the same id as
    /// a string, for the InlineSelect.
    /// </summary>
    private Guid? _selectedBranchId;
    private string? _selectedBranchIdText;

    /// <summary>
    /// Sequence numbers are constants tied to each call site, as Blazor's diffing expects. The
    /// sidebar uses 7–32 and the main column 40–96, so showing or hiding the sidebar does not shift
    /// the numbers of the content that follows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // On sign-in routes only Body is rendered: no sidebar, top bar, branch switcher or sync
        // strip.
        if (_isAuthRoute)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "desktop-auth-route-shell");
            builder.AddContent(2, Body);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid p-0 admin-shell app-content desktop-shell");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row g-0 admin-layout-row");

        // ShowSidebar also widens the main column from col-lg-10 to col-12 and moves the logo into
        // the top bar.
        if (_authorizationSnapshot.ShowSidebar)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-lg-2");
            builder.OpenElement(9, "aside");
            // With the Bootstrap classes d-none and d-lg-block, the sidebar is hidden below the
            // large breakpoint even when ShowSidebar is true.
            builder.AddAttribute(10, "class", "admin-sidebar p-2 p-xl-3 d-none d-lg-block sticky-top");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "admin-nav-shell d-flex flex-column h-100");
            builder.AddMarkupContent(13, "<div class=\"admin-nav-header mb-3\"><img src=\"logo.png\" alt=\"Restaurant OS\" class=\"admin-nav-header-logo\"></div>\n");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "admin-nav-body flex-grow-1");
            builder.AddMarkupContent(16, "<div class=\"admin-nav-section-label\">Main</div>\n");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "admin-direct-links");
            // matchAll makes the NavLink active only on an exact "/" match. With the default
            // prefix match, "/" would be highlighted on every page.
            if (CanRoute("/"))
            {
                BuildNavLink(builder, 19, "admin-direct-link", "/", "<i class=\"bi bi-grid\"></i>\n<span>Dashboard</span>", matchAll: true);
            }

            if (CanRoute("/operations"))
            {
                BuildNavLink(builder, 20, "admin-direct-link admin-direct-link-subtle", "/operations", "<i class=\"bi bi-plus-lg\"></i>\n<span>Owner Home</span>");
            }

            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "admin-nav-accordion");
            builder.AddMarkupContent(23, "<div class=\"admin-nav-section-label\">Operations</div>");

            // Groups appear in a fixed order, each gated by at least one permitted route. The open
            // flag passed in decides whether its links are rendered.
            if (OperationsLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 24, null, "admin-nav-group", _operationsOpen, ToggleOperationsMenu, "bi-cart", "Operations", OperationsLinks);
            }

            if (MasterDataLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 25, null, "admin-nav-group", _masterDataOpen, ToggleMasterDataMenu, "bi-database", "Master Data", MasterDataLinks);
            }

            if (CanRoute("/finance") || FinanceLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 26, "Finance", "admin-nav-group", _financeOpen, ToggleFinanceMenu, "bi-currency-dollar", "Finance", FinanceLinks);
            }

            if (CanRoute("/people") || PeopleLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 27, "People", "admin-nav-group", _peopleOpen, TogglePeopleMenu, "bi-people", "People", PeopleLinks);
            }

            if (SecurityLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 28, null, "admin-nav-group", _securityOpen, ToggleSecurityMenu, "bi-shield-lock", "Security", SecurityLinks);
            }

            if (DangerLinks.Any(x => CanRoute(x.Route)))
            {
                BuildNavGroup(builder, 29, null, "admin-nav-group admin-nav-danger", _dangerOpen, ToggleDangerMenu, "bi-exclamation-triangle", "Danger Zone", DangerLinks);
            }

            // These two calls close the accordion div and then the nav-body div.
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "admin-nav-footer mt-3 pt-2");
            // The footer link goes to the snapshot's DefaultRoute. It is rendered without a
            // CanRoute check.
            BuildNavLink(
                builder,
                32,
                "admin-nav-footer-link",
                _authorizationSnapshot.DefaultRoute,
                "<span class=\"admin-nav-footer-icon\"><i class=\"bi bi-house-door\"></i></span>\n" +
                "<span class=\"admin-nav-footer-copy\"><span class=\"admin-nav-footer-title\">Public Home</span>\n" +
                "<span class=\"admin-nav-footer-subtitle\">Manage modules and branch data</span></span>");
            builder.CloseElement();

            // These three calls close the admin-nav-shell div, the aside and the col-lg-2 column,
            // in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", (_authorizationSnapshot.ShowSidebar ? "col-lg-10" : "col-12") + " p-3 p-lg-4 d-flex flex-column admin-main-column");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "admin-content-wrap");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "admin-topbar p-3 mb-3 d-flex flex-wrap gap-2 align-items-center justify-content-between");

        builder.OpenElement(46, "nav");
        builder.AddAttribute(47, "class", "admin-topbar-nav d-flex align-items-center gap-1");
        // Without the sidebar, the logo becomes a link in the top bar so a way back to
        // DefaultRoute remains.
        if (!_authorizationSnapshot.ShowSidebar)
        {
            BuildNavLink(builder, 48, "admin-topbar-brand", _authorizationSnapshot.DefaultRoute, "<img src=\"logo.png\" alt=\"Restaurant OS\" class=\"admin-topbar-brand-logo\">");
        }

        // Top-bar labels are added with AddContent, so they are HTML-encoded. Sidebar labels, by
        // contrast, are inserted as raw markup.
        foreach (var link in _authorizationSnapshot.TopNavLinks)
        {
            builder.OpenComponent<NavLink>(49);
            builder.AddComponentParameter(50, "class", "admin-topbar-link");
            builder.AddComponentParameter(51, "href", link.Route);
            if (link.MatchAll)
            {
                builder.AddComponentParameter(52, "Match", NavLinkMatch.All);
            }

            builder.AddComponentParameter(53, "ChildContent", (RenderFragment)(content => content.AddContent(0, link.Label)));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "admin-topbar-actions d-flex align-items-center gap-2");
        // A change in the switcher goes to OnBranchChanged. The placeholder shows when
        // _selectedBranchIdText matches no option.
        if (_canSwitchBranch)
        {
            builder.OpenComponent<InlineSelect>(56);
            builder.AddComponentParameter(57, "SelectedValue", _selectedBranchIdText);
            builder.AddComponentParameter(58, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnBranchChanged));
            builder.AddComponentParameter(59, "Options", _branchOptions);
            builder.AddComponentParameter(60, "Placeholder", "Main Branch");
            builder.AddComponentParameter(61, "ContainerClass", "branch-switcher");
            builder.CloseComponent();
        }

        if (CanRoute("/orders/create"))
        {
            BuildNavLink(builder, 62, "btn btn-primary admin-topbar-cta", "/orders/create", "<i class=\"bi bi-plus-lg\"></i>New Order\n");
        }

        // The account button links to diagnostics only when the sidebar shows and the route is
        // permitted. Otherwise a disabled span with the same styling shows the user name.
        if (_authorizationSnapshot.ShowSidebar && CanRoute("/settings/diagnostics"))
        {
            builder.OpenComponent<NavLink>(63);
            builder.AddComponentParameter(64, "class", "btn btn-outline-secondary admin-account-toggle");
            builder.AddComponentParameter(65, "href", "/settings/diagnostics");
            builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "<i class=\"bi bi-person-circle me-1\"></i>");
                content.AddContent(1, _userDisplayName);
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "btn btn-outline-secondary admin-account-toggle disabled");
            builder.AddAttribute(69, "aria-disabled", "true");
            builder.AddMarkupContent(70, "<i class=\"bi bi-person-circle me-1\"></i>");
            builder.AddContent(71, _userDisplayName);
            builder.CloseElement();
        }

        // Logout is always rendered on non-auth routes, whatever the permissions.
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "btn btn-outline-secondary admin-account-toggle");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
        builder.AddMarkupContent(76, "<i class=\"bi bi-box-arrow-right me-1\"></i>Logout\n");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(77, "section");
        builder.AddAttribute(78, "class", "desktop-sync-strip");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "desktop-status-pill " + (_isOnline ? "online" : "offline"));
        builder.AddContent(81, _isOnline ? "Online" : "Offline");
        builder.CloseElement();
        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "desktop-sync-text");
        builder.AddContent(84, "Sync: ");
        builder.AddContent(85, _syncStatusText);
        builder.CloseElement();
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "class", "desktop-sync-text");
        builder.AddContent(88, "Pending: ");
        builder.AddContent(89, _pendingCount);
        builder.CloseElement();
        builder.CloseElement();

        // Shows branch warnings set by LoadBranchContextAsync or SelectBranchAsync.
        if (!string.IsNullOrWhiteSpace(_layoutWarning))
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "alert alert-warning py-2");
            builder.AddContent(92, _layoutWarning);
            builder.CloseElement();
        }

        builder.OpenElement(93, "main");
        builder.AddAttribute(94, "role", "main");
        builder.AddAttribute(95, "class", "admin-main-content flex-grow-1");
        builder.AddContent(96, Body);
        builder.CloseElement();

        // These four calls close the content wrap, the main column, the row and the outer shell,
        // which matches the order in which they were opened.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the NavLink in a region so its inner sequence numbers start at 0. The caller's single
    /// sequence number then identifies the whole link. The markup argument is inserted as raw HTML,
    /// not encoded.
    /// </summary>
    private static void BuildNavLink(RenderTreeBuilder builder, int sequence, string cssClass, string href, string markup, bool matchAll = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", cssClass);
        builder.AddComponentParameter(2, "href", href);
        if (matchAll)
        {
            builder.AddComponentParameter(3, "Match", NavLinkMatch.All);
        }

        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, markup)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one collapsible group: an optional section label, a toggle button and, only while
    /// open, the permitted links. Closed groups emit no links at all. The toggle callback changes
    /// the open flags and the following render reflects the change.
    /// </summary>
    private void BuildNavGroup(
        RenderTreeBuilder builder,
        int sequence,
        string? sectionLabel,
        string groupClass,
        bool isOpen,
        Action toggle,
        string iconClass,
        string title,
        IReadOnlyList<NavItem> items)
    {
        builder.OpenRegion(sequence);
        if (sectionLabel is not null)
        {
            builder.AddMarkupContent(0, $"<div class=\"admin-nav-section-label\">{sectionLabel}</div>\n");
        }

        builder.OpenElement(1, "section");
        // The class is built by string concatenation. Closed gives "admin-nav-group " on the
        // section and "admin-nav-toggle  collapsed" on the button. Open gives "admin-nav-group
        // is-active" and "admin-nav-toggle is-active ".
        builder.AddAttribute(2, "class", groupClass + " " + (isOpen ? "is-active" : string.Empty));
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "admin-nav-toggle " + (isOpen ? "is-active" : string.Empty) + " " + (isOpen ? string.Empty : "collapsed"));
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.AddMarkupContent(7, $"<span class=\"d-inline-flex align-items-center gap-2\"><i class=\"bi {iconClass}\"></i>{title}</span>\n<i class=\"bi bi-chevron-down admin-nav-chevron\" aria-hidden=\"true\"></i>");
        builder.CloseElement();

        if (isOpen)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "nav flex-column admin-nav-links admin-sub-nav-links");
            foreach (var item in items)
            {
                if (CanRoute(item.Route))
                {
                    // Every item passes sequence 10. Each call opens its own region, so items stay
                    // separate in the tree.
                    BuildNavLink(builder, 10, "nav-link d-flex align-items-center gap-2", item.Route, $"<i class=\"bi {item.IconClass}\"></i> {item.Label}");
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The snapshot must load before RefreshSidebarState, because that method reads ShowSidebar.
    /// EnforceAuthRedirectAsync runs after the subscriptions are attached and may navigate away. In
    /// that case OnLocationChanged repeats this sequence for the new location.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _isOnline = Connectivity.IsOnline;
        _isAuthRoute = IsAuthRoute(Navigation.Uri);
        await RefreshAuthorizationSnapshotAsync();
        RefreshSidebarState(Navigation.Uri);

        // Dispose detaches these three handlers.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        Navigation.LocationChanged += OnLocationChanged;
        await EnforceAuthRedirectAsync();
        if (!_isAuthRoute)
        {
            await LoadBranchContextAsync();
            UpdateSyncFromStore();
        }
    }

    /// <summary>
    /// Works on the raw string rather than a Uri and drops any query first. Example:
    /// "…/auth/signin?returnUrl=%2F" becomes "…/auth/signin", which matches the contains test.
    /// "…/signin" matches by its last segment. For "…/signin/" the last segment is empty, so only
    /// the "/auth/signin" form still matches with a trailing slash.
    /// </summary>
    private static bool IsAuthRoute(string uri)
    {
        var normalized = uri;
        var queryStart = normalized.IndexOf('?', StringComparison.Ordinal);
        if (queryStart >= 0)
        {
            normalized = normalized[..queryStart];
        }

        var segments = normalized.Split('/', StringSplitOptions.None);
        var lastSegment = segments.LastOrDefault() ?? string.Empty;

        return normalized.Contains("/auth/signin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(lastSegment, "signin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This and the other route classifiers take an absolute URI, as Navigation.Uri and
    /// LocationChangedEventArgs.Location supply. new Uri throws UriFormatException on a relative
    /// string. Only the path is tested, so query strings do not matter.
    /// </summary>
    private static bool IsMasterDataRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.StartsWith("/master-data", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "/operations" is matched exactly or with a trailing "/" prefix, so "/operationsx" does not
    /// match. "/orders" is a prefix match and covers "/orders/create". "/pos" and "/kds" must match
    /// exactly.
    /// </summary>
    private static bool IsOperationsRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.Equals("/operations", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/orders", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/pos", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/kds", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/operations/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFinanceRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.StartsWith("/finance", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/reports", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPeopleRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.Equals("/people", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/people/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "/settings" paths, such as diagnostics, open the Security group even though no Security link
    /// targets them.
    /// </summary>
    private static bool IsSecurityRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.StartsWith("/security", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/settings", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDangerRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.StartsWith("/danger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens the group that owns the current path, and the first matching test wins. Example:
    /// "/finance/treasury" fails the Operations and Master Data tests and opens Finance. Paths
    /// matching no test, and any path when ShowSidebar is false, close all groups.
    /// </summary>
    private void RefreshSidebarState(string uri)
    {
        if (!_authorizationSnapshot.ShowSidebar)
        {
            SetSidebarOpenGroup(null);
            return;
        }

        if (IsOperationsRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.Operations);
        }
        else if (IsMasterDataRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.MasterData);
        }
        else if (IsFinanceRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.Finance);
        }
        else if (IsPeopleRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.People);
        }
        else if (IsSecurityRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.Security);
        }
        else if (IsDangerRoute(uri))
        {
            SetSidebarOpenGroup(SidebarGroup.Danger);
        }
        else
        {
            SetSidebarOpenGroup(null);
        }
    }

    private static bool IsAccessDeniedRoute(string uri)
    {
        var path = new Uri(uri).AbsolutePath;
        return path.StartsWith("/access-denied", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the session, updates the display name and reloads the snapshot, then handles one of
    /// four cases: signed out off the sign-in page, signed in on the sign-in page, signed in on a
    /// denied route, or signed in on the access-denied page. Each case navigates at most once and
    /// returns.
    /// </summary>
    private async Task EnforceAuthRedirectAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _userDisplayName = string.IsNullOrWhiteSpace(session.UserName) ? "Account" : session.UserName;
        await RefreshAuthorizationSnapshotAsync();
        var currentPath = new Uri(Navigation.Uri).AbsolutePath;

        if (!session.IsAuthenticated && !_isAuthRoute)
        {
            // Example: with Navigation.Uri at "orders/create?x=1" relative to the base,
            // relativePath is "/orders/create?x=1" and returnUrl is "%2Forders%2Fcreate%3Fx%3D1".
            // At the app root, returnUrl is "%2F".
            var relativePath = "/" + Navigation.ToBaseRelativePath(Navigation.Uri);
            var returnUrl = Uri.EscapeDataString(string.IsNullOrWhiteSpace(relativePath) || relativePath == "/" ? "/" : relativePath);
            Navigation.NavigateTo($"/auth/signin?returnUrl={returnUrl}", forceLoad: false);
            return;
        }

        if (session.IsAuthenticated && _isAuthRoute)
        {
            // A signed-in user who reaches sign-in is sent to the snapshot's DefaultRoute.
            Navigation.NavigateTo(_authorizationSnapshot.DefaultRoute, forceLoad: false);
            return;
        }

        // Protect routes against roles that are authenticated but not allowed by permissions.
        if (session.IsAuthenticated && !_isAuthRoute)
        {
            // The fallback is DefaultRoute, or "/" when that is blank. The user is sent there only
            // if the fallback is itself permitted, is not "/access-denied", and differs from the
            // current path. This avoids re-navigating to the page just denied. Otherwise the user
            // goes to "/access-denied", unless already there.
            if (!await AuthorizationService.CanAccessRouteAsync(Navigation.Uri, CancellationToken.None))
            {
                var routeFallback = string.IsNullOrWhiteSpace(_authorizationSnapshot.DefaultRoute)
                    ? "/"
                    : _authorizationSnapshot.DefaultRoute;

                var canAccessFallback = await AuthorizationService.CanAccessRouteAsync(routeFallback, CancellationToken.None)
                    && !string.Equals(routeFallback, "/access-denied", StringComparison.OrdinalIgnoreCase);

                if (canAccessFallback && !string.Equals(currentPath, routeFallback, StringComparison.OrdinalIgnoreCase))
                {
                    Navigation.NavigateTo(routeFallback, forceLoad: false);
                    return;
                }

                if (!IsAccessDeniedRoute(Navigation.Uri))
                {
                    Navigation.NavigateTo("/access-denied", forceLoad: false);
                }

                return;
            }

            // On a permitted access-denied page, the user is moved to the fallback when it is
            // reachable, using the same rules as above. Otherwise the user stays on the page.
            if (IsAccessDeniedRoute(Navigation.Uri))
            {
                var routeFallback = string.IsNullOrWhiteSpace(_authorizationSnapshot.DefaultRoute)
                    ? "/"
                    : _authorizationSnapshot.DefaultRoute;

                var canAccessFallback = await AuthorizationService.CanAccessRouteAsync(routeFallback, CancellationToken.None)
                    && !string.Equals(routeFallback, "/access-denied", StringComparison.OrdinalIgnoreCase);

                if (canAccessFallback && !string.Equals(currentPath, routeFallback, StringComparison.OrdinalIgnoreCase))
                {
                    Navigation.NavigateTo(routeFallback, forceLoad: false);
                }
            }
        }
    }

    /// <summary>
    /// Repeats the initialization sequence for the new location. StateHasChanged is marshalled
    /// through InvokeAsync because this runs from an event rather than a Blazor lifecycle method.
    /// </summary>
    private async void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        _isAuthRoute = IsAuthRoute(e.Location);
        await RefreshAuthorizationSnapshotAsync();
        RefreshSidebarState(e.Location);
        await EnforceAuthRedirectAsync();
        if (!_isAuthRoute)
        {
            await LoadBranchContextAsync();
            UpdateSyncFromStore();
        }

        await InvokeAsync(StateHasChanged);
    }

    private void ToggleMasterDataMenu()
    {
        ToggleSidebarGroup(SidebarGroup.MasterData);
    }

    private void ToggleOperationsMenu()
    {
        ToggleSidebarGroup(SidebarGroup.Operations);
    }

    private void ToggleFinanceMenu()
    {
        ToggleSidebarGroup(SidebarGroup.Finance);
    }

    private void TogglePeopleMenu()
    {
        ToggleSidebarGroup(SidebarGroup.People);
    }

    private void ToggleSecurityMenu()
    {
        ToggleSidebarGroup(SidebarGroup.Security);
    }

    private void ToggleDangerMenu()
    {
        ToggleSidebarGroup(SidebarGroup.Danger);
    }

    /// <summary>
    /// Works as an accordion. Clicking the open group closes every group, and clicking a closed
    /// group opens it and closes the rest. The default arm is reached only by values outside the
    /// enum, and it treats them as closed.
    /// </summary>
    private void ToggleSidebarGroup(SidebarGroup group)
    {
        var isGroupCurrentlyOpen = group switch
        {
            SidebarGroup.Operations => _operationsOpen,
            SidebarGroup.MasterData => _masterDataOpen,
            SidebarGroup.Finance => _financeOpen,
            SidebarGroup.People => _peopleOpen,
            SidebarGroup.Security => _securityOpen,
            SidebarGroup.Danger => _dangerOpen,
            _ => false
        };

        SetSidebarOpenGroup(isGroupCurrentlyOpen ? null : group);
    }

    /// <summary>
    /// Passing null closes all six groups.
    /// </summary>
    private void SetSidebarOpenGroup(SidebarGroup? group)
    {
        _operationsOpen = group == SidebarGroup.Operations;
        _masterDataOpen = group == SidebarGroup.MasterData;
        _financeOpen = group == SidebarGroup.Finance;
        _peopleOpen = group == SidebarGroup.People;
        _securityOpen = group == SidebarGroup.Security;
        _dangerOpen = group == SidebarGroup.Danger;
    }

    /// <summary>
    /// Loads the branches the session's user is provisioned for from the LocalUsers table and
    /// checks that the session's branch is among them. If it is not, the first branch is chosen and
    /// saved to the session. Without a UserId the switcher is cleared and hidden.
    /// </summary>
    private async Task LoadBranchContextAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _selectedBranchId = session.BranchId;
        _userDisplayName = string.IsNullOrWhiteSpace(session.UserName) ? "Account" : session.UserName;

        if (session.UserId is null)
        {
            _branches = [];
            _branchOptions = [];
            _selectedBranchIdText = null;
            _canSwitchBranch = false;
            return;
        }

        // Groups the user's rows by BranchId and keeps one name per branch, so duplicate rows for
        // a branch produce one option. AsNoTracking keeps the context from tracking these
        // read-only rows.
        var branchRows = await Db.LocalUsers
            .AsNoTracking()
            .Where(x => x.UserId == session.UserId.Value)
            .GroupBy(x => x.BranchId)
            .Select(g => new
            {
                BranchId = g.Key,
                BranchName = g.Select(x => x.BranchName).FirstOrDefault()
            })
            .ToListAsync();

        // A blank name becomes "Branch " plus the first 8 hex digits of the Guid in "N" format,
        // for example "Branch 1a2b3c4d". The list is sorted by display name, so the fallback
        // branch chosen below is the alphabetically first.
        _branches = branchRows
            .Select(x => new BranchOption(
                x.BranchId,
                string.IsNullOrWhiteSpace(x.BranchName)
                    ? $"Branch {x.BranchId.ToString("N")[..8]}"
                    : x.BranchName!))
            .OrderBy(x => x.Name)
            .ToList();
        _branchOptions = _branches
            .Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))
            .ToList();

        // When the user has no branches, the session's BranchId is kept as is and the warning is
        // cleared. A later reload therefore clears any warning left by SelectBranchAsync.
        if (_branches.Count > 0 && (_selectedBranchId is null || _branches.All(x => x.Id != _selectedBranchId.Value)))
        {
            _selectedBranchId = _branches[0].Id;
            // A copy of the session with only BranchId changed is persisted, so later reads see
            // the corrected branch.
            var normalizedSession = session with { BranchId = _selectedBranchId };
            await SessionStore.SaveSessionAsync(normalizedSession, CancellationToken.None);
            _layoutWarning = "Selected branch was unavailable locally. Switched to a provisioned branch.";
        }
        else
        {
            _layoutWarning = string.Empty;
        }

        _selectedBranchIdText = _selectedBranchId?.ToString();
        // With exactly one branch the switcher is not shown, even if that branch was just
        // auto-selected.
        _canSwitchBranch = _branchOptions.Count > 1;
    }

    /// <summary>
    /// Rejects ids not in the loaded list and does nothing when the session already holds that
    /// branch. Otherwise it saves the session and reloads the current URI with forceLoad: true, so
    /// the app restarts under the new branch rather than doing client-side navigation.
    /// </summary>
    private async Task SelectBranchAsync(Guid branchId)
    {
        if (_branches.All(x => x.Id != branchId))
        {
            _layoutWarning = "This branch is not assigned to the current desktop user.";
            return;
        }

        var session = await SessionStore.GetSessionAsync(CancellationToken.None);

        if (session.BranchId == branchId)
        {
            return;
        }

        var updated = session with { BranchId = branchId };
        await SessionStore.SaveSessionAsync(updated, CancellationToken.None);
        _selectedBranchId = branchId;
        _selectedBranchIdText = branchId.ToString();
        _layoutWarning = string.Empty;
        Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
    }

    /// <summary>
    /// The text is stored before parsing, so the select keeps the chosen value. A null or non-Guid
    /// value, such as the placeholder, triggers no branch change.
    /// </summary>
    private Task OnBranchChanged(string? value)
    {
        _selectedBranchIdText = value;
        return Guid.TryParse(value, out var branchId) ? SelectBranchAsync(branchId) : Task.CompletedTask;
    }

    /// <summary>
    /// After the logout call completes, the user goes to sign-in without a returnUrl.
    /// </summary>
    private async Task LogoutAsync()
    {
        await AuthService.LogoutAsync(CancellationToken.None);
        Navigation.NavigateTo("/auth/signin", forceLoad: false);
    }

    /// <summary>
    /// The InvokeAsync task is discarded, so this handler returns immediately. The render runs on
    /// the component's dispatcher.
    /// </summary>
    private void OnConnectivityChanged()
    {
        _isOnline = Connectivity.IsOnline;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sync updates are applied even on sign-in routes, where the strip itself is not rendered.
    /// </summary>
    private void OnSyncStatusChanged()
    {
        UpdateSyncFromStore();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only copies values. The callers decide when to re-render.
    /// </summary>
    private void UpdateSyncFromStore()
    {
        var status = SyncStatusStore.CurrentStatus;
        _pendingCount = status.PendingCount;
        _syncStatusText = status.StatusText;
    }

    /// <summary>
    /// Unsubscribing stops the injected services from calling handlers on a layout that is no
    /// longer rendered.
    /// </summary>
    public void Dispose()
    {
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
        Navigation.LocationChanged -= OnLocationChanged;
    }

    private sealed record BranchOption(Guid Id, string Name);

    /// <summary>
    /// Route is the value checked by CanRoute and used as the link's href.
    /// </summary>
    private sealed record NavItem(string Route, string IconClass, string Label);

    /// <summary>
    /// Each value maps to one open flag in SetSidebarOpenGroup and one Toggle…Menu method.
    /// </summary>
    private enum SidebarGroup
    {
        Operations,
        MasterData,
        Finance,
        People,
        Security,
        Danger
    }

    /// <summary>
    /// Called before RefreshSidebarState and again inside EnforceAuthRedirectAsync, so a navigation
    /// loads the snapshot twice.
    /// </summary>
    private async Task RefreshAuthorizationSnapshotAsync()
    {
        _authorizationSnapshot = await AuthorizationService.GetSnapshotAsync(CancellationToken.None);
    }

    /// <summary>
    /// Full-access roles pass every route. Otherwise the route string is looked up as given in
    /// AllowedRoutes, with no prefix handling in this method.
    /// </summary>
    private bool CanRoute(string route)
    {
        if (_authorizationSnapshot.IsFullAccessRole)
        {
            return true;
        }

        return _authorizationSnapshot.AllowedRoutes.Contains(route);
    }
}
