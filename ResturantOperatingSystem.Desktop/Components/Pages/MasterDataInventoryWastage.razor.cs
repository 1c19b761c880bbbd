/*
 * Lets a user log stock wastage for the branch held in the current session. On initialization the
 * page reads the branch from the session store and loads that branch's active cached stock items,
 * sorted by name, into the dropdown. Submitting reads the branch again and checks the selected
 * item and the quantity against the summed adjustment quantities. It then saves a negative Wastage
 * adjustment row, queues a sync record and navigates back to the inventory page. Any validation
 * failure is written to one message string, which is shown as an alert on the next render.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/master-data/inventory/wastage")]
public class MasterDataInventoryWastage : ComponentBase
{
    /// <summary>
    /// Dropdown entry holding a stock item's id and display name.
    /// </summary>
    private sealed record StockOption(Guid Id, string Name);

    /// <summary>
    /// Filled by LoadAsync. It stays empty if no branch session is found.
    /// </summary>
    private readonly List<StockOption> _stockItems = new();

    private Guid _branchId;
    /// <summary>
    /// The selected stock item id is kept as text because InlineSelect exchanges strings. The empty
    /// string means the placeholder is chosen, and Guid.TryParse then fails in SubmitAsync.
    /// </summary>
    private string _stockItemIdText = string.Empty;
    private decimal _quantity;
    private string _notes = string.Empty;
    private string _message = string.Empty;
    /// <summary>
    /// True while a submit runs, and also after a successful one, so that later clicks are ignored.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Built again on each access, with the blank placeholder entry first. For example, two stock
    /// items give three options.
    /// </summary>
    private List<InlineSelectOption> StockItemDropdownOptions => new List<InlineSelectOption>
    {
        new(string.Empty, "-- select --")
    }.Concat(_stockItems.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))).ToList();

    /// <summary>
    /// The render tree uses fixed sequence numbers. The alert takes 3–5 only when a message exists,
    /// so the numbers after it still line up.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Wastage</h4>\n        <div class=\"text-muted\">Logs wastage and reduces stock.</div></div>");

        // The alert is rendered only when the message has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-info py-2");
            builder.AddContent(5, _message);
            builder.CloseElement();
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card-body");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "row g-3");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-md-6");
        builder.AddMarkupContent(14, "<label class=\"form-label\">Stock Item</label>\n                    ");
        builder.OpenComponent<InlineSelect>(15);
        builder.AddComponentParameter(16, "SelectedValue", _stockItemIdText);
        // The callback only stores the chosen value. Validation waits until submit.
        builder.AddComponentParameter(17, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnStockItemChanged));
        builder.AddComponentParameter(18, "Options", StockItemDropdownOptions);
        builder.AddComponentParameter(19, "Placeholder", "-- select --");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n                ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-md-3");
        builder.AddMarkupContent(23, "<label class=\"form-label\">Quantity</label>\n                    ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "form-control");
        builder.AddAttribute(26, "type", "number");
        builder.AddAttribute(27, "step", "0.0001");
        // Invariant culture makes the browser's number input always see a '.' decimal separator,
        // whatever the machine culture.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_quantity, CultureInfo.InvariantCulture));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => _quantity = value, _quantity, CultureInfo.InvariantCulture));
        // Marks "value" as the attribute updated by onchange, so the renderer keeps the input's
        // DOM value in step with _quantity.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n                ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "col-12");
        builder.AddMarkupContent(33, "<label class=\"form-label\">Notes</label>\n                    ");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "class", "form-control");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => _notes = value, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(38, "\n\n            ");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn btn-primary");
        builder.AddAttribute(43, "type", "button");
        // The button calls SubmitAsync directly; the form has no submit element.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddMarkupContent(45, "<i class=\"bi bi-journal-x me-1\"></i>Log Wastage");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                ");
        builder.OpenComponent<NavLink>(47);
        builder.AddComponentParameter(48, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(49, "href", "/master-data/inventory");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(childBuilder =>
            childBuilder.AddMarkupContent(51, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a branch, the message is set and the list is left as it was.
        if (!await EnsureBranchAsync()) return;
        // The list is cleared before refilling so a reload cannot duplicate entries.
        _stockItems.Clear();
        _stockItems.AddRange(await Db.StockItemsCache.AsNoTracking().Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.Name).Select(x => new StockOption(x.Id, x.Name)).ToListAsync());
    }

    private async Task SubmitAsync()
    {
        // A click that arrives while a submit runs, or after one was logged while the page is
        // leaving, is ignored, so a double click logs the wastage once.
        if (_saving) return;
        _saving = true;
        // Set only when the whole log succeeds. The finally block relies on it.
        var logged = false;
        try
        {
            // An earlier message is cleared, and each early return below sets its own.
            _message = string.Empty;
            if (!await EnsureBranchAsync()) return;
            // The placeholder's empty text fails to parse and lands here.
            if (!Guid.TryParse(_stockItemIdText, out var stockItemId)) { _message = "Please select stock item."; return; }
            // Zero and negative quantities are rejected.
            if (_quantity <= 0) { _message = "Quantity must be greater than zero."; return; }

            // On-hand stock is the sum of every adjustment quantity for this branch and item, with
            // wastage rows counting as negative. The sum over no rows is zero, so any positive wastage
            // on an item with no adjustments is rejected.
            var available = await Db.InventoryAdjustments.AsNoTracking()
                .Where(x => x.BranchId == _branchId && x.StockItemId == stockItemId)
                .SumAsync(x => x.Quantity);
            // Example: rows of +10 and −3 give 7 available. A wastage of 8 is rejected, while 7 is
            // accepted and leaves 0.
            if (available < _quantity) { _message = "Insufficient stock for wastage."; return; }

            // One id serves as the row id, the SourceId and the sync entity id, which links the
            // three.
            var id = Guid.NewGuid();
            var utcNow = DateTimeOffset.UtcNow;
            // Notes are trimmed, and blank notes are stored as null.
            var noteValue = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim();

            // Quantity is stored negative so the row lowers the summed stock seen by the check
            // above.
            Db.InventoryAdjustments.Add(new InventoryAdjustmentEntity
            {
                Id = id, BranchId = _branchId, StockItemId = stockItemId, Quantity = -Math.Abs(_quantity),
                Type = "Wastage", UnitCost = null, SourceType = "WST", SourceId = id,
                Notes = noteValue, CreatedUtc = utcNow
            });
            // The row is saved before queueing. If saving throws, nothing is queued and the
            // exception leaves SubmitAsync.
            await Db.SaveChangesAsync();

            // The sync payload carries the quantity as a positive number.
            var payload = JsonSerializer.Serialize(new { id, stockItemId, quantity = Math.Abs(_quantity), notes = noteValue, createdUtc = utcNow });
            await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "inventory", "wastage", id, "wastage", payload), CancellationToken.None);
            // This navigation is not a forced reload and does not replace the history entry.
            Navigation.NavigateTo("/master-data/inventory", false, false);
            logged = true;
        }
        finally
        {
            // After success _saving stays true, so clicks while the page leaves are ignored. After
            // an early return or an exception it goes back to false and the user can try again.
            _saving = logged;
        }
    }

    private Task OnStockItemChanged(string value)
    {
        // A null selection is stored as the empty string.
        _stockItemIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        // A missing BranchId becomes Guid.Empty, which counts as no session.
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty) { _message = "No active branch session."; return false; }
        return true;
    }

    /// <summary>
    /// Injected services. They are set by the framework before OnInitializedAsync runs.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;
}
