/*
 * Shows the restaurant's active orders as an unassigned queue plus one card per waiter, and lets a
 * manager assign or move each order to a waiter. The page loads data from GetManagementAsync into
 * _board, and the render tree reads only from that board and the pending picks. A choice in a
 * select is held in _selectedWaiterByOrder until its Assign or Move button sends it through
 * AssignWaiterAsync, after which the board is reloaded. After the first load, a PeriodicTimer on a
 * background task reloads every fifteen seconds through InvokeAsync, and Dispose cancels it. The
 * _loading and _saving flags stop overlapping reloads and overlapping saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// The page is reached at this path, and its Waiter Workspace and Orders Workspace links lead to
/// the related pages.
/// </summary>
[Route("/operations/waiter-board")]
public class OperationsWaiterBoard : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by dependency injection before OnInitializedAsync runs. It supplies the board and
    /// performs each assignment.
    /// </summary>
    [Inject] private IWaiterWorkspaceService WaiterWorkspaceService { get; set; } = default!;
    /// <summary>
    /// Starts as an empty board so the render before the first load has something to read. Each
    /// successful reload replaces it whole, and a failed reload leaves the previous board in place.
    /// </summary>
    private DesktopWaiterManagementBoard _board = new();
    /// <summary>
    /// True while ReloadAsync is fetching. It disables the Refresh button and makes a timer reload
    /// or a click that comes during a load return at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while an assignment is being sent. It disables every Assign and Move button and makes a
    /// second click return early.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds the text of the last caught exception and shows it in the info alert. AssignAsync
    /// clears it at the start of each save, and a successful reload does not clear it.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// Pending picks keyed by order id. Entries stay across reloads until they are saved, so a
    /// choice made just before an auto-refresh still shows afterwards.
    /// </summary>
    private readonly Dictionary<Guid, string> _selectedWaiterByOrder = new();
    /// <summary>
    /// Created in StartAutoRefresh and disposed in Dispose. It stays null if the page is gone
    /// before the first load ends.
    /// </summary>
    private PeriodicTimer? _refreshTimer;
    /// <summary>
    /// Cancelling this token ends the background refresh loop through an
    /// OperationCanceledException.
    /// </summary>
    private CancellationTokenSource? _timerCts;
    /// <summary>
    /// Set by Dispose so that OnInitializedAsync does not start a timer for a page that is already
    /// gone.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Options for the unassigned-queue select, with each waiter's Guid string as the value. There
    /// is no empty option, so the placeholder shows until a waiter is picked. The list is rebuilt
    /// on every read, once per row.
    /// </summary>
    private List<InlineSelectOption> WaiterOptions => _board.Waiters
        .Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))
        .ToList();

    /// <summary>
    /// The leading option has an empty value. Picking it leaves no Guid to parse in AssignAsync, so
    /// the service receives a null waiter and the order is unassigned.
    /// </summary>
    private List<InlineSelectOption> MoveWaiterOptions =>
        new[] { new InlineSelectOption(string.Empty, "Unassigned") }
            .Concat(_board.Waiters.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name)))
            .ToList();

    /// <summary>
    /// Builds the markup by hand. Each sequence number is tied to one source position, and loop
    /// bodies reuse the same numbers for every row, which is how Blazor diffs repeated content.
    /// When editing, keep the numbers fixed and unique per position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card waiter-board-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-wrap justify-content-between align-items-end gap-2 mb-3");
        builder.AddMarkupContent(4, "<div><h2 class=\"m-0\">Waiter Management Board</h2>\n            <div class=\"desktop-muted\">Distribute active orders between waiters and clear unassigned queue fast.</div></div>\n        ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex gap-2");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-outline-secondary");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "disabled", _loading);
        // Refresh runs the same ReloadAsync as the timer, so its _loading guard covers both.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddMarkupContent(12, "<i class=\"bi bi-arrow-clockwise me-1\"></i>Refresh\n            ");
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n            ");
        builder.OpenComponent<NavLink>(14);
        builder.AddComponentParameter(15, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(16, "href", "/operations/waiter-workspace");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(18, "<i class=\"bi bi-box-arrow-up-right me-1\"></i>Waiter Workspace\n            ")));
        builder.CloseComponent();

        builder.AddMarkupContent(19, "\n            ");
        builder.OpenComponent<NavLink>(20);
        builder.AddComponentParameter(21, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(22, "href", "/orders");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(24, "<i class=\"bi bi-box-arrow-up-right me-1\"></i>Orders Workspace\n            ")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "alert alert-info py-2");
            builder.AddContent(27, _message);
            builder.CloseElement();
        }

        // The three branches are exclusive. Without read rights only the first warning shows. With
        // read but not manage rights only the second warning shows, and the queue and waiter cards
        // appear only when both flags are true.
        if (!_board.CanRead)
        {
            builder.AddMarkupContent(28, "<div class=\"alert alert-warning mb-0\">You do not have permission to access waiter board.</div>");
        }
        else if (!_board.CanManage)
        {
            builder.AddMarkupContent(29, "<div class=\"alert alert-warning mb-0\">You do not have permission to manage waiter assignments.</div>");
        }
        else
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "card mb-3");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(34, "<strong>Unassigned Queue</strong>\n                ");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "badge text-bg-warning");
            builder.AddContent(37, _board.UnassignedOrders.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(38, "\n            ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "card-body");

            // An empty queue shows a notice instead of an empty table.
            if (_board.UnassignedOrders.Count == 0)
            {
                builder.AddMarkupContent(41, "<div class=\"text-muted\">No unassigned active orders.</div>");
            }
            else
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "table-responsive");
                builder.OpenElement(44, "table");
                builder.AddAttribute(45, "class", "table table-sm align-middle mb-0");
                builder.AddMarkupContent(46, "<thead><tr><th>Order</th>\n                                    <th>Service</th>\n                                    <th>Items</th>\n                                    <th class=\"text-end\">Total</th>\n                                    <th>Assign</th></tr></thead>\n                            ");
                builder.OpenElement(47, "tbody");

                foreach (var order in _board.UnassignedOrders)
                {
                    builder.OpenElement(48, "tr");

                    builder.OpenElement(49, "td");
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "fw-semibold");
                    builder.AddContent(52, order.OrderNumber);
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\n                                            ");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "text-muted small");
                    // A blank or whitespace KOT number is shown as "KOT pending".
                    builder.AddContent(56, string.IsNullOrWhiteSpace(order.KotNumber) ? "KOT pending" : order.KotNumber);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(57, "\n                                        ");
                    builder.OpenElement(58, "td");
                    builder.AddContent(59, order.ServiceLabel);
                    builder.AddContent(60, " - ");
                    // A null table name is shown as Takeaway.
                    builder.AddContent(61, order.TableName ?? "Takeaway");
                    builder.CloseElement();

                    builder.AddMarkupContent(62, "\n                                        ");
                    builder.OpenElement(63, "td");
                    builder.AddContent(64, order.ItemSummary);
                    builder.CloseElement();

                    builder.AddMarkupContent(65, "\n                                        ");
                    builder.OpenElement(66, "td");
                    builder.AddAttribute(67, "class", "text-end");
                    // The "0.##" format shows at most two decimals with no trailing zeros, for
                    // example 12.50 shows as "12.5", 12 as "12" and 3.456 as "3.46".
                    builder.AddContent(68, order.TotalAmount.ToString("0.##"));
                    builder.CloseElement();

                    builder.AddMarkupContent(69, "\n                                        ");
                    builder.OpenElement(70, "td");
                    builder.AddAttribute(71, "class", "waiter-order-cell-min");
                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "d-flex gap-2");

                    builder.OpenComponent<InlineSelect>(74);
                    // No current waiter is passed here, so without a pending pick the value is an
                    // empty string and the select shows its placeholder.
                    builder.AddComponentParameter(75, "SelectedValue", GetSelectedWaiter(order.OrderId));
                    builder.AddComponentParameter(76, "SelectedValueChanged",
                        EventCallback.Factory.Create<string>(this, value => OnSelectedWaiterChanged(order.OrderId, value)));
                    builder.AddComponentParameter(77, "Options", WaiterOptions);
                    builder.AddComponentParameter(78, "Placeholder", "Select waiter");
                    builder.AddComponentParameter(79, "ContainerClass", "waiter-select-wide");
                    builder.CloseComponent();

                    builder.AddMarkupContent(80, "\n                                                ");
                    builder.OpenElement(81, "button");
                    builder.AddAttribute(82, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(83, "type", "button");
                    builder.AddAttribute(84, "disabled", _saving);
                    // No fallback waiter is passed. If nothing was picked, the empty selection
                    // fails to parse and AssignWaiterAsync is called with a null waiter.
                    builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AssignAsync(order.OrderId)));
                    builder.AddMarkupContent(86, "<i class=\"bi bi-person-check me-1\"></i>Assign\n                                                ");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "row g-3");

            // One card is drawn per bucket the service returned, including waiters with no orders,
            // who get the "No active orders assigned" notice.
            foreach (var bucket in _board.WaiterBuckets)
            {
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "col-xl-6");
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "card h-100");

                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "card-header d-flex justify-content-between align-items-center");
                builder.OpenElement(95, "div");
                builder.OpenElement(96, "strong");
                builder.AddContent(97, bucket.WaiterName);
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                                ");
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "text-muted small");
                builder.AddContent(101, bucket.ActiveOrderCount);
                builder.AddContent(102, " active - ");
                builder.AddContent(103, bucket.ActiveOrderTotal.ToString("0.##"));
                builder.AddContent(104, " total");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n                            ");
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "badge text-bg-primary");
                builder.AddContent(108, bucket.ActiveOrderCount);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(109, "\n                        ");
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "card-body");

                if (bucket.Orders.Count == 0)
                {
                    builder.AddMarkupContent(112, "<div class=\"text-muted\">No active orders assigned.</div>");
                }
                else
                {
                    builder.OpenElement(113, "div");
                    builder.AddAttribute(114, "class", "d-flex flex-column gap-2");

                    foreach (var order in bucket.Orders)
                    {
                        builder.OpenElement(115, "div");
                        builder.AddAttribute(116, "class", "border rounded p-2");

                        builder.OpenElement(117, "div");
                        builder.AddAttribute(118, "class", "d-flex justify-content-between align-items-start gap-2");
                        builder.OpenElement(119, "div");
                        builder.OpenElement(120, "div");
                        builder.AddAttribute(121, "class", "fw-semibold");
                        builder.AddContent(122, order.OrderNumber);
                        builder.CloseElement();
                        builder.AddMarkupContent(123, "\n                                                    ");
                        builder.OpenElement(124, "div");
                        builder.AddAttribute(125, "class", "text-muted small");
                        builder.AddContent(126, order.ServiceLabel);
                        builder.AddContent(127, " - ");
                        builder.AddContent(128, order.TableName ?? "Takeaway");
                        builder.CloseElement();
                        builder.AddMarkupContent(129, "\n                                                    ");
                        builder.OpenElement(130, "div");
                        builder.AddAttribute(131, "class", "text-muted small");
                        builder.AddContent(132, order.ItemSummary);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(133, "\n                                                ");
                        builder.OpenElement(134, "span");
                        // Ready-to-serve orders get a green stage badge and all others get a grey
                        // one.
                        builder.AddAttribute(135, "class", "badge " + (order.IsReadyToServe ? "text-bg-success" : "text-bg-secondary"));
                        builder.AddContent(136, order.StageLabel);
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.AddMarkupContent(137, "\n                                            ");
                        builder.OpenElement(138, "div");
                        builder.AddAttribute(139, "class", "d-flex justify-content-between align-items-center mt-2");
                        builder.OpenElement(140, "div");
                        builder.AddAttribute(141, "class", "small text-muted");
                        builder.AddContent(142, "Total ");
                        builder.AddContent(143, order.TotalAmount.ToString("0.##"));
                        builder.AddContent(144, " - Due ");
                        builder.AddContent(145, order.DueAmount.ToString("0.##"));
                        builder.CloseElement();

                        builder.AddMarkupContent(146, "\n                                                ");
                        builder.OpenElement(147, "div");
                        builder.AddAttribute(148, "class", "d-flex gap-2");

                        builder.OpenComponent<InlineSelect>(149);
                        // The order's stored waiter id is the fallback, so the select shows the
                        // current waiter until the user picks another.
                        builder.AddComponentParameter(150, "SelectedValue", GetSelectedWaiter(order.OrderId, order.WaiterId));
                        builder.AddComponentParameter(151, "SelectedValueChanged",
                            EventCallback.Factory.Create<string>(this, value => OnSelectedWaiterChanged(order.OrderId, value)));
                        builder.AddComponentParameter(152, "Options", MoveWaiterOptions);
                        builder.AddComponentParameter(153, "Placeholder", "Unassigned");
                        builder.AddComponentParameter(154, "ContainerClass", "waiter-select-min");
                        builder.CloseComponent();

                        builder.AddMarkupContent(155, "\n                                                    ");
                        builder.OpenElement(156, "button");
                        builder.AddAttribute(157, "class", "btn btn-sm btn-outline-primary");
                        builder.AddAttribute(158, "type", "button");
                        builder.AddAttribute(159, "disabled", _saving);
                        // The stored waiter id is passed as the fallback. Clicking Move without a
                        // pick re-sends the waiter the order already has, while picking
                        // "Unassigned" first sends a null waiter.
                        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AssignAsync(order.OrderId, order.WaiterId)));
                        builder.AddMarkupContent(161, "<i class=\"bi bi-arrow-left-right me-1\"></i>Move\n                                                    ");
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs one load before the first real data render, then starts the refresh timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
        // The timer starts only after the first load has finished, so the first automatic reload
        // comes about fifteen seconds after the page shows data. A page left during that load is
        // already disposed and gets no timer.
        if (!_disposed)
        {
            StartAutoRefresh();
        }
    }

    private async Task ReloadAsync()
    {
        // This check and the set below both happen before the first await, and every caller runs
        // on the renderer's dispatcher, so two loads cannot both pass the check.
        if (_loading)
        {
            return;
        }

        try
        {
            _loading = true;
            // If this throws, the old board stays and only the message changes.
            _board = await WaiterWorkspaceService.GetManagementAsync();
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
        finally
        {
            _loading = false;
            // Rendering in finally re-enables Refresh and shows either the new data or the error.
            // Going through InvokeAsync makes the call valid whichever context the load finished
            // on.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs the timer loop on the thread pool so it never blocks the renderer. Each tick hands the
    /// work back to the component.
    /// </summary>
    private void StartAutoRefresh()
    {
        _timerCts = new CancellationTokenSource();
        _refreshTimer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        _ = Task.Run(async () =>
        {
            try
            {
                // WaitForNextTickAsync returns false once the timer is disposed and throws when
                // the token is cancelled. Either way the loop ends, and the catch below swallows
                // the cancellation.
                while (_refreshTimer != null && await _refreshTimer.WaitForNextTickAsync(_timerCts!.Token))
                {
                    // Running the reload through InvokeAsync keeps it on the dispatcher, so it
                    // cannot interleave with click handlers that read or replace _board and the
                    // flags.
                    await InvokeAsync(ReloadAsync);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Resolves what a select shows. A pending pick wins, then the stored waiter, then an empty
    /// string. For example, an order with no pick and waiter id X shows X. After the user chooses
    /// "Unassigned" it shows "" even though X is still stored.
    /// </summary>
    private string GetSelectedWaiter(Guid orderId, Guid? currentWaiterId = null)
        => _selectedWaiterByOrder.TryGetValue(orderId, out var value)
            ? value
            : currentWaiterId?.ToString() ?? string.Empty;

    /// <summary>
    /// Stores the raw value, including the empty string from the "Unassigned" option. The callback
    /// is created with this component as receiver, so Blazor re-renders after it completes.
    /// </summary>
    private Task OnSelectedWaiterChanged(Guid orderId, string waiterId)
    {
        _selectedWaiterByOrder[orderId] = waiterId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The fallback is the order's stored waiter for Move and absent for Assign. It is used only
    /// when no pick is pending.
    /// </summary>
    private async Task AssignAsync(Guid orderId, Guid? fallbackCurrentWaiterId = null)
    {
        if (_saving)
        {
            return;
        }

        try
        {
            _saving = true;
            // Clears any earlier error so a retry starts without a stale alert.
            _message = string.Empty;
            // A waiter Guid string parses to that waiter. An empty string, from "Unassigned" or no
            // pick with no fallback, gives null.
            var waiterId = Guid.TryParse(GetSelectedWaiter(orderId, fallbackCurrentWaiterId), out var parsed)
                ? parsed
                : (Guid?)null;
            await WaiterWorkspaceService.AssignWaiterAsync(orderId, waiterId);
            // The pick is saved, so the order's select follows its stored waiter again.
            _selectedWaiterByOrder.Remove(orderId);
            // Reloads so the order shows in its new place. If a timer reload is already running,
            // this call returns at once because of the _loading guard.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            // On failure the pick stays in the dictionary, so the user can press the button again
            // without choosing again.
            _message = ex.Message;
        }
        finally
        {
            // Clearing the flag here needs no explicit render, because the click's EventCallback
            // re-renders once this task ends and the buttons are enabled again.
            _saving = false;
        }
    }

    /// <summary>
    /// Sets the flag first so a pending OnInitializedAsync skips the timer. It then cancels the
    /// loop's token before disposing the source and the timer.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _refreshTimer?.Dispose();
    }
}
