/*
 * A Blazor page that records a stock adjustment for the branch in the current local session. On
 * initialization it resolves the branch and loads that branch's active stock items from the local
 * cache into a dropdown. The inputs write back into private fields through change binders.
 * SubmitAsync resolves the branch again and validates the input. It then saves one adjustment row,
 * queues a JSON copy for sync, and returns to the inventory list. Each rejection instead sets
 * _message, which the render shows as an alert.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using System.Globalization;
using System.Text.Json;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/master-data/inventory/adjustment")]
public class MasterDataInventoryAdjustment : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    /// <summary>
    /// The same context is read for the stock item cache and existing adjustments, and written when
    /// a new adjustment is saved.
    /// </summary>
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// EnsureBranchAsync sets this on every load and submit; Guid.Empty stands for no active
    /// branch.
    /// </summary>
    private Guid _branchId;
    private readonly List<StockOption> _stockItems = [];
    /// <summary>
    /// Holds the selected dropdown value as text; the placeholder's empty value fails Guid.TryParse
    /// in SubmitAsync, so submitting with nothing chosen is rejected.
    /// </summary>
    private string _stockItemIdText = string.Empty;
    private decimal _quantity;
    /// <summary>
    /// Stays null when the input is left empty; it is only checked and stored when the quantity is
    /// positive.
    /// </summary>
    private decimal? _unitCostForIncrease;
    private string _notes = string.Empty;
    /// <summary>
    /// The alert is rendered only while this is non-blank.
    /// </summary>
    private string _message = string.Empty;

    /// <summary>
    /// Rebuilt on every render with an empty-valued placeholder first, so two loaded items produce
    /// three options.
    /// </summary>
    private List<InlineSelectOption> StockItemDropdownOptions =>
        [new(string.Empty, "-- select --"), .. _stockItems.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))];

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff consistently; the
    /// conditional alert keeps its own numbers 3 to 5 whether or not it appears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Stock Adjustment</h4>\n        <div class=\"text-muted\">Use positive quantity to add stock and negative to reduce stock.</div></div>");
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
        // Invariant culture keeps '.' as the decimal separator that a number input expects, so 1.5
        // is written as "1.5" on any system culture.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_quantity, CultureInfo.InvariantCulture));
        // The binder parses the browser's value on change with the same culture;
        // SetUpdatesAttributeName marks "value" as changed by the browser so re-rendering does not
        // fight the user's typing.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => _quantity = value, _quantity, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n                ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "col-md-3");
        builder.AddMarkupContent(33, "<label class=\"form-label\">Unit Cost (if adding)</label>\n                    ");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "class", "form-control");
        builder.AddAttribute(36, "type", "number");
        builder.AddAttribute(37, "step", "0.0001");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_unitCostForIncrease, CultureInfo.InvariantCulture));
        // The nullable binder maps an empty input to null rather than failing to parse.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => _unitCostForIncrease = value, _unitCostForIncrease, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(40, "\n                ");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "col-12");
        builder.AddMarkupContent(43, "<label class=\"form-label\">Notes</label>\n                    ");
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "class", "form-control");
        builder.AddAttribute(46, "value", BindConverter.FormatValue(_notes));
        // The string binder copies text as typed; trimming and blank handling happen only at
        // submit.
        builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _notes = value, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(48, "\n\n            ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "btn btn-primary");
        builder.AddAttribute(53, "type", "button");
        // Apply does the validation, save, queueing and navigation in SubmitAsync.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddMarkupContent(55, "<i class=\"bi bi-check-circle me-1\"></i>Apply");
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n                ");
        builder.OpenComponent<NavLink>(57);
        builder.AddComponentParameter(58, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(59, "href", "/master-data/inventory");
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(childBuilder =>
            childBuilder.AddMarkupContent(61, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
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
        // With no branch the list stays empty and the alert explains why.
        if (!await EnsureBranchAsync())
        {
            return;
        }

        // Cleared before refilling so a repeated load cannot duplicate options.
        _stockItems.Clear();
        // Only active items of this branch are offered, sorted by name and read without change
        // tracking.
        var items = await Db.StockItemsCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new StockOption(x.Id, x.Name))
            .ToListAsync();
        _stockItems.AddRange(items);
    }

    private async Task SubmitAsync()
    {
        // Clears any earlier error so only the outcome of this attempt is shown.
        _message = string.Empty;
        // The branch is read again at submit, so the row goes to whatever branch the session holds
        // now.
        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!Guid.TryParse(_stockItemIdText, out var stockItemId))
        {
            _message = "Please select stock item.";
            return;
        }

        if (_quantity == 0m)
        {
            _message = "Quantity cannot be zero.";
            return;
        }

        // For example, quantity 5 with cost empty or 0 is rejected, while quantity -2 skips this
        // rule and never needs a cost.
        if (_quantity > 0m && (_unitCostForIncrease is null || _unitCostForIncrease.Value <= 0m))
        {
            _message = "Unit cost is required when increasing stock.";
            return;
        }

        if (_quantity < 0m)
        {
            // On-hand stock is the sum of every adjustment quantity for this branch and item.
            // The sum over no rows is 0, so any reduction of an item with no rows is rejected.
            // Example: rows of +10 and -3 give 7 on hand.
            var current = await Db.InventoryAdjustments
                .AsNoTracking()
                .Where(x => x.BranchId == _branchId && x.StockItemId == stockItemId)
                .SumAsync(x => x.Quantity);
            // With 7 on hand, -8 gives -1 and is rejected, while -7 gives 0 and is allowed.
            if (current + _quantity < 0m)
            {
                _message = "Insufficient stock for reduction.";
                return;
            }
        }

        // One id serves as the row's key, its SourceId and the sync entry's entity id, tying the
        // local row to its queued copy.
        var id = Guid.NewGuid();
        var utcNow = DateTimeOffset.UtcNow;
        // Whitespace-only notes are stored as null, and anything else is trimmed.
        var noteValue = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim();
        // UnitCost is kept only for increases, matching the validation above.
        Db.InventoryAdjustments.Add(new InventoryAdjustmentEntity
        {
            Id = id,
            BranchId = _branchId,
            StockItemId = stockItemId,
            Quantity = _quantity,
            Type = "Adjustment",
            UnitCost = _quantity > 0m ? _unitCostForIncrease : null,
            SourceType = "ADJ",
            SourceId = id,
            Notes = noteValue,
            CreatedUtc = utcNow
        });
        // Saved before queueing, so if the save throws no sync entry is created.
        await Db.SaveChangesAsync();

        // The payload repeats the saved values, so the sync copy matches the local row.
        var payload = JsonSerializer.Serialize(new
        {
            id,
            stockItemId,
            quantity = _quantity,
            unitCost = _quantity > 0m ? _unitCostForIncrease : null,
            notes = noteValue,
            atUtc = utcNow
        });
        // CancellationToken.None means navigating away cannot cancel the enqueue midway.
        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "inventory", "adjustment", id, "adjust", payload), CancellationToken.None);

        // Navigation happens only after both the save and the enqueue have finished; forceLoad
        // false keeps it inside the running app.
        Navigation.NavigateTo("/master-data/inventory", forceLoad: false);
    }

    private Task OnStockItemChanged(string value)
    {
        // A null value is stored as empty text, the same as the placeholder.
        _stockItemIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        // A session with no branch becomes Guid.Empty, which the following check rejects.
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Holds only what the dropdown needs, projected straight from the query.
    /// </summary>
    private sealed record StockOption(Guid Id, string Name);
}
