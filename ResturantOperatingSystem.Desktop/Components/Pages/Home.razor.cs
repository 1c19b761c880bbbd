/*
 * Shows a branch dashboard built from local data. On initialization it reads the authorization
 * snapshot and the local session, then loads every order, payment and expense row for the
 * session's branch into memory. From those rows it derives today and month-to-date totals, the
 * recent activity lists and the chart series, all held in fields. BuildRenderTree draws cards,
 * lists and action links from those fields, showing each link only when CanRoute allows its route.
 * The charts are not drawn in markup: after a render that follows a successful load,
 * OnAfterRenderAsync passes the series to a JavaScript function that draws them on the emitted
 * canvases. Exceptions during loading or chart drawing become a warning message at the top of the
 * page and do not propagate.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/")]
public class Home : ComponentBase
{
    /// <summary>
    /// Branch the data queries filter on, taken from the session during OnInitializedAsync.
    /// </summary>
    private Guid _branchId;
    /// <summary>
    /// The today and month totals below stay at zero until OnInitializedAsync assigns them, so a
    /// render before loading finishes shows 0.00 and 0.
    /// </summary>
    private decimal _salesToday;
    private decimal _cogsToday;
    private decimal _expensesToday;
    private decimal _profitToday;
    private int _ordersToday;
    private int _openOrders;
    private decimal _salesMonth;
    private decimal _expensesMonth;
    private int _ordersMonth;
    private decimal _profitMonth;
    private int _pendingSync;
    /// <summary>
    /// Set only after a successful load and cleared after each chart push, so the chart script runs
    /// once per load rather than after every render.
    /// </summary>
    private bool _chartsDirty;

    [Inject]
    private IDesktopAuthorizationService AuthorizationService { get; set; } = default!;

    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = default!;

    [Inject]
    private DesktopDbContext Db { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Placeholder shown until ResolveBranchLabelAsync returns a label.
    /// </summary>
    private string _branchLabel = "Branch";
    /// <summary>
    /// A non-blank value makes the warning alert render and stops OnAfterRenderAsync from pushing
    /// charts.
    /// </summary>
    private string _loadError = string.Empty;
    /// <summary>
    /// The trend and peak lists are index-aligned series: each label at position i belongs to the
    /// value at the same position. BuildAnalytics clears and refills the same instances, which are
    /// then passed to the chart script.
    /// </summary>
    private readonly List<string> _trendLabels = [];
    private readonly List<decimal> _salesTrend = [];
    private readonly List<decimal> _profitTrend = [];
    private readonly List<string> _peakLabels = [];
    private readonly List<int> _peakOrders = [];
    /// <summary>
    /// Order-mix counts by position: 0 is dine-in, 1 is takeaway and 2 is delivery, matching the
    /// mix labels sent to the chart script and the legend order.
    /// </summary>
    private readonly int[] _mixData = new int[3];
    /// <summary>
    /// Whole-number percentages for the legend, index-aligned with the mix counts.
    /// </summary>
    private readonly int[] _mixPcts = new int[3];
    /// <summary>
    /// Until the real snapshot loads, CanRoute decides from this Empty snapshot.
    /// </summary>
    private DesktopAuthorizationSnapshot _authorizationSnapshot = DesktopAuthorizationSnapshot.Empty;
    /// <summary>
    /// Replaced as whole lists in OnInitializedAsync; they start empty, so the first render shows
    /// the empty-state messages.
    /// </summary>
    private List<Infrastructure.Persistence.Entities.OrderEntity> _recentOrders = [];
    private List<Infrastructure.Persistence.Entities.OrderPaymentEntity> _recentPayments = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to source position, which Blazor's diffing uses
        // to match frames between renders. Gaps between them are harmless, but they must stay
        // constant and increase down the method, so a new element needs a new unused number.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "owner-dashboard");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "owner-dashboard-head");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<div class=\"owner-dashboard-crumb\">Admin &middot; Overview &middot; <strong>Dashboard</strong></div>");
        builder.AddMarkupContent(6, "<h1 class=\"owner-dashboard-title\">Good day, <strong>Branch Team</strong></h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "owner-dashboard-meta");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "owner-branch-pill");
        builder.AddContent(11, _branchLabel);
        builder.CloseElement();
        builder.AddMarkupContent(12, " <span>Updates every 30s</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "owner-dashboard-date");
        builder.OpenElement(17, "strong");
        // Date and time are read at render time, so they reflect the latest render rather than a
        // live clock.
        builder.AddContent(18, DateTime.Now.ToString("dddd, d MMMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "span");
        builder.AddContent(21, DateTime.Now.ToString("HH:mm:ss"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Either catch block can fill _loadError, so this alert covers both data-load and
        // chart-render failures.
        if (!string.IsNullOrWhiteSpace(_loadError))
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "alert alert-warning");
            builder.AddContent(24, _loadError);
            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "owner-actions");
        // The same route string used in the link's href is the one looked up in the snapshot, so
        // each link appears only when its exact route is allowed.
        if (CanRoute("/orders/create"))
        {
            builder.AddMarkupContent(27, "<a class=\"btn btn-primary btn-sm\" href=\"/orders/create\">New Order</a>");
        }

        if (CanRoute("/expenses"))
        {
            builder.AddMarkupContent(28, "<a class=\"btn btn-outline-secondary btn-sm\" href=\"/expenses\">Add Expense</a>");
        }

        if (CanRoute("/master-data/inventory/adjustment"))
        {
            builder.AddMarkupContent(29, "<a class=\"btn btn-outline-secondary btn-sm\" href=\"/master-data/inventory/adjustment\">Stock Adjustment</a>");
        }

        if (CanRoute("/pos"))
        {
            builder.AddMarkupContent(30, "<a class=\"btn btn-outline-secondary btn-sm\" href=\"/pos\">Daily Closing</a>");
        }

        builder.CloseElement();

        builder.OpenElement(32, "section");
        builder.AddAttribute(33, "class", "owner-section");
        builder.AddMarkupContent(34, "<div class=\"sec\"><div class=\"owner-section-title\">Today</div><div class=\"sec-line\"></div></div>");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "owner-top-metrics");

        builder.OpenElement(37, "article");
        builder.AddAttribute(38, "class", "owner-metric owner-metric-gold");
        builder.AddMarkupContent(39, "<div class=\"owner-metric-top\"><h2>Sales</h2></div>");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "owner-metric-value");
        // "0.00" gives no group separators, so 1234.5 shows as 1234.50 here. The month cards use
        // N2, which shows 1,234.50 under a culture that groups with commas.
        builder.AddContent(42, _salesToday.ToString("0.00"));
        builder.CloseElement();
        builder.AddMarkupContent(44, "<div class=\"owner-metric-foot\">Captured payments</div><div class=\"owner-metric-index\">01</div>");
        builder.CloseElement();

        builder.OpenElement(47, "article");
        builder.AddAttribute(48, "class", "owner-metric owner-metric-blue");
        builder.AddMarkupContent(49, "<div class=\"owner-metric-top\"><h2>COGS</h2></div>");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "owner-metric-value");
        builder.AddContent(52, _cogsToday.ToString("0.00"));
        builder.CloseElement();
        builder.AddMarkupContent(54, "<div class=\"owner-metric-foot\">Estimated</div><div class=\"owner-metric-index\">02</div>");
        builder.CloseElement();

        builder.OpenElement(57, "article");
        builder.AddAttribute(58, "class", "owner-metric owner-metric-red");
        builder.AddMarkupContent(59, "<div class=\"owner-metric-top\"><h2>Expenses</h2></div>");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "owner-metric-value");
        builder.AddContent(62, _expensesToday.ToString("0.00"));
        builder.CloseElement();
        builder.AddMarkupContent(64, "<div class=\"owner-metric-foot\">Operational costs</div><div class=\"owner-metric-index\">03</div>");
        builder.CloseElement();

        builder.OpenElement(67, "article");
        builder.AddAttribute(68, "class", "owner-metric owner-metric-green");
        builder.AddMarkupContent(69, "<div class=\"owner-metric-top\"><h2>Net Profit</h2></div>");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "owner-metric-value");
        builder.AddContent(72, _profitToday.ToString("0.00"));
        builder.CloseElement();
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "owner-metric-foot");
        // The open count covers all loaded orders for the branch, not only those created today.
        builder.AddContent(76, $"{_ordersToday} orders · {_openOrders} open");
        builder.CloseElement();
        builder.AddMarkupContent(81, "<div class=\"owner-metric-index\">04</div>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "section");
        builder.AddAttribute(84, "class", "owner-section");
        builder.AddMarkupContent(85, "<div class=\"sec\"><div class=\"owner-section-title\">This Month - MTD</div><div class=\"sec-line\"></div></div>");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "owner-month-metrics");

        builder.OpenElement(88, "article");
        builder.AddAttribute(89, "class", "owner-month-card");
        builder.AddMarkupContent(90, "<h3>Sales</h3>");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "owner-month-value");
        builder.AddContent(93, _salesMonth.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(95, "article");
        builder.AddAttribute(96, "class", "owner-month-card");
        builder.AddMarkupContent(97, "<h3>Expenses</h3>");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "owner-month-value");
        builder.AddContent(100, _expensesMonth.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(102, "article");
        builder.AddAttribute(103, "class", "owner-month-card");
        builder.AddMarkupContent(104, "<h3>Orders</h3>");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "owner-month-value");
        builder.AddContent(107, _ordersMonth);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(109, "article");
        builder.AddAttribute(110, "class", "owner-month-card");
        builder.AddMarkupContent(111, "<h3>Net Profit</h3>");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "owner-month-value");
        builder.AddContent(114, _profitMonth.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(116, "section");
        builder.AddAttribute(117, "class", "owner-section");
        builder.AddMarkupContent(118, "<div class=\"sec\"><div class=\"owner-section-title\">Analytics</div><div class=\"sec-line\"></div></div>");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "owner-analytics-grid");

        builder.OpenElement(121, "article");
        builder.AddAttribute(122, "class", "owner-panel owner-trend-panel");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "owner-panel-head");
        builder.OpenElement(125, "div");
        builder.AddMarkupContent(126, "<h3>Revenue Trend</h3>");
        builder.OpenElement(127, "p");
        // The count is the number of trend labels: 14 after a successful load and 0 before it or
        // if the load fails.
        builder.AddContent(128, $"Sales & profit · last {_trendLabels.Count} days");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, "<div class=\"owner-chip-group\"><button type=\"button\" class=\"owner-chip owner-chip-active\">2W</button> <button type=\"button\" class=\"owner-chip\">1M</button> <button type=\"button\" class=\"owner-chip\">3M</button></div>");
        builder.CloseElement();
        // The canvases are static markup with no bound data. Their content comes only from the
        // JavaScript call in OnAfterRenderAsync, which runs after they exist in the DOM.
        builder.AddMarkupContent(134, "<div class=\"owner-chart-shell owner-chart-shell-revenue\"><canvas id=\"ownerRevenueChart\"></canvas></div>");
        builder.CloseElement();

        builder.AddMarkupContent(136, "<article class=\"owner-panel\"><div class=\"owner-panel-head\"><div><h3>Peak Hours</h3> <p>Avg orders by hour &middot; this month</p></div></div><div class=\"owner-chart-shell owner-chart-shell-peak\"><canvas id=\"ownerPeakChart\"></canvas></div></article>");

        builder.OpenElement(137, "article");
        builder.AddAttribute(138, "class", "owner-panel owner-mix-panel");
        builder.AddMarkupContent(139, "<div class=\"owner-panel-head\"><div><h3>Order Mix</h3> <p>By type &middot; MTD</p></div></div>");
        builder.AddMarkupContent(140, "<div class=\"owner-mix-chart-wrap\"><canvas id=\"ownerMixChart\"></canvas></div>");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "owner-mix-legend");

        builder.OpenElement(143, "div");
        builder.AddMarkupContent(144, "<span><i class=\"dot dot-gold\"></i>Dine-in</span>");
        builder.OpenElement(145, "strong");
        // The percentages come from _mixPcts, which BuildAnalytics rounds to whole numbers.
        builder.AddContent(146, $"{_mixPcts[0]}%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(149, "div");
        builder.AddMarkupContent(150, "<span><i class=\"dot dot-blue\"></i>Takeaway</span>");
        builder.OpenElement(151, "strong");
        builder.AddContent(152, $"{_mixPcts[1]}%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(155, "div");
        builder.AddMarkupContent(156, "<span><i class=\"dot dot-green\"></i>Delivery</span>");
        builder.OpenElement(157, "strong");
        builder.AddContent(158, $"{_mixPcts[2]}%");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(161, "section");
        builder.AddAttribute(162, "class", "owner-section");
        builder.AddMarkupContent(163, "<div class=\"sec\"><div class=\"owner-section-title\">Live Activity</div><div class=\"sec-line\"></div></div>");
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "owner-live-grid");

        builder.OpenElement(166, "article");
        builder.AddAttribute(167, "class", "owner-panel");
        builder.AddMarkupContent(168, "<div class=\"owner-panel-head\"><h3>Recent Orders</h3></div>");
        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "owner-list");
        // The empty message shows both while loading and when the branch has no orders.
        if (_recentOrders.Count == 0)
        {
            builder.AddMarkupContent(171, "<div class=\"owner-empty\">No recent orders yet.</div>");
        }
        else
        {
            // Each iteration reuses the same sequence numbers and there is no key, so rows are
            // matched by position when the list changes.
            foreach (var order in _recentOrders)
            {
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "owner-list-row");
                builder.OpenElement(174, "div");
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "owner-row-title");
                builder.AddContent(177, $"{order.OrderNumber} · {order.CustomerName}");
                builder.CloseElement();
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "owner-row-sub");
                // Converting the stored offset to machine-local time keeps row times consistent
                // with the local-day logic elsewhere. "hh:mm tt" is 12-hour time with the current
                // culture's AM/PM designator.
                builder.AddContent(183, order.CreatedUtc.LocalDateTime.ToString("dd MMM, hh:mm tt"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(185, "span");
                builder.AddAttribute(186, "class", "owner-status");
                builder.AddContent(187, order.Status);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(189, "article");
        builder.AddAttribute(190, "class", "owner-panel");
        builder.AddMarkupContent(191, "<div class=\"owner-panel-head\"><h3>Recent Payments</h3></div>");
        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "owner-list");
        if (_recentPayments.Count == 0)
        {
            builder.AddMarkupContent(194, "<div class=\"owner-empty\">No payments captured yet.</div>");
        }
        else
        {
            foreach (var payment in _recentPayments)
            {
                builder.OpenElement(195, "div");
                builder.AddAttribute(196, "class", "owner-list-row");
                builder.OpenElement(197, "div");
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "owner-row-title");
                builder.AddContent(200, payment.Method);
                builder.CloseElement();
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "owner-row-sub");
                builder.AddContent(204, payment.PaidAtUtc.LocalDateTime.ToString("dd MMM, hh:mm tt"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(206, "strong");
                builder.AddContent(207, payment.Amount.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(209, "article");
        builder.AddAttribute(210, "class", "owner-panel");
        builder.AddMarkupContent(211, "<div class=\"owner-panel-head\"><h3>Stock/Expense Alerts</h3></div>");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "owner-alert-list");

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "owner-alert-row");
        builder.AddMarkupContent(216, "<div class=\"owner-row-title\">Pending sync queue</div>");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "owner-row-end");
        builder.OpenElement(219, "span");
        builder.AddAttribute(220, "class", "owner-tag owner-tag-low");
        // Counted in OnInitializedAsync from the sync queue, not from the branch lists.
        builder.AddContent(221, $"{_pendingSync} pending");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "owner-alert-row");
        builder.AddMarkupContent(226, "<div class=\"owner-row-title\">Today expenses</div>");
        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "owner-row-end");
        builder.OpenElement(229, "strong");
        // Same value as the Expenses card, shown here with N2 formatting.
        builder.AddContent(230, _expensesToday.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs the whole data load in one try block. Blazor renders once when the first await yields
    /// and again when this task completes, and that second render is what OnAfterRenderAsync uses
    /// to draw the charts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // CancellationToken.None means none of these loads can be cancelled when the page is
            // left.
            _authorizationSnapshot = await AuthorizationService.GetSnapshotAsync(CancellationToken.None);
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            _branchId = session.BranchId ?? Guid.Empty;
            // The label is resolved from the session's nullable branch, not from _branchId, so a
            // missing branch yields the unprovisioned label.
            _branchLabel = await ResolveBranchLabelAsync(session.UserId, session.BranchId);
            var now = DateTimeOffset.Now;
            // Both bounds are local midnights carrying the current offset. DateTimeOffset
            // comparisons compare instants, so values stored as UTC are compared correctly against
            // them.
            var todayStart = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
            var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);

            // Each table is read in full for the branch with no date filter, and every figure
            // below is computed in memory from these three lists. AsNoTracking fits because the
            // rows are only read.
            var branchOrders = await Db.Orders.AsNoTracking().Where(x => x.BranchId == _branchId).ToListAsync();
            var branchPayments = await Db.OrderPayments.AsNoTracking().Where(x => x.BranchId == _branchId).ToListAsync();
            var branchExpenses = await Db.BranchExpenses.AsNoTracking().Where(x => x.BranchId == _branchId).ToListAsync();

            // Only a lower bound is applied, so every row dated at or after local midnight counts
            // toward today.
            _salesToday = branchPayments.Where(x => x.PaidAtUtc >= todayStart).Sum(x => x.Amount);
            _expensesToday = branchExpenses.Where(x => x.ExpenseDateUtc >= todayStart).Sum(x => x.Amount);
            // COGS is estimated as 32% of sales, rounded to cents. For example, sales of 1234.56
            // give 395.0592, rounded to 395.06; with 100.00 of expenses, profit is 1234.56 -
            // 100.00 - 395.06 = 739.50.
            _cogsToday = Math.Round(_salesToday * 0.32m, 2);
            _profitToday = _salesToday - _expensesToday - _cogsToday;
            _ordersToday = branchOrders.Count(x => x.CreatedUtc >= todayStart);
            // Statuses are compared as exact strings, so any status other than "Paid" or
            // "Cancelled" counts as open.
            _openOrders = branchOrders.Count(x => x.Status != "Paid" && x.Status != "Cancelled");

            _salesMonth = branchPayments.Where(x => x.PaidAtUtc >= monthStart).Sum(x => x.Amount);
            _expensesMonth = branchExpenses.Where(x => x.ExpenseDateUtc >= monthStart).Sum(x => x.Amount);
            _ordersMonth = branchOrders.Count(x => x.CreatedUtc >= monthStart);
            // Month profit uses the same 32% estimate as today's, computed inline because no month
            // COGS field exists.
            _profitMonth = _salesMonth - _expensesMonth - Math.Round(_salesMonth * 0.32m, 2);

            // This count covers every queue item in Pending or Failed state, with no branch
            // filter.
            _pendingSync = await Db.SyncQueueItems.AsNoTracking().CountAsync(x => x.Status == (int)SyncQueueStatus.Pending || x.Status == (int)SyncQueueStatus.Failed);
            // The six newest of each list, by their own timestamp, feed the Live Activity panels.
            _recentOrders = branchOrders.OrderByDescending(x => x.CreatedUtc).Take(6).ToList();
            _recentPayments = branchPayments.OrderByDescending(x => x.PaidAtUtc).Take(6).ToList();
            // The analytics need the three loaded lists, and _chartsDirty is set last, so charts
            // are pushed only when every earlier step succeeded.
            BuildAnalytics(branchOrders, branchPayments, branchExpenses);
            _chartsDirty = true;
        }
        catch (Exception ex)
        {
            // Only the message is kept. Fields assigned before the failure keep their new values,
            // so the page can show a mix of loaded figures and defaults.
            _loadError = "Dashboard data load failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Full-access roles see every action. Other roles see an action only when the snapshot's
    /// allowed routes contain the exact route string.
    /// </summary>
    private bool CanRoute(string route)
    {
        if (_authorizationSnapshot.IsFullAccessRole)
        {
            return true;
        }

        return _authorizationSnapshot.AllowedRoutes.Contains(route);
    }

    /// <summary>
    /// Picks a display name in three steps: no branch gives a fixed label; a local user row
    /// matching both user and branch supplies its non-blank branch name; otherwise the label is
    /// built from the branch Guid.
    /// </summary>
    private async Task<string> ResolveBranchLabelAsync(Guid? userId, Guid? branchId)
    {
        if (!branchId.HasValue)
        {
            return "Unprovisioned Branch";
        }

        if (userId.HasValue)
        {
            var branchName = await Db.LocalUsers.AsNoTracking()
                .Where(x => x.UserId == userId.Value && x.BranchId == branchId.Value)
                .Select(x => x.BranchName)
                .FirstOrDefaultAsync();
            if (!string.IsNullOrWhiteSpace(branchName))
            {
                return branchName;
            }
        }

        // The "N" format is 32 hex digits with no hyphens, and the first 8 are kept. For example,
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes "Branch 3f2504e0".
        return "Branch " + branchId.Value.ToString("N")[..8];
    }

    /// <summary>
    /// Runs after every render but only acts when new data is waiting and there is no error,
    /// because the canvases exist in the DOM only after a render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skipping on an error also means a chart failure is not retried on later renders.
        if (!_chartsDirty || !string.IsNullOrWhiteSpace(_loadError))
        {
            return;
        }

        try
        {
            // The anonymous object is serialized with the property names as written, and the
            // returned value is ignored.
            await JS.InvokeAsync<object>(
                "restaurantOsDashboard.renderCharts",
                new
                {
                    labels = _trendLabels,
                    sales = _salesTrend,
                    profit = _profitTrend,
                    peakLabels = _peakLabels,
                    peakOrders = _peakOrders,
                    mixLabels = new[] { "Dine-in", "Takeaway", "Delivery" },
                    mixData = _mixData
                });
        }
        catch (Exception ex)
        {
            _loadError = "Dashboard charts failed to render: " + ex.Message;
        }
        finally
        {
            // Clearing the flag before re-rendering keeps the next OnAfterRenderAsync from calling
            // the script again, so the StateHasChanged call cannot loop. The re-render is what
            // shows a chart error in the alert.
            _chartsDirty = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Builds three chart datasets from the loaded lists: a 14-day sales and profit trend, per-hour
    /// order counts for this month, and the order mix with percentages.
    /// </summary>
    private void BuildAnalytics(List<Infrastructure.Persistence.Entities.OrderEntity> branchOrders, List<Infrastructure.Persistence.Entities.OrderPaymentEntity> branchPayments, List<Infrastructure.Persistence.Entities.BranchExpenseEntity> branchExpenses)
    {
        // The lists are reused instances, so they are cleared first to keep a repeat call from
        // appending a second set of points.
        _trendLabels.Clear();
        _salesTrend.Clear();
        _profitTrend.Clear();
        _peakLabels.Clear();
        _peakOrders.Clear();

        // Trend days are local calendar days, like the summary cards: today plus the 13 days
        // before it, 14 points in all, oldest first.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Subtracting 13 and looping inclusively to today yields 14 dates.
        var from = today.AddDays(-13);
        // Payments and expenses are bucketed by their local date, so one sum per local day.
        var paymentsByDay = branchPayments
            .GroupBy(p => DateOnly.FromDateTime(p.PaidAtUtc.LocalDateTime))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Expenses are grouped the same way as payments so both dictionaries share local-date
        // keys.
        var expensesByDay = branchExpenses
            .GroupBy(x => DateOnly.FromDateTime(x.ExpenseDateUtc.LocalDateTime))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // DateOnly steps by whole days, so every day gets a point even when it has no data.
        for (var day = from; day <= today; day = day.AddDays(1))
        {
            // A day with no payments yields 0, giving a zero point rather than a gap.
            var daySales = paymentsByDay.GetValueOrDefault(day);
            // The invariant culture keeps labels such as "Jan 5" independent of the machine's
            // language.
            _trendLabels.Add(day.ToString("MMM d", CultureInfo.InvariantCulture));
            _salesTrend.Add(Math.Round(daySales, 2));
            // Each profit point is that day's sales less the 32% COGS estimate (rounded to 2
            // places) and the day's expenses, as for the cards. For example, sales of 250.00 with
            // 30.00 expenses give 140.00.
            _profitTrend.Add(daySales - Math.Round(daySales * 0.32m, 2) - expensesByDay.GetValueOrDefault(day));
        }

        // This month start is local midnight on the first day of the local month, as for the
        // summary cards.
        var monthStartLocal = new DateTimeOffset(new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Local));
        // The month filter compares instants, so an order created just after local midnight on the
        // 1st is included whatever offset it was stored with.
        var monthOrders = branchOrders.Where(o => o.CreatedUtc >= monthStartLocal).ToList();
        // Covers local hours 9 through 22, giving 14 buckets; hours outside that range are not
        // shown.
        for (var hour = 9; hour <= 22; hour++)
        {
            // Converts a 24-hour value to a 12-hour label without AM/PM: 9 gives "9:00", 12 gives
            // "12:00" and 13 gives "1:00".
            _peakLabels.Add($"{((hour + 11) % 12) + 1}:00");
            // Each bucket holds the total count of this month's orders in that local hour.
            _peakOrders.Add(monthOrders.Count(o => o.CreatedUtc.LocalDateTime.Hour == hour));
        }

        // Orders with a table count as dine-in and all others as takeaway, so delivery stays 0 and
        // the two counts always add up to the month's order count.
        _mixData[0] = monthOrders.Count(o => o.TableId is not null);
        _mixData[1] = monthOrders.Count(o => o.TableId is null);
        _mixData[2] = 0;
        // Using at least 1 avoids dividing by zero, so a month with no orders shows 0% for all
        // three.
        var total = Math.Max(1, _mixData.Sum());
        // Decimal math keeps the division exact before rounding. For example, 30 dine-in and 10
        // takeaway give 30 * 100 / 40 = 75 and 25. Math.Round's default rounds halves to even, so
        // 12.5 becomes 12.
        _mixPcts[0] = (int)Math.Round(_mixData[0] * 100m / total, 0);
        _mixPcts[1] = (int)Math.Round(_mixData[1] * 100m / total, 0);
        _mixPcts[2] = (int)Math.Round(_mixData[2] * 100m / total, 0);
    }
}
