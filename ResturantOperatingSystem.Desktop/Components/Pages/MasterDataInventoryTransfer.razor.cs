/*
 * Blazor page that moves a quantity of one stock item from the session's branch to another branch.
 * On load it reads the session branch, then fills the destination list from local users of other
 * branches and the item list from that branch's active cached stock items. Submitting validates
 * the choices, checks that the summed adjustment rows cover the quantity, and saves a paired
 * outgoing and incoming adjustment that share one transfer id. It then queues a sync record
 * describing the transfer and returns to the inventory page. `_branchId` is refreshed by
 * `EnsureBranchAsync` before both loading and submitting.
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

[Route("/master-data/inventory/transfer")]
public class MasterDataInventoryTransfer : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Filled by `LoadAsync`; the dropdown properties rebuild their option lists from these on
    /// every render.
    /// </summary>
    private readonly List<BranchOption> _branches = [];
    private readonly List<StockOption> _stockItems = [];

    /// <summary>
    /// Selections are kept as text because `InlineSelect` exchanges strings; they are parsed to
    /// Guids only in `SubmitAsync`, and an empty value fails that parse.
    /// </summary>
    private string _toBranchIdText = string.Empty;
    private string _stockItemIdText = string.Empty;
    /// <summary>
    /// Starts at zero, which `SubmitAsync` rejects, so the user must enter a positive amount.
    /// </summary>
    private decimal _quantity;
    private string _notes = string.Empty;
    /// <summary>
    /// Shown in an info alert whenever it is not blank; `SubmitAsync` clears it first so only the
    /// latest outcome appears.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// Overwritten from the session on each `EnsureBranchAsync` call, and used as the source branch
    /// for every query and write.
    /// </summary>
    private Guid _branchId;

    private List<InlineSelectOption> BranchDropdownOptions
    {
        get
        {
            // The leading empty-valued entry stands for "nothing chosen"; selecting it leaves the
            // text empty, so submit reports the missing selection.
            var options = new List<InlineSelectOption> { new(string.Empty, "-- select --") };
            options.AddRange(_branches.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name)));
            return options;
        }
    }

    private List<InlineSelectOption> StockItemDropdownOptions
    {
        get
        {
            var options = new List<InlineSelectOption> { new(string.Empty, "-- select --") };
            options.AddRange(_stockItems.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name)));
            return options;
        }
    }

    /// <summary>
    /// Hand-written render tree with fixed sequence numbers so the diff can match elements between
    /// renders. The alert uses sequences 3 to 5 only when a message exists.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Transfer Stock</h4>\n        <div class=\"text-muted\">Moves stock to another branch.</div></div>");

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
        builder.AddMarkupContent(14, "<label class=\"form-label\">To Branch</label>\n                    ");
        builder.OpenComponent<InlineSelect>(15);
        builder.AddComponentParameter(16, "SelectedValue", _toBranchIdText);
        builder.AddComponentParameter(17, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnToBranchChanged));
        builder.AddComponentParameter(18, "Options", BranchDropdownOptions);
        builder.AddComponentParameter(19, "Placeholder", "-- select --");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n                ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-md-6");
        builder.AddMarkupContent(23, "<label class=\"form-label\">Stock Item</label>\n                    ");
        builder.OpenComponent<InlineSelect>(24);
        builder.AddComponentParameter(25, "SelectedValue", _stockItemIdText);
        builder.AddComponentParameter(26, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnStockItemChanged));
        builder.AddComponentParameter(27, "Options", StockItemDropdownOptions);
        builder.AddComponentParameter(28, "Placeholder", "-- select --");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "col-md-3");
        builder.AddMarkupContent(32, "<label class=\"form-label\">Quantity</label>\n                    ");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "class", "form-control");
        builder.AddAttribute(35, "type", "number");
        builder.AddAttribute(36, "step", "0.0001");
        // The value is written and read back with the invariant culture, so a decimal point is
        // expected regardless of the machine's locale.
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_quantity, CultureInfo.InvariantCulture));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => _quantity = value, _quantity, CultureInfo.InvariantCulture));
        // Marks `value` as the attribute the `onchange` binder updates, keeping the rendered input
        // and `_quantity` in sync.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-md-9");
        builder.AddMarkupContent(42, "<label class=\"form-label\">Notes</label>\n                    ");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "class", "form-control");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _notes = value, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(47, "\n\n            ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn btn-primary");
        // A plain button type, so the click runs only `SubmitAsync` through the event callback.
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddMarkupContent(54, "<i class=\"bi bi-arrow-left-right me-1\"></i>Transfer");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                ");
        builder.OpenComponent<NavLink>(56);
        builder.AddComponentParameter(57, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(58, "href", "/master-data/inventory");
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(childBuilder =>
            childBuilder.AddMarkupContent(60, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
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
        // Without a session branch, both lists stay empty and the page shows the session message
        // instead.
        if (!await EnsureBranchAsync()) return;

        _branches.Clear();
        // Destination branches come from local users of other branches, grouped by branch id. Each
        // group takes the first branch name it holds, which may be blank.
        var raw = await Db.LocalUsers.AsNoTracking()
            .Where(x => x.BranchId != _branchId)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, BranchName = g.Select(v => v.BranchName).FirstOrDefault() })
            .OrderBy(x => x.BranchName)
            .ToListAsync();

        // A blank name falls back to the first 8 hex digits of the id, e.g. "Branch 3f2a9c1b".
        _branches.AddRange(raw.Select(x => new BranchOption(
            x.BranchId,
            string.IsNullOrWhiteSpace(x.BranchName) ? $"Branch {x.BranchId.ToString("N")[..8]}" : x.BranchName)));

        _stockItems.Clear();
        // Only active items cached for the current branch are offered, since stock is taken from
        // this branch.
        var stockRaw = await Db.StockItemsCache.AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new StockOption(x.Id, x.Name))
            .ToListAsync();

        _stockItems.AddRange(stockRaw);
    }

    private async Task SubmitAsync()
    {
        _message = string.Empty;
        if (!await EnsureBranchAsync()) return;
        // Checks run in order (session, destination, item, quantity), and the first failure sets
        // the message and stops.
        if (!Guid.TryParse(_toBranchIdText, out var toBranchId)) { _message = "Please select destination branch."; return; }
        if (!Guid.TryParse(_stockItemIdText, out var stockItemId)) { _message = "Please select stock item."; return; }
        if (_quantity <= 0) { _message = "Quantity must be greater than zero."; return; }

        // Current stock is the running sum of every adjustment row for this branch and item, with
        // outgoing rows negative. For example, +10 received and -3 transferred gives 7.
        // The sum over no rows is zero, so an item with no rows refuses any positive request.
        var currentStock = await Db.InventoryAdjustments.AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.StockItemId == stockItemId)
            .SumAsync(x => x.Quantity);

        // An equal amount is allowed, so the branch may transfer its entire stock down to zero.
        if (currentStock < _quantity)
        {
            _message = "Insufficient stock for transfer.";
            return;
        }

        // `transferId` links both rows through `SourceId`, and the two row ids are also sent in
        // the sync payload. Both rows share one timestamp.
        var transferId = Guid.NewGuid();
        var outId = Guid.NewGuid();
        var inId = Guid.NewGuid();
        var utcNow = DateTimeOffset.UtcNow;

        // Blank notes are stored as null; otherwise the notes are trimmed before they go to both
        // rows and the payload.
        var noteValue = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim();

        // The outgoing row is negative and belongs to this branch, e.g. quantity 4 adds -4 to this
        // branch's summed stock.
        Db.InventoryAdjustments.Add(new InventoryAdjustmentEntity
        {
            Id = outId,
            BranchId = _branchId,
            StockItemId = stockItemId,
            Quantity = -Math.Abs(_quantity),
            Type = "TransferOut",
            SourceType = "XFER",
            SourceId = transferId,
            Notes = noteValue,
            CreatedUtc = utcNow
        });

        // The incoming row is written locally for the destination branch as a positive amount, so
        // that branch's sum rises by the same quantity.
        Db.InventoryAdjustments.Add(new InventoryAdjustmentEntity
        {
            Id = inId,
            BranchId = toBranchId,
            StockItemId = stockItemId,
            Quantity = Math.Abs(_quantity),
            Type = "TransferIn",
            SourceType = "XFER",
            SourceId = transferId,
            Notes = noteValue,
            CreatedUtc = utcNow
        });

        // One save call persists both rows, and it runs before anything is queued.
        await Db.SaveChangesAsync();

        // The JSON property names follow the anonymous member names. `unitCost` is always sent as
        // null.
        var payload = JsonSerializer.Serialize(new
        {
            transferId,
            fromBranchId = _branchId,
            toBranchId,
            stockItemId,
            quantity = Math.Abs(_quantity),
            unitCost = (decimal?)null,
            outboundAdjustmentId = outId,
            inboundAdjustmentId = inId,
            notes = noteValue,
            createdUtc = utcNow
        });

        // Enqueued only after the save, so if the save throws, nothing is queued and the page
        // stays open. Navigation happens only after the enqueue finishes.
        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "inventory", "transfer", transferId, "transfer", payload), CancellationToken.None);
        Navigation.NavigateTo("/master-data/inventory");
    }

    private Task OnToBranchChanged(string value)
    {
        // A null value from the select is stored as empty text, which later fails the Guid parse.
        _toBranchIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    private Task OnStockItemChanged(string value)
    {
        _stockItemIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the session on each call rather than caching it. A missing or empty branch id sets the
    /// message and returns false so callers stop early.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var localSession = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = localSession.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lightweight id and name pairs used only to build the dropdown options.
    /// </summary>
    private sealed record BranchOption(Guid Id, string Name);
    private sealed record StockOption(Guid Id, string Name);
}
