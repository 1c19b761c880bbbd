/*
 * Builds the kitchen display page by hand in the render tree: a header with Refresh, then the
 * search, stage and all-dates filters, summary cards, one card column per ticket group, a paging
 * bar and a stock-alert table. The page's state is _filters, which each handler edits before
 * calling ReloadAsync, and _workspace, which ReloadAsync replaces with the result of
 * IKdsService.GetWorkspaceAsync. Changing a filter sends the page back to 1, while paging changes
 * only Page. Stage buttons call UpdateOrderStageAsync, put a result or error text in _message,
 * then reload. Permission flags on the workspace decide whether filters and tickets, stage buttons
 * and stock alerts are rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Kitchen display: the open tickets of IKdsService's workspace in one column per stage, and the
/// order stage moves IKdsService allows. Every move goes through the service and then reloads.
/// </summary>
[Route("/kds")]
public class Kds : ComponentBase
{
    /// <summary>
    /// Set by the framework before OnInitializedAsync runs, so every load and stage update can use
    /// it.
    /// </summary>
    [Inject] private IKdsService KdsService { get; set; } = default!;

    /// <summary>
    /// Only the reference is readonly; handlers overwrite its fields, and rendering reads Search,
    /// Status, ShowAllDates and OrderDate back from this same instance.
    /// </summary>
    private readonly DesktopKdsFilter _filters = new();
    /// <summary>
    /// Replaced only by a successful load; a failed load leaves the previous workspace, so the last
    /// tickets stay on screen beside the error text.
    /// </summary>
    private DesktopKdsWorkspace _workspace = new();
    /// <summary>
    /// Shared by load errors and stage results; RefreshAsync and UpdateStageAsync clear it, but the
    /// filter and paging handlers do not, so an older message stays until one of those runs.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// True only while GetWorkspaceAsync is awaited; it disables Refresh and hides the permission
    /// warning.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The stage moves offered on each ticket; the service and the order's transition rule decide
    /// which one applies.
    /// </summary>
    private static readonly (OrderStatus Status, string Label)[] StageMoves =
    [
        (OrderStatus.InProgress, "Start"),
        (OrderStatus.Ready, "Ready"),
        (OrderStatus.PartiallyFulfilled, "Partially fulfilled"),
        (OrderStatus.Completed, "Complete")
    ];

    /// <summary>
    /// Rebuilt on every read from the current workspace, so a reload that changes the stage options
    /// changes the select as well.
    /// </summary>
    private List<InlineSelectOption> StatusOptions => _workspace.StatusOptions
        .Select(x => new InlineSelectOption(x.Value, x.Label))
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed per source position; loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Closed by the last line of this method, or by the early close in the permission branch.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-wrap justify-content-between align-items-end gap-2 mb-3");
        builder.AddMarkupContent(4, "<div><h4 class=\"mb-1\">Kitchen Display</h4>\n            <div class=\"desktop-muted\">Open kitchen tickets by stage.</div></div>\n        ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-outline-secondary");
        builder.AddAttribute(7, "type", "button");
        // A false value leaves the attribute out of the rendered element.
        builder.AddAttribute(8, "disabled", _loading);
        // Created with this component as receiver, so the page renders again once RefreshAsync
        // finishes.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddMarkupContent(10, "<i class=\"bi bi-arrow-clockwise me-1\"></i>Refresh");
        builder.CloseElement();
        builder.CloseElement();

        // Checked before the permission branch, so a load error still shows when reading is not
        // allowed.
        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-info py-2");
            builder.AddContent(13, _message);
            builder.CloseElement();
        }

        // The outer div is closed here before returning; without that close the render tree would
        // be left unbalanced.
        if (!_workspace.CanRead)
        {
            if (!_loading)
            {
                builder.AddMarkupContent(14, "<div class=\"alert alert-warning mb-0\">You do not have permission to access KDS.</div>");
            }

            builder.CloseElement();
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "d-flex flex-wrap align-items-end gap-3 mb-3");

        builder.OpenElement(17, "div");
        builder.AddMarkupContent(18, "<label class=\"form-label\">Search</label>\n                ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "form-control");
        builder.AddAttribute(21, "placeholder", "KOT, order no, table, item");
        // A null search renders as an empty box; the change event fires when the input is
        // committed, so the reload does not happen on each keystroke.
        builder.AddAttribute(22, "value", _filters.Search ?? string.Empty);
        builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChangedAsync));
        // Tells the renderer that the onchange handler updates value, so the typed text and the
        // next rendered value stay in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddMarkupContent(25, "<label class=\"form-label\">Stage</label>\n                ");
        builder.OpenComponent<InlineSelect>(26);
        // A null Status is passed as an empty string.
        builder.AddComponentParameter(27, "SelectedValue", _filters.Status ?? string.Empty);
        builder.AddComponentParameter(28, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnStatusChangedAsync));
        builder.AddComponentParameter(29, "Options", StatusOptions);
        builder.AddComponentParameter(30, "Placeholder", "All stages");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-check form-switch mb-2");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "class", "form-check-input");
        builder.AddAttribute(35, "type", "checkbox");
        builder.AddAttribute(36, "id", "kdsAllDatesSwitch");
        builder.AddAttribute(37, "checked", _filters.ShowAllDates);
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnShowAllDatesChangedAsync));
        builder.CloseElement();
        builder.AddMarkupContent(39, "<label class=\"form-check-label\" for=\"kdsAllDatesSwitch\">All dates</label>");
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "desktop-muted mb-2");
        // With "All dates" off the service fills in today's UTC date, so the page shows which day
        // it is looking at.
        builder.AddContent(42, _filters.OrderDate is { } day ? $"Orders of {day:yyyy-MM-dd} (UTC)" : "Orders of all dates");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "d-flex flex-wrap gap-2 mb-3");
        // One card per summary entry, showing the ticket count with the line count and meta text
        // beneath.
        foreach (var card in _workspace.SummaryCards)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "desktop-kpi");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "desktop-kpi-label");
            builder.AddContent(49, card.Label);
            builder.CloseElement();
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "desktop-kpi-value");
            builder.AddContent(52, card.TicketCount);
            builder.CloseElement();
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "desktop-muted small");
            builder.AddContent(55, $"{card.LineCount} lines - {card.Meta}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "row g-3");
        // Each group becomes a col-md-4 column, so at medium width and above three groups share a
        // row.
        foreach (var group in _workspace.Groups)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-md-4");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "card h-100");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(65, "div");
            builder.OpenElement(66, "strong");
            builder.AddContent(67, group.Label);
            builder.CloseElement();
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "desktop-muted small");
            builder.AddContent(70, group.Subtitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "badge text-bg-secondary");
            builder.AddContent(73, group.Tickets.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "card-body");
            // An empty group keeps its column and shows a placeholder instead of tickets.
            if (group.Tickets.Count == 0)
            {
                builder.AddMarkupContent(76, "<div class=\"text-muted\">No tickets.</div>");
            }

            foreach (var ticket in group.Tickets)
            {
                BuildTicket(builder, ticket);
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The paging bar is rendered only when there is more than one page.
        if (_workspace.Paging.TotalPages > 1)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "d-flex align-items-center gap-2 mt-3");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "disabled", !_workspace.Paging.HasPrevious);
            // The lambda reads Paging.Page when clicked: on page 3 it asks for page 2. The button
            // is disabled when there is no previous page, so there is no check against page 0
            // here.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_workspace.Paging.Page - 1)));
            builder.AddContent(84, "Previous");
            builder.CloseElement();
            builder.OpenElement(85, "span");
            builder.AddContent(86, $"Page {_workspace.Paging.Page} of {_workspace.Paging.TotalPages}");
            builder.CloseElement();
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(89, "type", "button");
            builder.AddAttribute(90, "disabled", !_workspace.Paging.HasNext);
            // Same as Previous: page 3 of 5 asks for page 4, and the button is disabled on the
            // last page.
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_workspace.Paging.Page + 1)));
            builder.AddContent(92, "Next");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Inventory rows come only with inventory read permission; only the low or out items are
        // listed, as the kitchen's stock alerts.
        if (_workspace.CanViewInventory && _workspace.LowOrOutCount > 0)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "card mt-3");
            builder.AddMarkupContent(95, "<div class=\"card-header\"><strong>Stock alerts</strong></div>");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "desktop-table-wrap");
            builder.OpenElement(98, "table");
            builder.AddAttribute(99, "class", "table table-sm align-middle mb-0");
            builder.AddMarkupContent(100, "<thead><tr><th>Item</th><th class=\"text-end\">On hand</th><th>Status</th><th>Reason</th></tr></thead>");
            builder.OpenElement(101, "tbody");
            // LowOrOutCount only decides whether the card appears; the rows are filtered again by
            // each row's own flag.
            foreach (var row in _workspace.InventoryRows.Where(x => x.IsLowOrOut))
            {
                builder.OpenElement(102, "tr");
                builder.OpenElement(103, "td");
                builder.AddContent(104, row.ItemName);
                builder.CloseElement();
                builder.OpenElement(105, "td");
                builder.AddAttribute(106, "class", "text-end");
                // Up to four decimals with trailing zeros dropped: 2.5000 litres shows as "2.5"
                // followed by the unit.
                builder.AddContent(107, $"{row.OnHandQuantity:0.####} {row.Uom}");
                builder.CloseElement();
                builder.OpenElement(108, "td");
                builder.OpenElement(109, "span");
                builder.AddAttribute(110, "class", "badge " + row.StatusTone);
                builder.AddContent(111, row.StatusLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(112, "td");
                builder.AddContent(113, row.ReasonLabel);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Writes one ticket into the caller's builder; its sequence numbers start at 200, above the
    /// page's own, and repeat for every ticket as a loop's do.
    /// </summary>
    private void BuildTicket(RenderTreeBuilder builder, DesktopKdsTicket ticket)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "card mb-2");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "card-body p-2");

        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "d-flex justify-content-between align-items-center");
        builder.OpenElement(206, "strong");
        builder.AddContent(207, ticket.KotNumber);
        builder.CloseElement();
        builder.OpenElement(208, "span");
        builder.AddAttribute(209, "class", "badge " + ticket.StageTone);
        builder.AddContent(210, ticket.StageLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "desktop-muted small");
        var service = string.IsNullOrWhiteSpace(ticket.TableName) ? ticket.ServiceLabel : $"{ticket.ServiceLabel} - {ticket.TableName}";
        var waiter = string.IsNullOrWhiteSpace(ticket.WaiterName) ? string.Empty : $" | {ticket.WaiterName}";
        builder.AddContent(213, $"{ticket.OrderNumber} | {service}{waiter} | {ticket.TicketAgeLabel}{(ticket.IsStale ? " (stale)" : string.Empty)}");
        builder.CloseElement();

        builder.OpenElement(214, "ul");
        builder.AddAttribute(215, "class", "list-unstyled small my-2");
        foreach (var line in ticket.Lines)
        {
            builder.OpenElement(216, "li");
            builder.AddAttribute(217, "class", "d-flex justify-content-between gap-2");
            builder.OpenElement(218, "span");
            builder.AddContent(219, $"{line.Quantity:0.##} x {line.ItemName}");
            builder.CloseElement();
            builder.OpenElement(220, "span");
            builder.AddAttribute(221, "class", "badge " + line.StatusTone);
            builder.AddContent(222, line.StatusLabel);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "desktop-muted small mb-2");
        builder.AddContent(225, $"{ticket.ProgressPercent}% done ({ticket.CompletedLineCount}/{ticket.ActiveLineCount} lines)");
        builder.CloseElement();

        if (_workspace.CanUpdate)
        {
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "d-flex flex-wrap gap-1");
            foreach (var move in StageMoves)
            {
                builder.OpenElement(228, "button");
                builder.AddAttribute(229, "type", "button");
                builder.AddAttribute(230, "class", "btn btn-outline-primary btn-sm");
                builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStageAsync(ticket, move.Status, move.Label)));
                builder.AddContent(232, move.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first load; until it completes the page renders with the initial empty workspace.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    /// <summary>
    /// The service normalises the filters it is given and writes back the day and page it served,
    /// so the same filter object is handed in on every load.
    /// </summary>
    private async Task ReloadAsync()
    {
        _loading = true;
        try
        {
            // Loads use CancellationToken.None, so leaving the page does not cancel a load already
            // in progress.
            _workspace = await KdsService.GetWorkspaceAsync(_filters, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Only the exception text reaches the user; _workspace keeps its earlier value.
            _message = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed load re-enables Refresh.
            _loading = false;
        }
    }

    private async Task RefreshAsync()
    {
        // Clearing first means that after this reload the alert shows either nothing or a new load
        // error.
        _message = string.Empty;
        await ReloadAsync();
    }

    private async Task OnSearchChangedAsync(ChangeEventArgs args)
    {
        // A null value is stored as null; the input then renders it as an empty string.
        _filters.Search = args.Value?.ToString();
        // The result set changed, so an old page number could point past its end.
        _filters.Page = 1;
        await ReloadAsync();
    }

    private async Task OnStatusChangedAsync(string value)
    {
        _filters.Status = value;
        _filters.Page = 1;
        await ReloadAsync();
    }

    private async Task OnShowAllDatesChangedAsync(ChangeEventArgs args)
    {
        // Only a boxed true turns the switch on; null or any other value counts as off.
        _filters.ShowAllDates = args.Value is bool isChecked && isChecked;
        // Turning "All dates" off goes back to today, which the service fills in for a null date.
        _filters.OrderDate = null;
        _filters.Page = 1;
        await ReloadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // No range check here; the Previous and Next buttons are disabled at the ends.
        _filters.Page = page;
        await ReloadAsync();
    }

    private async Task UpdateStageAsync(DesktopKdsTicket ticket, OrderStatus status, string label)
    {
        _message = string.Empty;
        try
        {
            // The move applies to the ticket's order as a whole, identified by OrderId.
            await KdsService.UpdateOrderStageAsync(ticket.OrderId, status, CancellationToken.None);
            _message = $"{ticket.KotNumber}: {label} saved.";
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }

        // Runs after success and after failure, so the board shows whatever stage was stored; if
        // this load fails its error replaces the save message.
        await ReloadAsync();
    }
}
