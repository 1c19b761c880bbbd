/*
 * Builds the new-order form by hand: service, table, waiter and customer fields, a menu table with
 * Add buttons, a list of unavailable items with their shortages, editable order lines, and totals.
 * The context is loaded once in OnInitializedAsync; until it arrives, or if loading fails, only
 * the loading text renders. Lines live in _lines as OrderLine objects, and subtotal, tax, service
 * charge and total are worked out from them again on every render. SubmitAsync resolves the chosen
 * table and waiter from their id strings against the context, packs the fields and the amounts
 * computed here into DesktopCreateOrderRequest, and navigates to the new order on success; any
 * failure goes to _message.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// New order screen. Tables, waiters, the menu items that stock allows and the branch's tax and
/// service-charge settings come from IOrdersReadService.GetCreateOrderContextAsync; the order goes
/// through IOrdersTablesService.CreateOrderAsync, and the page then opens the new order's details.
/// </summary>
[Route("/orders/create")]
public class OrdersCreate : ComponentBase
{
    /// <summary>
    /// Passed as the first argument of GetCreateOrderContextAsync.
    /// </summary>
    private const int MaxMenuItems = 300;

    [Inject] private IOrdersReadService OrdersReadService { get; set; } = default!;
    [Inject] private IOrdersTablesService OrdersTablesService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Null until the context loads; rendering stops at the loading text and SubmitAsync returns
    /// while it is null.
    /// </summary>
    private DesktopCreateOrderContext? _context;
    /// <summary>
    /// Also the fallback when the service select reports an empty value.
    /// </summary>
    private string _serviceMode = "dinein";
    /// <summary>
    /// Ids are kept as text because InlineSelect hands values back as strings; empty means none,
    /// and they are parsed only in SubmitAsync.
    /// </summary>
    private string _tableIdText = string.Empty;
    private string _waiterIdText = string.Empty;
    private string _customerName = string.Empty;
    private string _customerContact = string.Empty;
    private string _notes = string.Empty;
    /// <summary>
    /// Taken as entered, with no range check; Total subtracts it as is.
    /// </summary>
    private decimal _discountAmount;
    private string _message = string.Empty;
    /// <summary>
    /// True only while CreateOrderAsync runs; it disables the Create Order button so the same
    /// request is not sent twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds at most one line per menu item id, because AddItem merges repeats into an existing
    /// line.
    /// </summary>
    private readonly List<OrderLine> _lines = [];

    /// <summary>
    /// Values are the ServiceMode strings the orders list filters on.
    /// </summary>
    private readonly List<InlineSelectOption> _serviceOptions =
    [
        new("dinein", "Dine-in"),
        new("takeaway", "Takeaway"),
        new("delivery", "Delivery")
    ];

    private bool IsDineIn => _serviceMode == "dinein";

    /// <summary>
    /// Occupied tables stay listed but cannot be chosen; their reason follows the name.
    /// </summary>
    private List<InlineSelectOption> TableOptions =>
        [new(string.Empty, "-- no table --"), .. (_context?.Tables ?? []).Select(x =>
            new InlineSelectOption(x.Id.ToString(), x.IsDisabled && !string.IsNullOrWhiteSpace(x.DisabledReason) ? $"{x.Name} ({x.DisabledReason})" : x.Name, x.IsDisabled))];

    /// <summary>
    /// The leading empty entry stands for no waiter and matches the initial empty _waiterIdText.
    /// </summary>
    private List<InlineSelectOption> WaiterOptions =>
        [new(string.Empty, "-- no waiter --"), .. (_context?.Waiters ?? []).Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))];

    /// <summary>
    /// A sum of line totals that are already rounded, so the subtotal always matches the rounded
    /// line totals in the table.
    /// </summary>
    private decimal Subtotal => _lines.Sum(x => x.LineTotal);

    /// <summary>
    /// Tax applies only while the branch has it enabled, and only to taxable items.
    /// </summary>
    private decimal TaxAmount => _context is { IsTaxEnabled: true }
        ? Math.Round(_lines.Where(x => x.Item.IsTaxable).Sum(x => x.LineTotal) * _context.TaxPercent / 100m, 2)
        : 0m;

    /// <summary>
    /// Computed like tax but over service-charge items: 10% on 45.50 of applicable lines gives
    /// 4.55. Both charges use the line totals before discount, so the discount does not shrink
    /// their base.
    /// </summary>
    private decimal ServiceChargeAmount => _context is { IsServiceChargeEnabled: true }
        ? Math.Round(_lines.Where(x => x.Item.IsServiceChargeApplicable).Sum(x => x.LineTotal) * _context.ServiceChargePercent / 100m, 2)
        : 0m;

    /// <summary>
    /// For example, subtotal 100, discount 10, tax 5 and service 10 give 105.
    /// </summary>
    private decimal Total => Subtotal - _discountAmount + TaxAmount + ServiceChargeAmount;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // On failure _context stays null, so the page shows the error above the loading text.
            _context = await OrdersReadService.GetCreateOrderContextAsync(MaxMenuItems, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Closed by the last line of this method, or by the early close when the context is
        // missing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<div><h4 class=\"mb-1\">New Order</h4>\n            <div class=\"desktop-muted\">Pick the table, waiter and customer, then add menu items that stock allows.</div></div>");
        builder.OpenComponent<NavLink>(5);
        builder.AddComponentParameter(6, "class", "btn btn-outline-secondary btn-sm");
        builder.AddComponentParameter(7, "href", "/orders");
        // The child content uses its own builder, so its sequence 9 does not clash with the page's
        // numbers.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(9, "<i class=\"bi bi-card-list me-1\"></i>Back to Orders")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-info py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        if (_context is null)
        {
            // Shown while loading, and after a refused load beneath its message.
            builder.AddMarkupContent(13, "<div class=\"text-muted\">Loading order context...</div>");
            // Closes the outer div before returning, keeping the tree balanced.
            builder.CloseElement();
            return;
        }

        // Order header: service, table, waiter, customer.
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card mb-3");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card-body");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row g-3");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-4");
        builder.AddMarkupContent(22, "<label class=\"form-label\">Service</label>\n                    ");
        builder.OpenComponent<InlineSelect>(23);
        builder.AddComponentParameter(24, "SelectedValue", _serviceMode);
        builder.AddComponentParameter(25, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnServiceModeChanged));
        builder.AddComponentParameter(26, "Options", _serviceOptions);
        builder.CloseComponent();
        builder.CloseElement();

        // The table select appears only for dine-in; OnServiceModeChanged clears the chosen table
        // when another mode is picked.
        if (IsDineIn)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-md-4");
            builder.AddMarkupContent(29, "<label class=\"form-label\">Table</label>\n                    ");
            builder.OpenComponent<InlineSelect>(30);
            builder.AddComponentParameter(31, "SelectedValue", _tableIdText);
            // A null value from the select is stored as an empty string, meaning no table.
            builder.AddComponentParameter(32, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => _tableIdText = value ?? string.Empty));
            builder.AddComponentParameter(33, "Options", TableOptions);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-md-4");
        builder.AddMarkupContent(36, "<label class=\"form-label\">Waiter</label>\n                    ");
        builder.OpenComponent<InlineSelect>(37);
        builder.AddComponentParameter(38, "SelectedValue", _waiterIdText);
        builder.AddComponentParameter(39, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => _waiterIdText = value ?? string.Empty));
        builder.AddComponentParameter(40, "Options", WaiterOptions);
        builder.CloseComponent();
        builder.CloseElement();

        // Each field sits in its own region keyed by 41, 42 or 43, so the three calls can reuse
        // the same inner numbers.
        AddTextField(builder, 41, "col-md-6", "Customer", _customerName, value => _customerName = value ?? string.Empty);
        AddTextField(builder, 42, "col-md-6", "Contact", _customerContact, value => _customerContact = value ?? string.Empty);
        AddTextField(builder, 43, "col-12", "Notes", _notes, value => _notes = value ?? string.Empty);

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "row g-3");

        // Left: the menu to pick from, and what stock does not allow.
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-lg-6");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card mb-3");
        builder.AddMarkupContent(50, "<div class=\"card-header\">Menu</div>");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "desktop-table-wrap");
        builder.OpenElement(53, "table");
        builder.AddAttribute(54, "class", "table table-sm align-middle mb-0");
        builder.AddMarkupContent(55, "<thead><tr><th>Item</th><th>Category</th><th class=\"text-end\">Price</th><th></th></tr></thead>");
        builder.OpenElement(56, "tbody");
        if (_context.MenuItems.Count == 0)
        {
            builder.AddMarkupContent(57, "<tr><td colspan=\"4\" class=\"text-muted\">No menu items available.</td></tr>");
        }

        foreach (var item in _context.MenuItems)
        {
            builder.OpenElement(58, "tr");
            builder.OpenElement(59, "td");
            builder.AddContent(60, item.Name);
            builder.CloseElement();
            builder.OpenElement(61, "td");
            builder.AddContent(62, item.CategoryName);
            builder.CloseElement();
            builder.OpenElement(63, "td");
            builder.AddAttribute(64, "class", "text-end");
            builder.AddContent(65, item.Price.ToString("0.00"));
            builder.CloseElement();
            builder.OpenElement(66, "td");
            builder.AddAttribute(67, "class", "text-end");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "btn btn-outline-primary btn-sm");
            // Each row's lambda captures that row's item, so Add adds the item on the row that was
            // clicked.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(item)));
            builder.AddContent(72, "Add");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Items listed here get no Add button and are shown only with their reason and shortages.
        if (_context.OutOfStockMenuItems.Count > 0)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "card mb-3");
            builder.AddMarkupContent(75, "<div class=\"card-header\">Unavailable</div>");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "desktop-table-wrap");
            builder.OpenElement(78, "table");
            builder.AddAttribute(79, "class", "table table-sm align-middle mb-0");
            builder.AddMarkupContent(80, "<thead><tr><th>Item</th><th>Reason</th><th>Short of</th></tr></thead>");
            builder.OpenElement(81, "tbody");
            foreach (var item in _context.OutOfStockMenuItems)
            {
                builder.OpenElement(82, "tr");
                builder.OpenElement(83, "td");
                builder.AddContent(84, item.Name);
                builder.CloseElement();
                builder.OpenElement(85, "td");
                builder.AddContent(86, item.AvailabilityLabel);
                builder.CloseElement();
                builder.OpenElement(87, "td");
                builder.AddAttribute(88, "class", "desktop-muted");
                // For example "Milk 0.5 Liter" for a dish needing 1.5 with 1 on hand.
                builder.AddContent(89, string.Join(", ", item.Shortages.Select(x => $"{x.StockItemName} {x.ShortfallQuantity:0.####} {x.Uom}")));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Right: the lines of the order and its totals.
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "col-lg-6");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "card mb-3");
        builder.AddMarkupContent(94, "<div class=\"card-header\">Lines</div>");
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "desktop-table-wrap");
        builder.OpenElement(97, "table");
        builder.AddAttribute(98, "class", "table table-sm align-middle mb-0");
        builder.AddMarkupContent(99, "<thead><tr><th>Item</th><th class=\"text-end\">Qty</th><th class=\"text-end\">Unit</th><th class=\"text-end\">Total</th><th></th></tr></thead>");
        builder.OpenElement(100, "tbody");
        if (_lines.Count == 0)
        {
            builder.AddMarkupContent(101, "<tr><td colspan=\"5\" class=\"text-muted\">No items added.</td></tr>");
        }

        foreach (var line in _lines)
        {
            builder.OpenElement(102, "tr");
            // Rows are keyed by the OrderLine object, so after a Remove the renderer drops that
            // row instead of moving quantity inputs onto other lines.
            builder.SetKey(line);
            builder.OpenElement(103, "td");
            builder.AddContent(104, line.Item.Name);
            builder.CloseElement();
            builder.OpenElement(105, "td");
            builder.AddAttribute(106, "class", "text-end");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "class", "form-control form-control-sm text-end");
            builder.AddAttribute(109, "type", "number");
            builder.AddAttribute(110, "step", "1");
            builder.AddAttribute(111, "style", "max-width: 6rem; margin-left: auto;");
            // Invariant culture formats and parses with a dot as the decimal separator whatever
            // the user's culture, which matches what a number input sends.
            builder.AddAttribute(112, "value", BindConverter.FormatValue(line.Quantity, CultureInfo.InvariantCulture));
            // The parsed decimal goes through OnQuantityChanged, which refuses values of zero or
            // less.
            builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => OnQuantityChanged(line, value), line.Quantity, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(114, "td");
            builder.AddAttribute(115, "class", "text-end");
            builder.AddContent(116, line.Item.Price.ToString("0.00"));
            builder.CloseElement();
            builder.OpenElement(117, "td");
            builder.AddAttribute(118, "class", "text-end");
            builder.AddContent(119, line.LineTotal.ToString("0.00"));
            builder.CloseElement();
            builder.OpenElement(120, "td");
            builder.AddAttribute(121, "class", "text-end");
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "btn btn-outline-danger btn-sm");
            // Removing changes _lines directly; the render that follows the callback drops the row
            // and recomputes the totals.
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lines.Remove(line)));
            builder.AddContent(126, "Remove");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "border rounded p-3");
        AddAmount(builder, 129, "Subtotal", Subtotal);

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(132, "<label class=\"fw-semibold\" for=\"orderDiscount\">Discount</label>");
        builder.OpenElement(133, "input");
        builder.AddAttribute(134, "id", "orderDiscount");
        builder.AddAttribute(135, "class", "form-control form-control-sm text-end");
        builder.AddAttribute(136, "type", "number");
        builder.AddAttribute(137, "step", "0.01");
        builder.AddAttribute(138, "style", "max-width: 8rem;");
        builder.AddAttribute(139, "value", BindConverter.FormatValue(_discountAmount, CultureInfo.InvariantCulture));
        // The discount is stored unchecked; the totals pick it up on the next render.
        builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => _discountAmount = value, _discountAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The label shows the rate only when tax is enabled, e.g. "Tax (5%)"; otherwise the amount
        // is 0.00.
        AddAmount(builder, 141, _context.IsTaxEnabled ? $"Tax ({_context.TaxPercent:0.##}%)" : "Tax", TaxAmount);
        AddAmount(builder, 142, _context.IsServiceChargeEnabled ? $"Service ({_context.ServiceChargePercent:0.##}%)" : "Service", ServiceChargeAmount);
        builder.AddMarkupContent(143, "<hr class=\"my-2\">");
        AddAmount(builder, 144, "Total", Total);
        builder.CloseElement();

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "mt-3 d-flex gap-2");
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "type", "button");
        builder.AddAttribute(149, "class", "btn btn-primary");
        // Disabled while a save is running.
        builder.AddAttribute(150, "disabled", _saving);
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddMarkupContent(152, "<i class=\"bi bi-check-circle me-1\"></i>Create Order");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one labelled text input in a region so its sequence numbers start at 0 each time; the
    /// setter is bound through CreateBinder and runs on change.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string columnClass, string label, string value, Action<string?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "form-control");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One label-and-amount row in its own region; amounts are shown with two decimals in the
    /// current culture.
    /// </summary>
    private static void AddAmount(RenderTreeBuilder builder, int sequence, string label, decimal value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-between mb-2");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "fw-semibold");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddContent(6, value.ToString("0.00"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private Task OnServiceModeChanged(string value)
    {
        // An empty or whitespace value falls back to dine-in.
        _serviceMode = string.IsNullOrWhiteSpace(value) ? "dinein" : value;
        // Only dine-in orders hold a table.
        if (!IsDineIn)
        {
            _tableIdText = string.Empty;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adding an item already on the order raises its quantity by one instead of adding a line.
    /// </summary>
    private void AddItem(DesktopMenuItemOption item)
    {
        _message = string.Empty;
        // Lines are matched by menu item id, not by name.
        var existing = _lines.FirstOrDefault(x => x.Item.Id == item.Id);
        if (existing is null)
        {
            // A new line starts at quantity 1; each further Add of the same item adds 1 to it.
            _lines.Add(new OrderLine(item) { Quantity = 1m });
        }
        else
        {
            existing.Quantity += 1m;
        }
    }

    private void OnQuantityChanged(OrderLine line, decimal value)
    {
        // A zero or negative quantity keeps the line as it was; Remove takes a line off.
        if (value <= 0m)
        {
            // The message is set but the line keeps its earlier quantity.
            _message = "Quantity must be greater than zero.";
            return;
        }

        _message = string.Empty;
        // Setting a valid quantity clears any earlier message, and LineTotal and the totals follow
        // on the next render.
        line.Quantity = value;
    }

    private async Task SubmitAsync()
    {
        _message = string.Empty;
        // Matches the render guard; without a context there are no tables or waiters to resolve.
        if (_context is null)
        {
            return;
        }

        if (_lines.Count == 0)
        {
            _message = "Add at least one menu item.";
            return;
        }

        // A table is used only for dine-in, and only when the text parses as a Guid that matches a
        // table in the context; otherwise the request gets no table id and an empty name.
        var table = IsDineIn && Guid.TryParse(_tableIdText, out var tableId)
            ? _context.Tables.FirstOrDefault(x => x.Id == tableId)
            : null;
        // A waiter is resolved the same way but in every service mode; empty or unmatched text
        // gives no waiter.
        var waiter = Guid.TryParse(_waiterIdText, out var waiterId)
            ? _context.Waiters.FirstOrDefault(x => x.Id == waiterId)
            : null;

        // The request carries names next to ids, and the discount, tax, service charge, subtotal
        // and total worked out on this page; each line sends its item id, name, quantity and unit
        // price.
        var request = new DesktopCreateOrderRequest(
            _serviceMode,
            table?.Id,
            table?.Name ?? string.Empty,
            waiter?.Id,
            waiter?.Name ?? string.Empty,
            _customerName.Trim(),
            _customerContact.Trim(),
            _notes.Trim(),
            _discountAmount,
            TaxAmount,
            ServiceChargeAmount,
            Subtotal,
            Total,
            _lines.Select(x => new DesktopOrderLineInput(x.Item.Id, x.Item.Name, x.Quantity, x.Item.Price)).ToList());

        _saving = true;
        try
        {
            var orderId = await OrdersTablesService.CreateOrderAsync(request, CancellationToken.None);
            // On success this moves to the new order's page inside the app; the finally block
            // still resets _saving.
            Navigation.NavigateTo($"/orders/{orderId}", forceLoad: false);
        }
        catch (Exception ex)
        {
            // Only the exception text is shown; the lines and fields stay as they were so the user
            // can try again.
            _message = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// A mutable holder for one line, owned by _lines; the menu item is fixed when the line is made
    /// and only Quantity changes.
    /// </summary>
    private sealed class OrderLine(DesktopMenuItemOption item)
    {
        public DesktopMenuItemOption Item { get; } = item;

        public decimal Quantity { get; set; }

        /// <summary>
        /// Rounded to two decimals with midpoint-to-even rounding: 3 × 2.345 = 7.035 gives 7.04.
        /// </summary>
        public decimal LineTotal => Math.Round(Quantity * Item.Price, 2);
    }
}
