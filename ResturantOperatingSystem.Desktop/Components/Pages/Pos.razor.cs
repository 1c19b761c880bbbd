/*
 * The page loads an order and a daily-closing workspace from injected services into private
 * fields, then builds its markup by hand from those fields in BuildRenderTree.
 * OnParametersSetAsync parses the orderId query value and loads the order first, then the closing.
 * Each button handler clears the banner message, calls a service, sets a success or error message
 * and, on success, reloads. Reloading copies the service's date, shift, float, counted cash and
 * notes back into the input fields, so the workspace flags (CanRead, CanStartShift, CanEdit,
 * CanSaveDraft, CanFinalize) decide which inputs and buttons appear on the next render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Pos;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// With ?orderId= (the Orders page's Pay button) it records payments for that order through
/// IPosBillingService; below that, always, the daily closing of a shift through IDailyClosingService:
/// start a close, save counted cash, finalize, the shift's receipts and a CSV export.
/// </summary>
[Route("/pos")]
public class Pos : ComponentBase
{
    /// <summary>
    /// Shift select value for the all-data view; LoadClosingAsync never sends it as a shift code
    /// but turns it into the all flag with a null code.
    /// </summary>
    private const string AllDataShiftValue = "*";
    /// <summary>
    /// Used for the date input's value, for parsing its onchange text and for the receipts header,
    /// so all three agree on yyyy-MM-dd.
    /// </summary>
    private const string DateInputFormat = "yyyy-MM-dd";

    [Inject] private IOrdersReadService OrdersReadService { get; set; } = default!;
    [Inject] private IPosBillingService PosBillingService { get; set; } = default!;
    [Inject] private IDailyClosingService DailyClosingService { get; set; } = default!;

    /// <summary>
    /// Null when the query has no orderId; text that is not a Guid becomes Guid.Empty in
    /// OnParametersSetAsync rather than null.
    /// </summary>
    [SupplyParameterFromQuery(Name = "orderId")]
    public string? OrderIdText { get; set; }

    /// <summary>
    /// Null hides the payment card entirely; any other value, Guid.Empty included, shows it with
    /// the looked-up order or a notice.
    /// </summary>
    private Guid? _orderId;
    /// <summary>
    /// Null while an orderId is set means the lookup failed or found nothing, and _orderNotice says
    /// which.
    /// </summary>
    private DesktopOrderDetailsItem? _order;
    private string _orderNotice = string.Empty;
    /// <summary>
    /// Nullable so that clearing the input makes RecordPaymentAsync refuse with a prompt instead of
    /// paying zero.
    /// </summary>
    private decimal? _amount;
    /// <summary>
    /// Kept as an enum name because InlineSelect works on strings; RecordPaymentAsync parses it
    /// back, and it starts as Cash.
    /// </summary>
    private string _method = nameof(OrderPaymentMethod.Cash);

    /// <summary>
    /// Stays null until the first successful load, which renders the loading text; a failed reload
    /// keeps the previous workspace.
    /// </summary>
    private DesktopDailyClosingWorkspace? _closing;
    private DesktopPosReceiptsWorkspace? _receipts;
    /// <summary>
    /// Null asks the service for its default day; after each load it holds the workspace's actual
    /// date.
    /// </summary>
    private DateOnly? _date;
    /// <summary>
    /// Empty, the all-data marker or a service shift code; after each load it is overwritten by the
    /// service's selected code unless all-data was chosen.
    /// </summary>
    private string _shiftValue = string.Empty;
    /// <summary>
    /// Not nullable: clearing the opening float input stores 0 through the setter in BuildClosing.
    /// </summary>
    private decimal _openingFloat;
    /// <summary>
    /// Seeded from the workspace on each load, so an unsaved edit is lost when the date or shift
    /// changes or after an action reloads.
    /// </summary>
    private decimal? _countedCash;
    private string _notes = string.Empty;
    /// <summary>
    /// Cleared at the start of every LoadClosingAsync, so a download link never outlives the close
    /// it was generated for.
    /// </summary>
    private DesktopDailyClosingCsvExport? _csv;

    /// <summary>
    /// One banner shared by payment and closing actions; each handler blanks it first so an old
    /// result does not linger.
    /// </summary>
    private string _message = string.Empty;
    private bool _messageIsError;

    /// <summary>
    /// Every enum name serves as both value and label, which lets Enum.Parse in RecordPaymentAsync
    /// read the selection back.
    /// </summary>
    private static readonly IReadOnlyList<InlineSelectOption> MethodOptions =
        Enum.GetNames<OrderPaymentMethod>().Select(x => new InlineSelectOption(x, x)).ToList();

    /// <summary>
    /// The empty value is the whole UTC day across shifts and "*" every payment recorded; the rest
    /// are the service's shifts, the only views in which a close can be started.
    /// </summary>
    private List<InlineSelectOption> ShiftOptions =>
    [
        new(string.Empty, "All shifts (day)"),
        new(AllDataShiftValue, "All data"),
        .. (_closing?.Shifts ?? []).Select(x => new InlineSelectOption(x.Code, x.WindowLabel))
    ];

    protected override async Task OnParametersSetAsync()
    {
        // Runs on the first render and again whenever the query string changes, e.g. from
        // /pos?orderId=... to /pos through the sidebar.
        _message = string.Empty;
        // Example: orderId=abc parses to Guid.Empty, so the payment card still renders and shows
        // whatever LoadOrderAsync reports for that id.
        _orderId = OrderIdText is null ? null : Guid.TryParse(OrderIdText, out var parsed) ? parsed : Guid.Empty;
        // The order loads before the closing; _date and _shiftValue are not reset here, so the
        // closing view keeps its date and shift when only orderId changes.
        await LoadOrderAsync();
        await LoadClosingAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site; helpers open a region with the site's number
        // so their own 0-based numbers cannot clash.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">POS</h4><div class=\"text-muted\">Take payments and close the cash of a shift.</div></div>");
        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", _messageIsError ? "alert alert-danger py-2" : "alert alert-success py-2");
            builder.AddContent(5, _message);
            builder.CloseElement();
        }

        // The payment card appears only when the URL carried an orderId.
        if (_orderId is not null)
        {
            BuildPayment(builder);
        }

        BuildClosing(builder);
        BuildReceipts(builder);
        builder.CloseElement();
    }

    private void BuildPayment(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card mb-3");
        builder.AddMarkupContent(12, "<div class=\"card-header\">Payment</div>");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body");
        // With no order the card shows only the notice: either the not-found text or the exception
        // message from the lookup.
        if (_order is null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "alert alert-warning py-2 mb-0");
            builder.AddContent(17, _orderNotice);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "row g-3");
            AddField(builder, 20, "Order", $"{_order.OrderNumber} - {(string.IsNullOrWhiteSpace(_order.TableName) ? "Takeaway / No table" : _order.TableName)} - {_order.Status}");
            AddField(builder, 21, "Payment status", _order.PaymentStatus);
            AddField(builder, 22, "Total", _order.TotalAmount.ToString("0.00"));
            AddField(builder, 23, "Paid", _order.PaidAmount.ToString("0.00"));
            AddField(builder, 24, "Due", _order.DueAmount.ToString("0.00"));
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "row g-3 mt-1 align-items-end");
            // The setter stores null when the field is emptied, which RecordPaymentAsync rejects.
            AddDecimalInput(builder, 27, "col-md-3", "Amount", _amount, value => _amount = value);
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-md-3");
            builder.AddMarkupContent(30, "<label class=\"form-label\">Method</label>");
            builder.OpenComponent<InlineSelect>(31);
            builder.AddComponentParameter(32, "SelectedValue", _method);
            builder.AddComponentParameter(33, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => _method = value));
            builder.AddComponentParameter(34, "Options", MethodOptions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-md-3");
            // The button stays enabled; RecordPaymentAsync does the checks and reports through the
            // banner.
            AddButton(builder, 37, "btn btn-primary", "bi-cash-coin", "Record Payment", RecordPaymentAsync);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildClosing(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card mb-3");
        builder.AddMarkupContent(42, "<div class=\"card-header\">Daily Closing</div>");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "card-body");
        // Three states: no workspace yet, a workspace without read permission, and the full
        // closing view.
        if (_closing is null)
        {
            builder.AddMarkupContent(45, "<div class=\"text-muted\">Loading daily closing...</div>");
        }
        else if (!_closing.CanRead)
        {
            builder.AddMarkupContent(46, "<div class=\"alert alert-warning py-2 mb-0\">You do not have permission to view POS daily closing.</div>");
        }
        else
        {
            var closing = _closing;
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "row g-3 mb-3");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-md-3");
            builder.AddMarkupContent(51, "<label class=\"form-label\">Date (UTC)</label>");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "class", "form-control");
            builder.AddAttribute(54, "type", "date");
            // A null date formats as an empty value, leaving the date input blank.
            builder.AddAttribute(55, "value", BindConverter.FormatValue(_date, DateInputFormat, CultureInfo.InvariantCulture));
            builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDateChangedAsync));
            // Marks value as changed by the browser, so the renderer rewrites it on diff even when
            // the field is unchanged, as bind-generated code does.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-md-4");
            builder.AddMarkupContent(59, "<label class=\"form-label\">Shift</label>");
            builder.OpenComponent<InlineSelect>(60);
            builder.AddComponentParameter(61, "SelectedValue", _shiftValue);
            builder.AddComponentParameter(62, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnShiftChangedAsync));
            builder.AddComponentParameter(63, "Options", ShiftOptions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "row g-3 mb-3");
            // Times are shown from UtcDateTime, so they match the UTC date picker and not the
            // machine's local clock.
            AddField(builder, 66, "Shift", $"{closing.SelectedShiftName} ({closing.ShiftStartUtc.UtcDateTime:yyyy-MM-dd HH:mm} - {closing.ShiftEndUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC)");
            AddField(builder, 67, "Status", closing.Status);
            AddField(builder, 68, "Opening float", closing.OpeningFloat.ToString("0.00"));
            AddField(builder, 69, "Expected cash", closing.ExpectedCash.ToString("0.00"));
            AddField(builder, 70, "Counted cash", closing.CountedCash?.ToString("0.00") ?? "-");
            // Beyond the threshold the service asks for notes, so the amount is marked.
            AddField(builder, 71, "Over / short", closing.CashOverShort?.ToString("0.00") ?? "-",
                closing.CashOverShort is { } overShort && Math.Abs(overShort) > closing.VarianceThreshold ? "text-danger fw-semibold" : null);
            AddField(builder, 72, "Total payments", closing.TotalPayments.ToString("0.00"));
            AddField(builder, 73, "Transactions", closing.TotalTransactions.ToString(CultureInfo.CurrentCulture));
            AddField(builder, 74, "Opened", closing.OpenedAtUtc is null ? "-" : $"{closing.OpenedAtUtc.Value.UtcDateTime:yyyy-MM-dd HH:mm} {closing.OpenedByDisplay}");
            AddField(builder, 75, "Closed", closing.ClosedAtUtc is null ? "-" : $"{closing.ClosedAtUtc.Value.UtcDateTime:yyyy-MM-dd HH:mm} {closing.ClosedByDisplay}");
            builder.CloseElement();

            // Starting a close takes float and notes; editing also takes counted cash, so that
            // input appears only when CanEdit is true.
            if (closing.CanStartShift || closing.CanEdit)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "row g-3 mb-3");
                AddDecimalInput(builder, 78, "col-md-3", "Opening float", _openingFloat, value => _openingFloat = value ?? 0m);
                if (closing.CanEdit)
                {
                    AddDecimalInput(builder, 79, "col-md-3", "Counted cash", _countedCash, value => _countedCash = value);
                }

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "col-md-6");
                builder.AddMarkupContent(82, "<label class=\"form-label\">Notes</label>");
                builder.OpenElement(83, "input");
                builder.AddAttribute(84, "class", "form-control");
                builder.AddAttribute(85, "value", BindConverter.FormatValue(_notes));
                builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _notes = value, _notes));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (closing.ShiftCloseId is null && closing.CanUpdate && string.IsNullOrEmpty(closing.SelectedShiftCode))
            {
                builder.AddMarkupContent(87, "<div class=\"text-muted mb-3\">Pick a shift to start or continue its close.</div>");
            }

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "d-flex flex-wrap gap-2 mb-3");
            // Each button follows a workspace flag, so after every reload the service, not this
            // page, decides the allowed next step.
            if (closing.CanStartShift)
            {
                AddButton(builder, 90, "btn btn-primary", "bi-play-circle", "Start Shift Close", StartShiftCloseAsync);
            }

            if (closing.CanSaveDraft)
            {
                AddButton(builder, 91, "btn btn-primary", "bi-save", "Save", SaveShiftCloseAsync);
            }

            if (closing.CanFinalize)
            {
                AddButton(builder, 92, "btn btn-success", "bi-lock", "Finalize", FinalizeShiftCloseAsync);
            }

            // Export needs a close record id; ExportCsvAsync returns early without one.
            if (closing.ShiftCloseId is not null)
            {
                AddButton(builder, 93, "btn btn-outline-secondary", "bi-filetype-csv", "Export CSV", ExportCsvAsync);
            }

            if (_csv is not null)
            {
                // The export is handed to the browser as a data: URL, so no script is needed.
                builder.OpenElement(94, "a");
                builder.AddAttribute(95, "class", "btn btn-outline-success");
                // EscapeDataString percent-encodes the whole content, so commas, quotes and line
                // breaks survive inside the URL.
                builder.AddAttribute(96, "href", "data:text/csv;charset=utf-8," + Uri.EscapeDataString(_csv.Content));
                builder.AddAttribute(97, "download", _csv.FileName);
                builder.AddMarkupContent(98, "<i class=\"bi bi-download me-1\"></i>");
                builder.AddContent(99, $"Download {_csv.FileName}");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "table-responsive");
            builder.OpenElement(102, "table");
            builder.AddAttribute(103, "class", "table table-sm mb-0");
            builder.AddMarkupContent(104, "<thead><tr><th>Method</th><th class=\"text-end\">Payments</th><th class=\"text-end\">Amount</th></tr></thead>");
            builder.OpenElement(105, "tbody");
            // The placeholder row replaces the loop only because the loop then has nothing to
            // emit.
            if (closing.ByMethod.Count == 0)
            {
                builder.AddMarkupContent(106, "<tr><td colspan=\"3\" class=\"text-muted\">No payments in this window.</td></tr>");
            }

            foreach (var row in closing.ByMethod)
            {
                builder.OpenElement(107, "tr");
                AddCell(builder, 108, null, row.Method);
                AddCell(builder, 109, "text-end", row.PaymentsCount.ToString(CultureInfo.CurrentCulture));
                AddCell(builder, 110, "text-end", row.Amount.ToString("0.00"));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildReceipts(RenderTreeBuilder builder)
    {
        // No card before the first load or when LoadClosingAsync cleared receipts for lack of read
        // permission.
        if (_receipts is null)
        {
            return;
        }

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "card");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "card-header");
        // Header reads shift name, UTC date, then transaction count and total amount.
        builder.AddContent(124, $"Receipts - {_receipts.SelectedShiftName} {_receipts.DateUtc.ToString(DateInputFormat, CultureInfo.InvariantCulture)} ({_receipts.TotalTransactions} / {_receipts.TotalAmount:0.00})");
        builder.CloseElement();
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "table-responsive");
        builder.OpenElement(127, "table");
        builder.AddAttribute(128, "class", "table table-sm mb-0");
        builder.AddMarkupContent(129, "<thead><tr><th>Paid (UTC)</th><th>Order</th><th>Customer</th><th>Items</th><th>Method</th><th class=\"text-end\">Amount</th></tr></thead>");
        builder.OpenElement(130, "tbody");
        if (_receipts.Transactions.Count == 0)
        {
            builder.AddMarkupContent(131, "<tr><td colspan=\"6\" class=\"text-muted\">No receipts in this shift.</td></tr>");
        }

        foreach (var row in _receipts.Transactions)
        {
            builder.OpenElement(132, "tr");
            AddCell(builder, 133, null, row.PaidAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm"));
            AddCell(builder, 134, null, row.OrderNumber);
            AddCell(builder, 135, null, string.IsNullOrWhiteSpace(row.CustomerName) ? "-" : row.CustomerName);
            AddCell(builder, 136, null, row.ItemSummary);
            AddCell(builder, 137, null, row.Method);
            AddCell(builder, 138, "text-end", row.Amount.ToString("0.00"));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Clears the previous order and notice first, so a stale order is never shown for a new or
    /// missing id.
    /// </summary>
    private async Task LoadOrderAsync()
    {
        _order = null;
        _orderNotice = string.Empty;
        if (_orderId is null)
        {
            return;
        }

        try
        {
            // A null result and a thrown exception both leave _order null, differing only in the
            // notice text.
            _order = await OrdersReadService.GetOrderDetailsAsync(_orderId.Value, CancellationToken.None);
            if (_order is null)
            {
                _orderNotice = "Order not found for the current branch session.";
            }
        }
        catch (Exception ex)
        {
            _orderNotice = ex.Message;
        }

        // The amount starts at what is still due, so paying in full is one click.
        _amount = _order?.DueAmount;
    }

    /// <summary>
    /// Loads the workspace for the selected date and shift, copies its values into the form fields,
    /// then loads receipts for the same window.
    /// </summary>
    private async Task LoadClosingAsync()
    {
        _csv = null;
        try
        {
            // All-data mode sends a null shift code and the all flag; otherwise the selected code,
            // possibly empty, goes as is.
            var all = _shiftValue == AllDataShiftValue;
            _closing = await DailyClosingService.GetDailyClosingAsync(_date, all ? null : _shiftValue, null, all, CancellationToken.None);
            // Without read permission the form fields are left as they were and only the receipts
            // are dropped.
            if (!_closing.CanRead)
            {
                _receipts = null;
                return;
            }

            // Writing the service's date back fills a blank date input with the day actually
            // shown.
            _date = _closing.DateUtc;
            // Example: choosing a shift code shows the service's SelectedShiftCode afterwards;
            // all-data keeps the marker because the service received no code.
            _shiftValue = all ? AllDataShiftValue : _closing.SelectedShiftCode;
            _openingFloat = _closing.OpeningFloat;
            _countedCash = _closing.CountedCash;
            _notes = _closing.Notes ?? string.Empty;
            // Receipts use the service's selected code, never the all-data marker.
            _receipts = await DailyClosingService.GetReceiptsAsync(_closing.DateUtc, _closing.SelectedShiftCode, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failure keeps the previous _closing and _receipts and reports the exception text
            // in the banner.
            SetMessage(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Records the typed amount and method for the URL's order, then reloads so the due amount and
    /// closing totals include it.
    /// </summary>
    private async Task RecordPaymentAsync()
    {
        _message = string.Empty;
        if (_orderId is null)
        {
            return;
        }

        if (_amount is null)
        {
            SetMessage("Enter the amount to pay.", isError: true);
            return;
        }

        try
        {
            // _method only ever holds a name from MethodOptions, so this parse matches an enum
            // member.
            await PosBillingService.RecordPaymentAsync(_orderId.Value, _amount.Value, Enum.Parse<OrderPaymentMethod>(_method), CancellationToken.None);
            SetMessage("Payment recorded.", isError: false);
        }
        catch (Exception ex)
        {
            SetMessage(ex.Message, isError: true);
            // On failure nothing reloads, so the typed amount and method stay for another try.
            return;
        }

        // LoadOrderAsync also resets the amount to the new due value, e.g. 0 after paying in full.
        await LoadOrderAsync();
        await LoadClosingAsync();
    }

    /// <summary>
    /// Sends the shown shift and date with the typed opening float and notes; counted cash is not
    /// part of a start.
    /// </summary>
    private Task StartShiftCloseAsync() => RunClosingActionAsync("Shift close started.", closing =>
        DailyClosingService.StartShiftCloseAsync(new DesktopStartShiftCloseRequest
        {
            ShiftCode = closing.SelectedShiftCode,
            DateUtc = closing.DateUtc,
            OpeningFloat = _openingFloat,
            Notes = _notes
        }, CancellationToken.None));

    /// <summary>
    /// Sends the typed float, counted cash and notes for the close record the workspace reports.
    /// </summary>
    private Task SaveShiftCloseAsync() => RunClosingActionAsync("Shift close saved.", closing =>
        DailyClosingService.SaveShiftCloseAsync(new DesktopSaveShiftCloseRequest
        {
            ShiftCloseId = closing.ShiftCloseId!.Value,
            ShiftCode = closing.SelectedShiftCode,
            DateUtc = closing.DateUtc,
            OpeningFloat = _openingFloat,
            CountedCash = _countedCash,
            Notes = _notes
        }, CancellationToken.None));

    /// <summary>
    /// Sends only the close id, so values typed but not yet saved are not included.
    /// </summary>
    private Task FinalizeShiftCloseAsync() => RunClosingActionAsync("Shift close finalized.", closing =>
        DailyClosingService.FinalizeShiftCloseAsync(closing.ShiftCloseId!.Value, CancellationToken.None));

    /// <summary>
    /// Runs one change on the shown close, then reloads so the buttons and totals come from the
    /// service; on a refusal the typed values stay for another try.
    /// </summary>
    private async Task RunClosingActionAsync(string doneMessage, Func<DesktopDailyClosingWorkspace, Task> action)
    {
        _message = string.Empty;
        if (_closing is null)
        {
            return;
        }

        try
        {
            await action(_closing);
            SetMessage(doneMessage, isError: false);
        }
        catch (Exception ex)
        {
            SetMessage(ex.Message, isError: true);
            return;
        }

        await LoadClosingAsync();
    }

    /// <summary>
    /// Stores the export for the download link without reloading; the link stays until the next
    /// LoadClosingAsync.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        _message = string.Empty;
        // Returns quietly when there is no workspace or no close record to export.
        if (_closing?.ShiftCloseId is not { } shiftCloseId)
        {
            return;
        }

        try
        {
            _csv = await DailyClosingService.GenerateCsvAsync(shiftCloseId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            SetMessage(ex.Message, isError: true);
        }
    }

    private async Task OnDateChangedAsync(ChangeEventArgs args)
    {
        _message = string.Empty;
        // A cleared date input means today, as the service reads a missing date.
        _date = DateOnly.TryParseExact(args.Value?.ToString(), DateInputFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
        // A changed date reloads the whole closing view, resetting the form fields to the
        // service's values.
        await LoadClosingAsync();
    }

    private async Task OnShiftChangedAsync(string value)
    {
        _message = string.Empty;
        // A null selection falls back to the empty day view.
        _shiftValue = value ?? string.Empty;
        await LoadClosingAsync();
    }

    /// <summary>
    /// Only sets state; the re-render after the event handler shows it.
    /// </summary>
    private void SetMessage(string message, bool isError)
    {
        _message = message;
        _messageIsError = isError;
    }

    /// <summary>
    /// Static because it only emits markup; the region restarts sequence numbering so every call
    /// site can reuse 0 to 7.
    /// </summary>
    private static void AddField(RenderTreeBuilder builder, int sequence, string label, string value, string? valueClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-sm-6 col-lg-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fw-semibold");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        if (valueClass is not null)
        {
            builder.AddAttribute(6, "class", valueClass);
        }

        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a number input with step 0.01 whose change handler parses invariant text and passes
    /// the result to setter, null for an empty field.
    /// </summary>
    private void AddDecimalInput(RenderTreeBuilder builder, int sequence, string columnClass, string label, decimal? value, Action<decimal?> setter)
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
        builder.AddAttribute(7, "type", "number");
        builder.AddAttribute(8, "step", "0.01");
        // Invariant culture keeps '.' as the decimal separator that number inputs use.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        // The binder is created with this as receiver, so the page re-renders after the setter
        // runs.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps onClick in an EventCallback bound to this, so the page re-renders once the returned
    /// task completes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddMarkupContent(4, $"<i class=\"bi {icon} me-1\"></i>");
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The optional class is added only when given, so plain cells carry no empty class attribute.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? cssClass, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }

        builder.AddContent(2, value);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
