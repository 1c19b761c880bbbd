/*
 * Shows the goods received notes for the current session's branch as a table read from the local
 * EF Core cache, sorted and paged in memory. The full branch list is loaded into `_rows` once on
 * initialisation and again whenever the sync status store raises its change event. Each render
 * sorts and slices that list using the current sort key, direction, page and page size. The shared
 * database context is guarded by `_dbGate` so a sync reload and the first load never overlap on
 * it. Dispose removes the event handler added during initialisation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using System.ComponentModel.DataAnnotations;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/master-data/goods-received")]
public class MasterDataGoodsReceived : ComponentBase, IDisposable
{
    /// <summary>
    /// Subscribed to in `OnInitializedAsync` and unsubscribed in `Dispose`; its event may fire on
    /// any thread, so the handler goes through `InvokeAsync`.
    /// </summary>
    [Inject] private ISyncStatusStore SyncStatusStore { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    /// <summary>
    /// EF Core contexts do not support concurrent operations, which is why every query here runs
    /// inside `_dbGate`.
    /// </summary>
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Holds every note for the branch, unsorted; sorting and paging happen per render in
    /// `PagedRows`, so this list is never reordered.
    /// </summary>
    private readonly List<GoodsReceivedRow> _rows = new();
    private Guid _branchId;
    private string _message = string.Empty;
    private bool _hasError;
    /// <summary>
    /// Defaults match `ToggleSort`: the "received" column starts descending, so newest notes show
    /// first.
    /// </summary>
    private string _sortKey = "received";
    private bool _sortDesc = true;
    /// <summary>
    /// One-based page index, kept within 1..TotalPages by the paging handlers and by the clamp
    /// after each load.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 25;
    /// <summary>
    /// Set before awaiting the gate, so events arriving while a reload waits or runs return early;
    /// those events are dropped rather than queued.
    /// </summary>
    private bool _isReloadingFromSync;
    /// <summary>
    /// Held by the first load and each sync reload, so that neither starts on the shared database
    /// context while the other is awaiting it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Values here must match the 25/50/100 check in the page-size handlers, or a selection would
    /// be silently ignored.
    /// </summary>
    private static readonly List<InlineSelectOption> PageSizeOptions =
    [
        new("25", "25"),
        new("50", "50"),
        new("100", "100")
    ];

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames across renders; every
    /// table row reuses 27–34 inside the loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card goods-received-index");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<h2 class=\"m-0\">Goods Received Notes (GRN)</h2>");
        builder.OpenComponent<NavLink>(5);
        builder.AddComponentParameter(6, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(7, "href", "/master-data/purchase-orders");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(9, "<i class=\"bi bi-box-arrow-up-right me-1\"></i>Open POs")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", $"alert {(_hasError ? "alert-danger" : "alert-info")} py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "table-responsive");
        builder.OpenElement(17, "table");
        builder.AddAttribute(18, "class", "table table-striped table-hover mb-0 align-middle");

        builder.OpenElement(19, "thead");
        builder.AddAttribute(20, "class", "table-light");
        builder.OpenElement(21, "tr");
        AddSortableHeader(builder, 22, "grn", "GRN # ");
        AddSortableHeader(builder, 23, "supplier", "Supplier ");
        AddSortableHeader(builder, 24, "received", "Received (UTC) ");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "tbody");
        // Read once per render because each access to `PagedRows` re-sorts the whole list.
        var pagedRows = PagedRows;
        if (pagedRows.Count == 0)
        {
            // The colspan of 3 must stay equal to the number of sortable headers above.
            builder.AddMarkupContent(26, "<tr><td colspan=\"3\" class=\"text-center text-muted py-4\">No goods received notes found.</td></tr>");
        }
        else
        {
            foreach (var row in pagedRows)
            {
                builder.OpenElement(27, "tr");
                builder.OpenElement(28, "td");
                builder.OpenElement(29, "code");
                builder.AddContent(30, row.GrnNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(31, "td");
                builder.AddContent(32, row.SupplierName);
                builder.CloseElement();
                builder.OpenElement(33, "td");
                // For a DateTimeOffset the "u" format converts to UTC and prints as "yyyy-MM-dd
                // HH:mm:ssZ".
                builder.AddContent(34, row.ReceivedAtUtc.ToString("u"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With one page or fewer the whole bar is omitted, including the page-size selector.
        if (TotalPages > 1)
        {
            builder.OpenElement(35, "nav");
            builder.AddAttribute(36, "class", "orders-pagination mt-3 d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddAttribute(37, "aria-label", "Goods received notes pagination");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "text-muted small");
            builder.AddContent(42, $"Page {_page} of {TotalPages} ({_rows.Count} total)");
            builder.CloseElement();
            builder.AddMarkupContent(43, "<label for=\"goodsReceivedPageSize\" class=\"small text-muted mb-0\">Page size</label>");
            builder.OpenComponent<InlineSelect>(44);
            builder.AddComponentParameter(45, "SelectedValue", _pageSize.ToString());
            builder.AddComponentParameter(46, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnPageSizeValueChanged));
            builder.AddComponentParameter(47, "Options", PageSizeOptions);
            builder.AddComponentParameter(48, "ContainerClass", "page-size-inline");
            builder.AddComponentParameter(49, "Placeholder", "25");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "btn-group");
            builder.AddAttribute(52, "role", "group");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn btn-outline-secondary");
            // Blazor omits a boolean attribute set to false, so the button is only disabled on
            // page 1.
            builder.AddAttribute(55, "disabled", _page <= 1);
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
            builder.AddMarkupContent(57, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Previous");
            builder.CloseElement();
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "btn btn-outline-secondary");
            builder.AddAttribute(60, "disabled", _page >= TotalPages);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddMarkupContent(62, "Next<i class=\"bi bi-arrow-right-circle ms-1\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives each header its own sequence space, so the three calls can reuse 0–6
    /// without colliding; the lambda captures `key` per header.
    /// </summary>
    private void AddSortableHeader(RenderTreeBuilder builder, int sequence, string key, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "class", "btn btn-link p-0 text-reset text-decoration-none");
        // An EventCallback re-renders the component after the handler, so `ToggleSort` needs no
        // `StateHasChanged`.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort(key)));
        builder.AddContent(4, label);
        builder.OpenElement(5, "i");
        builder.AddAttribute(6, "class", SortIcon(key));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load, so a sync event raised during it waits on `_dbGate`
        // instead of sharing the context.
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        await _dbGate.RunAsync(LoadAsync);
    }

    private void OnSyncStatusChanged()
    {
        // The task is discarded, so an exception from `LoadAsync` is not observed by the caller
        // that raised the event.
        _ = InvokeAsync(async () =>
        {
            if (_isReloadingFromSync)
            {
                return;
            }

            _isReloadingFromSync = true;
            await _dbGate.WaitAsync();
            try
            {
                await LoadAsync();
                // Needed because this runs outside a UI event handler, which would otherwise
                // trigger the render.
                StateHasChanged();
            }
            finally
            {
                _dbGate.Release();
                _isReloadingFromSync = false;
            }
        });
    }

    private async Task LoadAsync()
    {
        // Clears any earlier error so a successful reload hides it.
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            // Rows are cleared so data from an earlier branch is not left on screen when the
            // session has none.
            _rows.Clear();
            return;
        }

        // Filtering and projection run in the database; no-tracking keeps these read-only rows out
        // of the context's change tracker across repeated reloads.
        var grns = await Db.GoodsReceivedNotesCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .Select(x => new GoodsReceivedRow(
                x.Id,
                x.GrnNumber,
                x.SupplierName,
                x.ReceivedAtUtc))
            .ToListAsync();

        _rows.Clear();
        _rows.AddRange(grns);
        // Keeps the page valid when the list shrinks: on page 3 at size 25, a reload returning 30
        // rows gives TotalPages 2, so the page becomes 2.
        if (_page > TotalPages)
        {
            _page = TotalPages;
        }
    }

    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        // A session without a branch id is treated the same as an empty id.
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            _hasError = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clicking the active column flips direction; a new column starts descending only for
    /// "received" and ascending otherwise. Either way the view returns to page 1.
    /// </summary>
    private void ToggleSort(string key)
    {
        if (_sortKey == key)
        {
            _sortDesc = !_sortDesc;
        }
        else
        {
            _sortKey = key;
            _sortDesc = key == "received";
        }

        _page = 1;
    }

    private string SortIcon(string key)
        => _sortKey == key
            ? (_sortDesc ? "bi bi-sort-down" : "bi bi-sort-up")
            : "bi bi-arrow-down-up";

    /// <summary>
    /// Any key other than "grn" or "supplier" sorts by received time. Supplier ties always list the
    /// newest note first, whatever the supplier direction.
    /// </summary>
    private IEnumerable<GoodsReceivedRow> ApplySort(IEnumerable<GoodsReceivedRow> rows)
    {
        return _sortKey switch
        {
            "grn" => _sortDesc ? rows.OrderByDescending(x => x.GrnNumber) : rows.OrderBy(x => x.GrnNumber),
            "supplier" => _sortDesc ? rows.OrderByDescending(x => x.SupplierName).ThenByDescending(x => x.ReceivedAtUtc) : rows.OrderBy(x => x.SupplierName).ThenByDescending(x => x.ReceivedAtUtc),
            _ => _sortDesc ? rows.OrderByDescending(x => x.ReceivedAtUtc) : rows.OrderBy(x => x.ReceivedAtUtc)
        };
    }

    /// <summary>
    /// Never below 1, so paging math works on an empty list: 0 rows gives 1 page, and 51 rows at
    /// size 25 gives ceil(2.04) = 3.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_rows.Count / (double)_pageSize));
    /// <summary>
    /// Page 2 at size 25 skips the first 25 sorted rows and takes the next 25.
    /// </summary>
    private List<GoodsReceivedRow> PagedRows => ApplySort(_rows).Skip((_page - 1) * _pageSize).Take(_pageSize).ToList();

    /// <summary>
    /// Takes a raw change event; any value other than 25, 50 or 100 leaves size and page untouched.
    /// </summary>
    private Task OnPageSizeChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var parsed) && parsed is 25 or 50 or 100)
        {
            _pageSize = parsed;
            _page = 1;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handler wired to the InlineSelect; a size change resets to page 1, since the old page number
    /// may no longer exist.
    /// </summary>
    private Task OnPageSizeValueChanged(string value)
    {
        if (int.TryParse(value, out var parsed) && parsed is 25 or 50 or 100)
        {
            _pageSize = parsed;
            _page = 1;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Guards page 1 even though the button is disabled there.
    /// </summary>
    private Task PrevPage()
    {
        if (_page > 1)
        {
            _page--;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Compares with the current `TotalPages`, so the page cannot move past the last one.
    /// </summary>
    private Task NextPage()
    {
        if (_page < TotalPages)
        {
            _page++;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Without this, the store would keep calling into a disposed component and hold it in
        // memory.
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
    }

    /// <summary>
    /// Row projection from the cache; `Id` is carried along but not rendered.
    /// </summary>
    private sealed record GoodsReceivedRow(Guid Id, string GrnNumber, string SupplierName, DateTimeOffset ReceivedAtUtc);
}
