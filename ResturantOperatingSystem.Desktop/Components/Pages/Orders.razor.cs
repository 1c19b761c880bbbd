/*
 * Renders the orders list page as a hand-built Blazor render tree, with filters, optional summary
 * figures and a table of editable rows. OnInitializedAsync sets the date filter to the current UTC
 * day and calls ReloadAsync, which fills the order and waiter lists from OrdersReadService. Filter
 * handlers only change fields, and FilteredRows re-applies every filter in memory on each render,
 * so changing a filter never calls a service. Row actions call OrdersTablesService and then
 * ReloadAsync to refresh both lists; any exception's message is kept in _actionMessage and shown
 * as a banner above the filters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/orders")]
public class Orders : ComponentBase
{
    /// <summary>
    /// Injected properties are set by the framework before initialization; `default!` only silences
    /// the nullable warning until then.
    /// </summary>
    [Inject] private IOrdersTablesService OrdersTablesService { get; set; } = default!;
    [Inject] private IOrdersReadService OrdersReadService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Written by a change-event binder, so the search applies when the input commits its value
    /// rather than on every keystroke.
    /// </summary>
    private string _search = string.Empty;
    /// <summary>
    /// Null and empty both mean no filter; the change handlers store empty string rather than null
    /// when cleared.
    /// </summary>
    private string? _statusFilter;
    private string? _serviceFilter;
    private string? _paymentFilter;
    /// <summary>
    /// When true, the date filter is off regardless of _orderDate; OnOrderDateChanged resets it to
    /// false when a valid date is picked.
    /// </summary>
    private bool _showAllDates;
    /// <summary>
    /// Null also disables the date filter, even while _showAllDates is false.
    /// </summary>
    private DateOnly? _orderDate;
    /// <summary>
    /// Mirrors _orderDate in yyyy-MM-dd form, the value format an HTML date input uses, or is empty
    /// when no date is set.
    /// </summary>
    private string _orderDateText = string.Empty;
    private bool _showFiltersPanel;
    private bool _showOverviewPanel;
    private string _actionMessage = string.Empty;
    /// <summary>
    /// Id of the single row whose More menu is open; null closes every menu, and the row actions
    /// reset it.
    /// </summary>
    private Guid? _openMoreForOrderId;
    /// <summary>
    /// Full, unfiltered list from the last ReloadAsync; FilteredRows derives the visible rows from
    /// it.
    /// </summary>
    private List<DesktopOrderListItem> _rows = [];
    private List<DesktopWaiterOption> _waiters = [];
    /// <summary>
    /// Values are compared case-insensitively with each order's Status in MatchesStatusFilter, so
    /// they must match that spelling; the empty value clears the filter.
    /// </summary>
    private readonly List<InlineSelectOption> _statusOptions =
    [
        new(string.Empty, "All statuses", false),
        new("Placed", "Placed", false),
        new("SentToKitchen", "Sent to Kitchen", false),
        new("InProgress", "In Progress", false),
        new("Ready", "Ready", false),
        new("PartiallyFulfilled", "Partially Fulfilled", false),
        new("Completed", "Completed", false),
        new("Cancelled", "Cancelled", false)
    ];
    /// <summary>
    /// Values are compared case-insensitively with each order's ServiceMode.
    /// </summary>
    private readonly List<InlineSelectOption> _serviceOptions =
    [
        new(string.Empty, "All services", false),
        new("dinein", "Dine-in", false),
        new("takeaway", "Takeaway", false),
        new("delivery", "Delivery", false)
    ];
    /// <summary>
    /// Values are compared with GetPaymentStatusValue's output, which is only ever "Paid" or
    /// "Unpaid".
    /// </summary>
    private readonly List<InlineSelectOption> _paymentFilterOptions =
    [
        new(string.Empty, "All payments", false),
        new("Unpaid", "Unpaid", false),
        new("Paid", "Paid", false)
    ];
    /// <summary>
    /// Has no empty entry, so a row's payment cell can only choose Paid or Unpaid;
    /// OnPaymentStatusChanged parses these into PaymentStatus.
    /// </summary>
    private readonly List<InlineSelectOption> _paymentEditOptions =
    [
        new("Unpaid", "Unpaid", false),
        new("Paid", "Paid", false)
    ];

    /// <summary>
    /// Sequence numbers are literal constants tied to each source position, as Blazor's diff
    /// requires; they must not be computed or reordered between renders. Layout order is header,
    /// action banner, optional filters panel, optional overview cards, then the table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card orders-workspace");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-wrap justify-content-between align-items-end gap-2 mb-3");
        builder.AddMarkupContent(4, "<div><h4 class=\"mb-1\">Orders Workspace</h4>\r\n            <div class=\"desktop-muted\">Filter fast, monitor counts, and move active orders without losing context.</div></div>\r\n        ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex flex-wrap gap-2 align-items-center");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-outline-secondary btn-sm");
        // Creating the callback with `this` as receiver makes the component re-render after the
        // handler runs, which is how toggles and filter changes become visible.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFiltersPanel));
        builder.AddMarkupContent(11, "<i class=\"bi bi-funnel me-1\"></i>");
        // The label follows the flag, so it always describes what a click will do.
        builder.AddContent(12, _showFiltersPanel ? "Hide filters" : "Show filters");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n            ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOverviewPanel));
        builder.AddMarkupContent(18, "<i class=\"bi bi-box-arrow-up-right me-1\"></i>");
        builder.AddContent(19, _showOverviewPanel ? "Hide overview" : "Show overview");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n            ");

        builder.OpenComponent<NavLink>(21);
        builder.AddComponentParameter(22, "class", "btn btn-primary btn-sm");
        builder.AddComponentParameter(23, "href", "/orders/create");
        // The child fragment has its own builder, so its sequence numbers are separate from the
        // outer ones.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(childBuilder =>
            childBuilder.AddMarkupContent(25, "<i class=\"bi bi-plus-circle me-1\"></i>New Order")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Each action handler clears the message before trying, so a banner only ever shows the
        // most recent failure.
        if (!string.IsNullOrWhiteSpace(_actionMessage))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "alert alert-info py-2");
            builder.AddContent(28, _actionMessage);
            builder.CloseElement();
        }

        if (_showFiltersPanel)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "card mb-3");
            builder.AddAttribute(31, "id", "ordersFiltersCard");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-body");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "desktop-grid-3 mb-3");

            builder.OpenElement(36, "div");
            builder.AddMarkupContent(37, "<label class=\"form-label\">Search</label>\r\n                        ");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "class", "form-control");
            builder.AddAttribute(40, "placeholder", "Order no, KOT, table, customer");
            builder.AddAttribute(41, "value", BindConverter.FormatValue(_search));
            // The binder writes the committed text into _search; the third argument supplies the
            // current value for formatting.
            builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
            // Tells the renderer the binder updates the value attribute, so its stored tree stays
            // in line with what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                    ");

            builder.OpenElement(44, "div");
            builder.AddMarkupContent(45, "<label class=\"form-label\">Status</label>\r\n                        ");
            builder.OpenComponent<InlineSelect>(46);
            // The filter fields may be null or empty here; both are passed through as the current
            // selection.
            builder.AddComponentParameter(47, "SelectedValue", _statusFilter);
            builder.AddComponentParameter(48, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnStatusChanged));
            builder.AddComponentParameter(49, "Options", _statusOptions);
            builder.AddComponentParameter(50, "Placeholder", "All statuses");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n                    ");

            builder.OpenElement(52, "div");
            builder.AddMarkupContent(53, "<label class=\"form-label\">Service</label>\n                        ");
            builder.OpenComponent<InlineSelect>(54);
            builder.AddComponentParameter(55, "SelectedValue", _serviceFilter);
            builder.AddComponentParameter(56, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnServiceChanged));
            builder.AddComponentParameter(57, "Options", _serviceOptions);
            builder.AddComponentParameter(58, "Placeholder", "All services");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                    ");

            builder.OpenElement(60, "div");
            builder.AddMarkupContent(61, "<label class=\"form-label\">Payment</label>\n                        ");
            builder.OpenComponent<InlineSelect>(62);
            builder.AddComponentParameter(63, "SelectedValue", _paymentFilter);
            builder.AddComponentParameter(64, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnPaymentFilterChanged));
            builder.AddComponentParameter(65, "Options", _paymentFilterOptions);
            builder.AddComponentParameter(66, "Placeholder", "All payments");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(67, "\n\r\n                ");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "d-flex flex-wrap align-items-end gap-3");

            builder.OpenElement(70, "div");
            builder.AddMarkupContent(71, "<label class=\"form-label\">Order Date (UTC)</label>\r\n                        ");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "class", "form-control");
            builder.AddAttribute(74, "type", "date");
            // Bound one-way from _orderDateText; OnOrderDateChanged parses the new value and
            // rewrites both date fields.
            builder.AddAttribute(75, "value", _orderDateText);
            // Disabled while all dates are shown, so the date field cannot be edited until the
            // switch is turned off.
            builder.AddAttribute(76, "disabled", _showAllDates);
            builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOrderDateChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n\r\n                    ");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "form-check form-switch mb-2");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "class", "form-check-input");
            builder.AddAttribute(83, "type", "checkbox");
            builder.AddAttribute(84, "id", "allDatesSwitch");
            builder.AddAttribute(85, "checked", _showAllDates);
            // The checkbox change event delivers a bool in args.Value, which OnShowAllDatesChanged
            // reads.
            builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnShowAllDatesChanged));
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n                        ");
            builder.AddMarkupContent(88, "<label class=\"form-check-label\" for=\"allDatesSwitch\">All orders</label>");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // FilteredRows builds a new list on every access, so it is read once here and shared by
        // the overview cards and the table.
        var rows = FilteredRows;

        if (_showOverviewPanel)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "desktop-grid-3 mb-3");
            builder.AddAttribute(91, "id", "ordersOverviewCard");

            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "desktop-kpi");
            builder.AddMarkupContent(94, "<div class=\"desktop-kpi-label\">Total Orders</div>");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "desktop-kpi-value");
            // Counts only rows that pass the current filters, not every loaded order.
            builder.AddContent(97, rows.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n            ");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "desktop-kpi");
            builder.AddMarkupContent(101, "<div class=\"desktop-kpi-label\">Open Orders</div>");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "desktop-kpi-value");
            // Uses the raw Status through IsOpenStatus, without the fully-paid rule that
            // MatchesStatusFilter applies.
            builder.AddContent(104, rows.Count(x => IsOpenStatus(x.Status)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n            ");

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "desktop-kpi");
            builder.AddMarkupContent(108, "<div class=\"desktop-kpi-label\">Due Amount</div>");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "desktop-kpi-value");
            // "N2" uses the current culture's group separator with two decimals, e.g. 1234.5
            // becomes "1,234.50" under an English culture.
            builder.AddContent(111, rows.Sum(x => x.DueAmount).ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "desktop-table-wrap");
        builder.OpenElement(114, "table");
        builder.AddAttribute(115, "class", "table table-sm align-middle orders-table");
        builder.AddMarkupContent(116, "<thead><tr><th>Order</th>\n                    <th>Items</th>\n                    <th>Waiter</th>\n                    <th>Order Status</th>\n                    <th>Payment Status</th>\n                    <th class=\"text-end\">Total</th>\n                    <th class=\"text-end\">Actions</th></tr></thead>\n            ");
        builder.OpenElement(117, "tbody");

        // The colspan of 7 matches the seven header columns above.
        if (rows.Count == 0)
        {
            builder.AddMarkupContent(118, "<tr><td colspan=\"7\" class=\"text-muted\">No matching orders.</td></tr>");
        }
        else
        {
            // Every row reuses the same sequence numbers and no key is set, so the diff matches
            // rows by position.
            foreach (var order in rows)
            {
                builder.OpenElement(119, "tr");
                builder.AddAttribute(120, "class", "orders-clickable-row");

                builder.OpenElement(121, "td");
                builder.OpenElement(122, "button");
                builder.AddAttribute(123, "type", "button");
                builder.AddAttribute(124, "class", "btn btn-link p-0 text-start text-decoration-none");
                // The foreach variable is a fresh copy each iteration, so each lambda keeps the id
                // of its own row.
                builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenOrderDetails(order.Id)));
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "fw-semibold");
                builder.AddContent(128, order.OrderNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\r\n                                ");
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "text-muted small");
                // A blank KOT number is shown as a pending marker instead of an empty line.
                builder.AddContent(132, string.IsNullOrWhiteSpace(order.KotNumber) ? "KOT pending" : order.KotNumber);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(order.CustomerName))
                {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "text-muted small");
                    builder.AddContent(135, order.CustomerName);
                    builder.CloseElement();
                }
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "text-muted small");
                builder.AddContent(138, GetOrderServiceContext(order));
                builder.CloseElement();
                builder.AddMarkupContent(139, "\n                                ");
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "text-muted small");
                // CreatedUtc is converted to its UTC DateTime before formatting, matching the UTC
                // date filter and the " UTC" suffix.
                builder.AddContent(142, order.CreatedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm"));
                builder.AddContent(143, " UTC");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(144, "\n                            ");

                builder.OpenElement(145, "td");
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "fw-medium");
                builder.AddContent(148, order.ItemCount);
                builder.AddContent(149, " item(s) / ");
                // "0.##" drops trailing zeros and keeps at most two decimals, e.g. 2.50 shows as
                // "2.5" and 3 as "3".
                builder.AddContent(150, order.ItemQuantity.ToString("0.##"));
                builder.AddContent(151, " qty");
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n                                ");
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "text-muted small");
                builder.AddContent(155, order.ItemSummary);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n                            ");

                builder.OpenElement(157, "td");
                builder.OpenComponent<InlineSelect>(158);
                // An empty string selects the "Unassigned" option that WaiterOptions puts first.
                builder.AddComponentParameter(159, "SelectedValue", GetWaiterValue(order.WaiterId));
                builder.AddComponentParameter(160, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => OnWaiterChanged(order.Id, value)));
                // WaiterOptions is a computed property, so each row receives a newly built list.
                builder.AddComponentParameter(161, "Options", WaiterOptions);
                builder.AddComponentParameter(162, "Placeholder", "Unassigned");
                builder.AddComponentParameter(163, "ContainerClass", "orders-waiter-select");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(164, "\r\n                            ");

                builder.OpenElement(165, "td");
                builder.OpenComponent<InlineSelect>(166);
                builder.AddComponentParameter(167, "SelectedValue", GetOrderStatusValue(order));
                builder.AddComponentParameter(168, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => OnOrderStatusChanged(order.Id, value)));
                // Each row gets its own option list, limited to the current status plus the
                // transitions GetOrderStatusOptions allows.
                builder.AddComponentParameter(169, "Options", GetOrderStatusOptions(order));
                builder.AddComponentParameter(170, "Placeholder", "Select status");
                builder.AddComponentParameter(171, "ContainerClass", "orders-status-select");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n                            ");

                builder.OpenElement(173, "td");
                builder.OpenComponent<InlineSelect>(174);
                builder.AddComponentParameter(175, "SelectedValue", GetPaymentStatusValue(order));
                builder.AddComponentParameter(176, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => OnPaymentStatusChanged(order.Id, value)));
                builder.AddComponentParameter(177, "Options", _paymentEditOptions);
                builder.AddComponentParameter(178, "Placeholder", "Select payment");
                builder.AddComponentParameter(179, "ContainerClass", "orders-payment-select");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(180, "\n                            ");

                builder.OpenElement(181, "td");
                builder.AddAttribute(182, "class", "text-end");
                builder.OpenElement(183, "div");
                // The total turns red while any amount is due and green otherwise, e.g. DueAmount
                // 0 gives text-success.
                builder.AddAttribute(184, "class", "fw-semibold " + (order.DueAmount > 0m ? "text-danger" : "text-success"));
                builder.AddContent(185, order.TotalAmount.ToString("0.##"));
                builder.CloseElement();
                builder.AddMarkupContent(186, "\r\n                                ");
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "class", "text-muted small");
                builder.AddContent(189, "Paid ");
                builder.AddContent(190, order.PaidAmount.ToString("0.##"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                            ");

                builder.OpenElement(192, "td");
                builder.AddAttribute(193, "class", "text-end");
                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "d-flex flex-wrap gap-2 justify-content-end position-relative");
                if (order.CanSendToKitchen)
                {
                    builder.OpenElement(196, "button");
                    builder.AddAttribute(197, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendToKitchenAsync(order.Id)));
                    builder.AddMarkupContent(199, "<i class=\"bi bi-send me-1\"></i>Send");
                    builder.CloseElement();
                }
                // The More button appears only when at least one of the three menu items would be
                // shown.
                if (order.CanMoveToServed || order.CanPay || order.CanCancel)
                {
                    builder.OpenElement(200, "button");
                    builder.AddAttribute(201, "class", "btn btn-sm btn-outline-secondary");
                    builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMoreMenu(order.Id)));
                    builder.AddMarkupContent(203, "<i class=\"bi bi-plus-circle me-1\"></i>More");
                    builder.CloseElement();
                }
                // Only the row whose id matches _openMoreForOrderId renders the inline menu; each
                // item repeats its own flag check.
                if (_openMoreForOrderId == order.Id)
                {
                    builder.OpenElement(204, "div");
                    builder.AddAttribute(205, "class", "orders-inline-menu");
                    if (order.CanMoveToServed)
                    {
                        builder.OpenElement(206, "button");
                        builder.AddAttribute(207, "class", "dropdown-item");
                        builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkCompletedAsync(order.Id)));
                        builder.AddContent(209, "Mark Completed");
                        builder.CloseElement();
                    }
                    if (order.CanPay)
                    {
                        builder.OpenElement(210, "button");
                        builder.AddAttribute(211, "class", "dropdown-item");
                        builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPay(order.Id)));
                        builder.AddContent(213, "Pay");
                        builder.CloseElement();
                    }
                    if (order.CanCancel)
                    {
                        builder.OpenElement(214, "button");
                        builder.AddAttribute(215, "class", "dropdown-item text-danger");
                        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrderAsync(order.Id)));
                        builder.AddContent(217, "Cancel order");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The empty first value cannot parse as a Guid, so choosing it makes OnWaiterChanged pass null
    /// and unassign the waiter.
    /// </summary>
    private List<InlineSelectOption> WaiterOptions =>
    [
        new(string.Empty, "Unassigned", false),
        .. _waiters.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name, false))
    ];

    /// <summary>
    /// Applies search, status, service, payment and date filters in turn, then sorts newest first.
    /// Search is a case-insensitive substring match over order number, KOT, customer, table and
    /// item summary; null fields never match. The date check compares the UTC calendar day, so an
    /// order created at 23:30 UTC belongs to that UTC day whatever the local time.
    /// </summary>
    private List<DesktopOrderListItem> FilteredRows =>
        _rows
            .Where(x => string.IsNullOrWhiteSpace(_search)
                        || x.OrderNumber.Contains(_search, StringComparison.OrdinalIgnoreCase)
                        || (x.KotNumber?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (x.CustomerName?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (x.TableName?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (x.ItemSummary?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false))
            .Where(x =>
                string.IsNullOrWhiteSpace(_statusFilter)
                || MatchesStatusFilter(x, _statusFilter))
            .Where(x =>
                string.IsNullOrWhiteSpace(_serviceFilter)
                || string.Equals(x.ServiceMode, _serviceFilter, StringComparison.OrdinalIgnoreCase))
            .Where(x =>
                string.IsNullOrWhiteSpace(_paymentFilter)
                || MatchesPaymentFilter(x, _paymentFilter))
            .Where(x =>
                _showAllDates
                || !_orderDate.HasValue
                || DateOnly.FromDateTime(x.CreatedUtc.UtcDateTime) == _orderDate.Value)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

    /// <summary>
    /// Starts on the current UTC day with all-dates off; the date fields are set before loading so
    /// the first render already filters to that day.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _showAllDates = false;
        _orderDate = DateOnly.FromDateTime(DateTime.UtcNow);
        _orderDateText = _orderDate.Value.ToString("yyyy-MM-dd");
        // Not wrapped in try/catch, so a loading failure here propagates from initialization
        // instead of showing the action banner.
        await ReloadAsync();
    }

    /// <summary>
    /// Loads orders, then waiters, in sequence. _rows is replaced before waiters are fetched, so if
    /// the waiter call throws, rows are already updated and the old waiter list remains.
    /// </summary>
    private async Task ReloadAsync()
    {
        var orders = await OrdersReadService.GetOrdersIndexAsync();
        _rows = orders.ToList();

        var waiters = await OrdersReadService.GetWaitersAsync();
        _waiters = waiters.ToList();
    }

    /// <summary>
    /// Only stores the value; the re-render that follows the callback reapplies FilteredRows, so no
    /// reload is needed.
    /// </summary>
    private Task OnStatusChanged(string value)
    {
        _statusFilter = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
        return Task.CompletedTask;
    }

    private Task OnServiceChanged(string value)
    {
        _serviceFilter = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
        return Task.CompletedTask;
    }

    private Task OnPaymentFilterChanged(string value)
    {
        _paymentFilter = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
        return Task.CompletedTask;
    }

    /// <summary>
    /// On a successful parse the date filter is set and all-dates is switched off. A cleared or
    /// unparseable value nulls _orderDate, which turns the date filter off while the switch stays
    /// off.
    /// </summary>
    private void OnOrderDateChanged(ChangeEventArgs args)
    {
        // Parsing uses the current culture; the date input normally sends yyyy-MM-dd.
        if (DateOnly.TryParse(args.Value?.ToString(), out var parsed))
        {
            _orderDate = parsed;
            _orderDateText = parsed.ToString("yyyy-MM-dd");
            _showAllDates = false;
            return;
        }

        _orderDate = null;
        _orderDateText = string.Empty;
    }

    private void OnShowAllDatesChanged(ChangeEventArgs args)
    {
        // Any non-bool value is read as unchecked.
        _showAllDates = args.Value is bool isChecked && isChecked;
        if (_showAllDates)
        {
            _orderDate = null;
            _orderDateText = string.Empty;
            return;
        }

        // Turning all-dates off goes back to the current UTC day, not to whatever date was picked
        // before.
        _orderDate = DateOnly.FromDateTime(DateTime.UtcNow);
        _orderDateText = _orderDate.Value.ToString("yyyy-MM-dd");
    }

    private void ToggleFiltersPanel()
    {
        _showFiltersPanel = !_showFiltersPanel;
    }

    private void ToggleOverviewPanel()
    {
        _showOverviewPanel = !_showOverviewPanel;
    }

    private void ToggleMoreMenu(Guid orderId)
    {
        // Clicking the same row's button closes its menu; clicking another row moves the menu
        // there.
        _openMoreForOrderId = _openMoreForOrderId == orderId ? null : orderId;
    }

    private async Task OnWaiterChanged(Guid orderId, string waiterIdRaw)
    {
        _actionMessage = string.Empty;
        try
        {
            // A value that is not a Guid, such as the empty "Unassigned" value, becomes null.
            var waiterId = Guid.TryParse(waiterIdRaw, out var parsed) ? parsed : (Guid?)null;
            await OrdersTablesService.AssignWaiterAsync(orderId, waiterId);
            // The reload runs only after a successful assignment; if either call throws, the
            // message is shown and the rows keep their previous values.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }

    /// <summary>
    /// Like the other actions, clears the banner and closes any open menu before calling the
    /// service, and reloads only on success.
    /// </summary>
    private async Task SendToKitchenAsync(Guid orderId)
    {
        _actionMessage = string.Empty;
        _openMoreForOrderId = null;
        try
        {
            await OrdersTablesService.SendToKitchenAsync(orderId);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }

    private async Task MarkCompletedAsync(Guid orderId)
    {
        _actionMessage = string.Empty;
        _openMoreForOrderId = null;
        try
        {
            // Any exception from the call or the reload is turned into the banner message.
            await OrdersTablesService.MarkCompletedAsync(orderId);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }

    private async Task CancelOrderAsync(Guid orderId)
    {
        _actionMessage = string.Empty;
        _openMoreForOrderId = null;
        try
        {
            // If cancellation fails, the rows are not reloaded and the message is shown instead.
            await OrdersTablesService.CancelOrderAsync(orderId);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }

    /// <summary>
    /// Payment is taken on the POS page, which receives the order id in the query string.
    /// </summary>
    private void OpenPay(Guid orderId)
    {
        _openMoreForOrderId = null;
        Navigation.NavigateTo($"/pos?orderId={orderId}");
    }

    private void OpenOrderDetails(Guid orderId)
    {
        Navigation.NavigateTo($"/orders/{orderId}");
    }

    /// <summary>
    /// Completed and Cancelled, and any other unlisted status, count as closed; comparison ignores
    /// case.
    /// </summary>
    private static bool IsOpenStatus(string status)
    {
        return status.Equals("Placed", StringComparison.OrdinalIgnoreCase)
               || status.Equals("SentToKitchen", StringComparison.OrdinalIgnoreCase)
               || status.Equals("InProgress", StringComparison.OrdinalIgnoreCase)
               || status.Equals("PartiallyFulfilled", StringComparison.OrdinalIgnoreCase)
               || status.Equals("Ready", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zero-total orders never count as paid, e.g. total 10 and paid 10 gives true, total 0 and
    /// paid 0 gives false.
    /// </summary>
    private static bool IsOrderPaid(DesktopOrderListItem order)
    {
        return order.TotalAmount > 0m && order.PaidAmount >= order.TotalAmount;
    }

    private static bool MatchesStatusFilter(DesktopOrderListItem order, string statusFilter)
    {
        // A blank filter matches everything, so the method also works when called without the
        // caller's own blank check.
        if (string.IsNullOrWhiteSpace(statusFilter))
        {
            return true;
        }

        // Fully Paid overrides workflow status in UI.
        if (IsOrderPaid(order))
        {
            // A fully paid order counts as Completed (the old Paid status), so the "Completed"
            // filter lists it and every other status filter leaves it out.
            return string.Equals(statusFilter, nameof(OrderStatus.Completed), StringComparison.OrdinalIgnoreCase);
        }

        // Case-insensitive, e.g. filter "ready" matches Status "Ready" when the order is not fully
        // paid.
        return string.Equals(order.Status, statusFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Relies on GetPaymentStatusValue, so it reads PaymentStatus and not the amounts that
    /// IsOrderPaid uses.
    /// </summary>
    private static bool MatchesPaymentFilter(DesktopOrderListItem order, string paymentFilter)
    {
        if (string.IsNullOrWhiteSpace(paymentFilter))
        {
            return true;
        }

        return string.Equals(GetPaymentStatusValue(order), paymentFilter, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetWaiterValue(Guid? waiterId)
    {
        // A null waiter id becomes the empty string that matches the "Unassigned" option.
        return waiterId?.ToString() ?? string.Empty;
    }

    private static string GetOrderStatusValue(DesktopOrderListItem order)
    {
        return order.Status;
    }

    /// <summary>
    /// Any payment status other than "Paid", including null, is treated as "Unpaid", so the payment
    /// select always has a matching option.
    /// </summary>
    private static string GetPaymentStatusValue(DesktopOrderListItem order)
    {
        return string.Equals(order.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase)
            ? "Paid"
            : "Unpaid";
    }

    /// <summary>
    /// Starts with the current status so the select can show it, then adds the allowed next steps:
    /// Placed gives Placed, Sent to Kitchen and Cancelled; SentToKitchen adds Cancelled; Ready adds
    /// Completed; any other status offers only itself.
    /// </summary>
    private static IReadOnlyList<InlineSelectOption> GetOrderStatusOptions(DesktopOrderListItem order)
    {
        var options = new List<InlineSelectOption>();
        AddOption(order.Status, GetOrderStatusLabel(order.Status));

        if (order.Status.Equals("Placed", StringComparison.OrdinalIgnoreCase))
        {
            AddOption("SentToKitchen", "Sent to Kitchen");
            AddOption("Cancelled", "Cancelled");
        }
        else if (order.Status.Equals("SentToKitchen", StringComparison.OrdinalIgnoreCase))
        {
            AddOption("Cancelled", "Cancelled");
        }
        else if (order.Status.Equals("Ready", StringComparison.OrdinalIgnoreCase))
        {
            AddOption("Completed", "Completed");
        }

        return options;

        // Skips values already present, ignoring case, so a status never appears twice in the
        // list.
        void AddOption(string value, string label)
        {
            if (options.Any(x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            options.Add(new InlineSelectOption(value, label, false));
        }
    }

    /// <summary>
    /// Only the three multi-word statuses get spaced labels; all others are shown exactly as
    /// stored.
    /// </summary>
    private static string GetOrderStatusLabel(string status)
    {
        if (status.Equals("SentToKitchen", StringComparison.OrdinalIgnoreCase))
        {
            return "Sent to Kitchen";
        }

        if (status.Equals("InProgress", StringComparison.OrdinalIgnoreCase))
        {
            return "In Progress";
        }

        if (status.Equals("PartiallyFulfilled", StringComparison.OrdinalIgnoreCase))
        {
            return "Partially Fulfilled";
        }

        return status;
    }

    private static string GetOrderServiceContext(DesktopOrderListItem order)
    {
        // A blank table name shows just the service label; otherwise the two are joined with " -
        // ".
        if (string.IsNullOrWhiteSpace(order.TableName))
        {
            return order.ServiceLabel;
        }

        return $"{order.ServiceLabel} - {order.TableName}";
    }

    /// <summary>
    /// Parses the selection as OrderStatus ignoring case; an unparseable value returns silently,
    /// without clearing the banner or calling the service.
    /// </summary>
    private async Task OnOrderStatusChanged(Guid orderId, string statusRaw)
    {
        if (!Enum.TryParse<OrderStatus>(statusRaw, true, out var parsedStatus))
        {
            return;
        }

        _actionMessage = string.Empty;
        _openMoreForOrderId = null;
        try
        {
            await OrdersTablesService.UpdateOrderStatusAsync(orderId, parsedStatus);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }

    /// <summary>
    /// Parses the selection as PaymentStatus ignoring case; an unparseable value returns silently,
    /// and a failed update leaves the rows unchanged with its message in the banner.
    /// </summary>
    private async Task OnPaymentStatusChanged(Guid orderId, string paymentStatusRaw)
    {
        if (!Enum.TryParse<PaymentStatus>(paymentStatusRaw, true, out var parsedPaymentStatus))
        {
            return;
        }

        _actionMessage = string.Empty;
        _openMoreForOrderId = null;
        try
        {
            await OrdersTablesService.UpdatePaymentStatusAsync(orderId, parsedPaymentStatus);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _actionMessage = ex.Message;
        }
    }
}
