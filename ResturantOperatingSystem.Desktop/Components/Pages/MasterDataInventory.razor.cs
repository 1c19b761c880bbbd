/*
 * Shows on-hand stock for the session's branch and lets the user create stock items, building its
 * markup by hand in BuildRenderTree. LoadAsync computes each row from cached stock items, the
 * signed sum of that item's inventory adjustments, and recipe lines joined to cached menu items,
 * then stores the results in _rows. Sorting and paging are applied to _rows at render time through
 * PagedRows, so sort and page changes need no reload. Creating an item saves it to the local
 * database, enqueues a sync entry, resets the form and reloads. Both loading and creating call
 * EnsureBranchAsync first, which sets the _branchId that the queries and the new entity use.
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
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Both routes render this same page, so links to either path reach it.
/// </summary>
[Route("/master-data/inventory")]
[Route("/inventory")]
public class MasterDataInventory : ComponentBase
{
    [Inject]
    private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject]
    private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Holds one row per stock item of the branch, in name order from the query; LoadAsync clears
    /// and refills it, and display order comes from ApplySort.
    /// </summary>
    private readonly List<InventoryOnHandRow> _rows = [];
    /// <summary>
    /// Options are the enum's names, so any selected value parses back in CreateStockItemAsync with
    /// Enum.TryParse.
    /// </summary>
    private readonly List<string> _uomOptions = Enum.GetNames<UnitOfMeasure>().ToList();
    private string _message = string.Empty;
    private string _createStockName = string.Empty;
    private string _createStockCode = string.Empty;
    /// <summary>
    /// CreateStockItemAsync resets the form to this same default after a successful create.
    /// </summary>
    private string _createStockUom = UnitOfMeasure.Piece.ToString();
    private bool _createStockActive = true;
    /// <summary>
    /// Must match one of the keys handled in ApplySort; any other value falls back to ascending
    /// name order.
    /// </summary>
    private string _sortKey = "name";
    /// <summary>
    /// One-based page index, kept within 1..TotalPages by PrevPage, NextPage and the clamp at the
    /// end of LoadAsync.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 25;

    private List<InlineSelectOption> UomDropdownOptions =>
        _uomOptions.Select(x => new InlineSelectOption(x, x)).ToList();

    /// <summary>
    /// Counts across all rows, not only the visible page, so the reminder banner reflects the whole
    /// branch.
    /// </summary>
    private List<InventoryOnHandRow> ProblemRows => _rows.Where(x => x.IsProblemStock).ToList();

    /// <summary>
    /// Never below 1, so an empty list still reports page 1 of 1; for example 51 rows at size 25
    /// gives Ceiling(2.04) = 3 pages.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_rows.Count / (double)_pageSize));
    /// <summary>
    /// Re-sorts the full list on every read; for page 2 at size 25 it skips the first 25 sorted
    /// rows and takes the next 25.
    /// </summary>
    private List<InventoryOnHandRow> PagedRows => ApplySort(_rows)
        .Skip((_page - 1) * _pageSize)
        .Take(_pageSize)
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders; each
    /// helper below uses its own number range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card inventory-onhand-page");

        RenderToolbar(builder);

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "alert alert-info py-2");
            builder.AddContent(38, _message);
            builder.CloseElement();
        }

        if (_showAddStockPanel)
        {
            RenderCreatePanel(builder);
        }

        // Read once per render because ProblemRows builds a new list on each access.
        var problemCount = ProblemRows.Count;
        if (problemCount > 0)
        {
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "alert alert-warning d-flex flex-wrap align-items-center justify-content-between gap-2");
            builder.OpenElement(111, "div");
            builder.AddMarkupContent(112, "<strong>Stock reminder:</strong> ");
            builder.AddContent(113, problemCount);
            builder.AddContent(114, " item(s) need attention (reorder or production shortage).");
            builder.CloseElement();
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "badge bg-dark");
            builder.AddContent(118, problemCount);
            builder.AddContent(119, " alerts");
            builder.CloseElement();
            builder.CloseElement();
        }

        RenderTable(builder);

        // The page-size selector sits inside the pagination bar, so it only appears when the rows
        // span more than one page.
        if (TotalPages > 1)
        {
            RenderPagination(builder);
        }

        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<h2 class=\"m-0\">Inventory On-Hand</h2>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex gap-2 flex-wrap");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-primary");
        // The panel's Close button uses the same handler, so both controls flip one shared flag.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAddStockPanel));
        builder.AddMarkupContent(11, "<i class=\"bi bi-plus-circle me-1\"></i>Add Stock Item");
        builder.CloseElement();

        AddNavButton(builder, 13, "/master-data/inventory/transfer", "Transfer");
        AddNavButton(builder, 19, "/master-data/inventory/adjustment", "Adjustment");
        AddNavButton(builder, 25, "/master-data/inventory/wastage", "Wastage");
        AddNavButton(builder, 31, "/master-data/inventory/ledger", "Ledger");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses four consecutive sequence numbers starting at sequence; callers space their calls six
    /// apart so the ranges never overlap.
    /// </summary>
    private static void AddNavButton(RenderTreeBuilder builder, int sequence, string href, string text)
    {
        builder.OpenComponent<NavLink>(sequence);
        builder.AddComponentParameter(sequence + 1, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(sequence + 2, "href", href);
        // The child fragment has its own builder, so its sequence 0 does not clash with the outer
        // numbers.
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(child =>
            child.AddMarkupContent(0, $"<i class=\"bi bi-boxes me-1\"></i>{text}")));
        builder.CloseComponent();
    }

    private void RenderCreatePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card mb-3");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card-header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(43, "<h6 class=\"m-0\">Create Stock Item</h6>");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(46, "type", "button");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAddStockPanel));
        builder.AddContent(48, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card-body");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "row g-3");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col-md-4");
        builder.AddMarkupContent(56, "<label class=\"form-label\">Name</label>");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "class", "form-control");
        builder.AddAttribute(59, "value", _createStockName);
        // The binder writes the field on the change event, and SetUpdatesAttributeName tells
        // Blazor that the event updates value.
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => _createStockName = value, _createStockName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "col-md-2");
        builder.AddMarkupContent(64, "<label class=\"form-label\">Code</label>");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "class", "form-control");
        builder.AddAttribute(67, "value", _createStockCode);
        builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, value => _createStockCode = value, _createStockCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "col-md-2");
        builder.AddMarkupContent(72, "<label class=\"form-label\">UOM</label>");
        // Changes go through OnCreateStockUomChanged, which ignores blank selections, so the field
        // keeps a parseable enum name.
        builder.OpenComponent<InlineSelect>(73);
        builder.AddComponentParameter(74, "SelectedValue", _createStockUom);
        builder.AddComponentParameter(75, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnCreateStockUomChanged));
        builder.AddComponentParameter(76, "Options", UomDropdownOptions);
        builder.AddComponentParameter(77, "Placeholder", "Select UOM");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "col-md-2");
        builder.AddMarkupContent(81, "<label class=\"form-label\">Reorder</label>");
        builder.OpenElement(82, "input");
        builder.AddAttribute(83, "class", "form-control");
        builder.AddAttribute(84, "type", "number");
        builder.AddAttribute(85, "step", "0.0001");
        // Invariant culture keeps the decimal point as '.', whatever the machine locale is; the
        // 0.0001 step matches the four decimals the table displays.
        builder.AddAttribute(86, "value", BindConverter.FormatValue(_createStockReorderLevel, CultureInfo.InvariantCulture));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => _createStockReorderLevel = value, _createStockReorderLevel, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "col-md-2 d-flex align-items-end");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "form-check");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "id", "createStockActive");
        builder.AddAttribute(95, "type", "checkbox");
        builder.AddAttribute(96, "class", "form-check-input");
        builder.AddAttribute(97, "checked", _createStockActive);
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => _createStockActive = value, _createStockActive));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(100, "<label class=\"form-check-label\" for=\"createStockActive\">Active</label>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "mt-3");
        builder.OpenElement(104, "button");
        builder.AddAttribute(105, "type", "button");
        builder.AddAttribute(106, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateStockItemAsync));
        builder.AddMarkupContent(108, "<i class=\"bi bi-plus-circle me-1\"></i>Create");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence+6; the callers in RenderTable space their calls eight apart.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, int sequence, string key, string label)
    {
        builder.OpenElement(sequence, "th");
        builder.OpenElement(sequence + 1, "button");
        builder.AddAttribute(sequence + 2, "class", "btn btn-link p-0 text-reset text-decoration-none");
        // The lambda captures key, so each header toggles its own sort column.
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort(key)));
        builder.AddContent(sequence + 4, label + " ");
        builder.OpenElement(sequence + 5, "i");
        builder.AddAttribute(sequence + 6, "class", SortIcon(key));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "card");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "table-responsive");
        builder.OpenElement(124, "table");
        builder.AddAttribute(125, "class", "table table-striped table-hover mb-0 inventory-onhand-table");

        builder.OpenElement(126, "thead");
        builder.AddAttribute(127, "class", "table-light");
        builder.OpenElement(128, "tr");
        RenderSortHeader(builder, 129, "name", "Item");
        RenderSortHeader(builder, 137, "uom", "UOM");
        RenderSortHeader(builder, 145, "onhand", "On-Hand");
        RenderSortHeader(builder, 153, "reorder", "Reorder");
        // Deficit has no sort key, so it is a plain header.
        builder.AddMarkupContent(161, "<th>Deficit</th>");
        RenderSortHeader(builder, 162, "status", "Status");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(170, "tbody");
        // Read once, because PagedRows sorts and pages again on every access.
        var rows = PagedRows;
        if (rows.Count == 0)
        {
            // colspan 6 matches the six header columns.
            builder.AddMarkupContent(171, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No stock items found.</td></tr>");
        }
        else
        {
            foreach (var row in rows)
            {
                builder.OpenElement(172, "tr");
                // Inactive rows are never highlighted, since IsProblemStock requires IsActive.
                builder.AddAttribute(173, "class", row.IsProblemStock ? "table-warning inventory-problem-row" : string.Empty);
                builder.AddAttribute(174, "title", row.TooltipReasons);

                builder.OpenElement(175, "td");
                builder.AddContent(176, row.Name);
                builder.CloseElement();

                builder.OpenElement(178, "td");
                builder.AddContent(179, row.Uom);
                builder.CloseElement();

                builder.OpenElement(181, "td");
                // "0.####" shows up to four decimals and drops trailing zeros, so 12.5000 displays
                // as "12.5".
                builder.AddContent(182, row.OnHandQuantity.ToString("0.####"));
                builder.CloseElement();

                builder.OpenElement(184, "td");
                // A null reorder level displays as "-".
                builder.AddContent(185, row.ReorderLevel?.ToString("0.####") ?? "-");
                builder.CloseElement();

                builder.OpenElement(187, "td");
                // A row that is short for production but not low has DeficitQuantity 0, so it
                // shows, for example, "0 Piece".
                builder.AddContent(188, row.IsProblemStock ? $"{row.DeficitQuantity:0.####} {row.Uom}" : "-");
                builder.CloseElement();

                builder.OpenElement(190, "td");
                // Badge precedence is Inactive, then Short, then Low, then OK, the same order
                // LoadAsync uses for the status label and StatusRank uses for sorting.
                if (!row.IsActive)
                {
                    builder.AddMarkupContent(191, "<span class=\"badge bg-secondary\">Inactive</span>");
                }
                else if (row.IsProductionShortage)
                {
                    builder.OpenElement(192, "span");
                    builder.AddAttribute(193, "class", "badge bg-danger");
                    builder.AddAttribute(194, "title", row.TooltipReasons);
                    builder.AddContent(195, "Short");
                    builder.CloseElement();
                }
                else if (row.IsLowStock)
                {
                    builder.OpenElement(196, "span");
                    builder.AddAttribute(197, "class", "badge bg-warning text-dark");
                    builder.AddAttribute(198, "title", row.TooltipReasons);
                    builder.AddContent(199, "Low");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(200, "<span class=\"badge bg-success\">OK</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPagination(RenderTreeBuilder builder)
    {
        builder.OpenElement(201, "nav");
        builder.AddAttribute(202, "class", "orders-pagination mt-3 d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddAttribute(203, "aria-label", "Inventory on-hand pagination");

        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "text-muted small");
        builder.AddContent(208, "Page ");
        builder.AddContent(209, _page);
        builder.AddContent(210, " of ");
        builder.AddContent(211, TotalPages);
        builder.AddContent(212, " (");
        builder.AddContent(213, _rows.Count);
        builder.AddContent(214, " total)");
        builder.CloseElement();
        builder.AddMarkupContent(216, "<label for=\"onHandPageSize\" class=\"small text-muted mb-0\">Page size</label>");
        builder.OpenComponent<InlineSelect>(217);
        builder.AddComponentParameter(218, "SelectedValue", _pageSize.ToString());
        builder.AddComponentParameter(219, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnPageSizeValueChanged));
        builder.AddComponentParameter(220, "Options", PageSizeOptions);
        builder.AddComponentParameter(221, "ContainerClass", "page-size-inline");
        builder.AddComponentParameter(222, "Placeholder", "25");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "btn-group");
        builder.AddAttribute(226, "role", "group");
        builder.OpenElement(227, "button");
        builder.AddAttribute(228, "class", "btn btn-outline-secondary");
        // A false value makes Blazor omit the disabled attribute, so the button is enabled.
        builder.AddAttribute(229, "disabled", _page <= 1);
        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
        builder.AddMarkupContent(231, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Previous");
        builder.CloseElement();
        builder.OpenElement(233, "button");
        builder.AddAttribute(234, "class", "btn btn-outline-secondary");
        builder.AddAttribute(235, "disabled", _page >= TotalPages);
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddMarkupContent(237, "Next<i class=\"bi bi-arrow-right-circle ms-1\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Rows are first built here; after this, only CreateStockItemAsync triggers a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Checks in order: branch, name, then unit of measure. Each failure sets _message and returns
    /// before anything is written.
    /// </summary>
    private async Task CreateStockItemAsync()
    {
        _message = string.Empty;

        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_createStockName))
        {
            _message = "Stock item name is required.";
            return;
        }

        // Parsed case-insensitively; the stored Uom is the enum's canonical name produced by
        // parsedUom.ToString().
        if (!Enum.TryParse<UnitOfMeasure>(_createStockUom, ignoreCase: true, out var parsedUom))
        {
            _message = "Invalid unit of measure.";
            return;
        }

        // The same generated id goes into the local entity and the sync payload, so both refer to
        // one stock item.
        var stockId = Guid.NewGuid();
        Db.StockItemsCache.Add(new Infrastructure.Persistence.Entities.StockItemCacheEntity
        {
            Id = stockId,
            BranchId = _branchId,
            Name = _createStockName.Trim(),
            Code = string.IsNullOrWhiteSpace(_createStockCode) ? null : _createStockCode.Trim(),
            Uom = parsedUom.ToString(),
            ReorderLevel = _createStockReorderLevel,
            IsActive = _createStockActive
        });

        // The local save happens before the enqueue, so the queued item describes a row already
        // stored in the cache.
        await Db.SaveChangesAsync();

        // The payload has no BranchId; the branch is passed to SyncQueueFactory.Create separately.
        var payload = JsonSerializer.Serialize(new
        {
            Id = stockId,
            Name = _createStockName.Trim(),
            Code = string.IsNullOrWhiteSpace(_createStockCode) ? null : _createStockCode.Trim(),
            Uom = parsedUom.ToString(),
            ReorderLevel = _createStockReorderLevel,
            IsActive = _createStockActive
        });

        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "inventory", "stock_item", stockId, "stock_item_create", payload));
        // Resets the form to its initial defaults and closes the panel once the item is stored and
        // queued.
        _createStockName = string.Empty;
        _createStockCode = string.Empty;
        _createStockUom = UnitOfMeasure.Piece.ToString();
        _createStockReorderLevel = null;
        _createStockActive = true;
        _showAddStockPanel = false;
        // The success message is set after the reload because LoadAsync clears _message at its
        // start.
        await LoadAsync();
        _message = "Stock item created locally and queued for sync.";
    }

    private void ToggleAddStockPanel()
    {
        _showAddStockPanel = !_showAddStockPanel;
    }

    /// <summary>
    /// A blank value is ignored, so the previous unit stays selected.
    /// </summary>
    private Task OnCreateStockUomChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _createStockUom = value;
        }

        return Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        _message = string.Empty;

        if (!await EnsureBranchAsync())
        {
            // Rows are cleared so data from an earlier branch is not shown when no session exists.
            _rows.Clear();
            return;
        }

        // Every stock item of the branch is loaded, active or not; paging happens later, in
        // memory.
        var stocks = await Db.StockItemsCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .OrderBy(x => x.Name)
            .ToListAsync();

        var stockIds = stocks.Select(x => x.Id).ToList();
        Dictionary<Guid, decimal> onHandByStock;
        // With no stock items there is nothing to sum, so the adjustment query is skipped.
        if (stockIds.Count == 0)
        {
            onHandByStock = [];
        }
        else
        {
            // On-hand is the sum of all adjustment quantities for an item; for example +10 and -3
            // give 7. Items with no adjustments get 0 through GetValueOrDefault below.
            var adjustments = await Db.InventoryAdjustments
                .AsNoTracking()
                .Where(x => x.BranchId == _branchId && stockIds.Contains(x.StockItemId))
                .ToListAsync();

            onHandByStock = adjustments
                .GroupBy(x => x.StockItemId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        }

        // An inner join keeps only recipe lines whose menu item is in the branch's menu cache, and
        // carries the menu name along for the shortage text.
        var recipeByMenu = await Db.RecipeLinesCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .Join(
                Db.MenuItemsCache.AsNoTracking().Where(x => x.BranchId == _branchId),
                line => line.MenuItemId,
                menu => menu.Id,
                (line, menu) => new { line.StockItemId, line.Quantity, MenuItemName = menu.Name })
            .ToListAsync();

        var recipeLinesByStock = recipeByMenu
            .GroupBy(x => x.StockItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        _rows.Clear();
        foreach (var stock in stocks)
        {
            var onHand = onHandByStock.GetValueOrDefault(stock.Id);
            // Equal counts as low; with reorder level 5 and on-hand 5 the item is low with a
            // deficit of 0.
            var isLow = stock.ReorderLevel.HasValue && onHand <= stock.ReorderLevel.Value;
            // With reorder level 5 and on-hand 2 the deficit is 3; Max keeps it from going
            // negative.
            var deficitQty = isLow && stock.ReorderLevel.HasValue
                ? Math.Max(0m, stock.ReorderLevel.Value - onHand)
                : 0m;

            // An item is short for a menu item when on-hand is less than one recipe line's
            // quantity; on-hand 0.2 against a line needing 0.25 is short. Lines with zero or
            // negative quantity are skipped, and names are de-duplicated case-insensitively and
            // sorted.
            var shortages = (recipeLinesByStock.GetValueOrDefault(stock.Id) ?? [])
                .Where(x => x.Quantity > 0m && onHand < x.Quantity)
                .Select(x => x.MenuItemName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();

            var productionShortage = shortages.Count > 0;

            var reasons = new List<string>();
            if (isLow)
            {
                reasons.Add("Below reorder level");
            }

            reasons.AddRange(shortages.Select(x => $"Short for {x}"));

            // An inactive item is labelled Inactive even if it is low or short, and a production
            // shortage outranks low stock.
            var status = stock.IsActive
                ? (productionShortage ? "Short" : isLow ? "Low" : "OK")
                : "Inactive";

            _rows.Add(new InventoryOnHandRow(
                stock.Id,
                stock.Name,
                stock.Uom,
                onHand,
                stock.ReorderLevel,
                deficitQty,
                stock.IsActive,
                isLow,
                productionShortage,
                status,
                string.Join(", ", reasons)));
        }

        // Clamps the page when the row count shrinks; for example page 3 with 30 rows at size 25
        // becomes page 2.
        if (_page > TotalPages)
        {
            _page = TotalPages;
        }
    }

    /// <summary>
    /// Unsorted columns show the neutral two-way arrow; the active column shows its direction.
    /// </summary>
    private string SortIcon(string key)
    {
        if (_sortKey != key)
        {
            return "bi bi-arrow-down-up";
        }

        return _sortDesc ? "bi bi-sort-down" : "bi bi-sort-up";
    }

    /// <summary>
    /// Every key except name breaks ties by name, so rows with equal values keep a stable
    /// alphabetical order.
    /// </summary>
    private IEnumerable<InventoryOnHandRow> ApplySort(IEnumerable<InventoryOnHandRow> rows)
    {
        // Ascending order puts inactive items first, then shortages, then low stock, then OK.
        static int StatusRank(InventoryOnHandRow row)
        {
            if (!row.IsActive)
            {
                return 0;
            }

            if (row.IsProductionShortage)
            {
                return 1;
            }

            if (row.IsLowStock)
            {
                return 2;
            }

            return 3;
        }

        // For reorder, a null level maps to MaxValue when ascending and MinValue when descending,
        // so items without a level sort last either way.
        return _sortKey switch
        {
            "name" => _sortDesc ? rows.OrderByDescending(x => x.Name).ThenBy(x => x.Name) : rows.OrderBy(x => x.Name).ThenBy(x => x.Name),
            "uom" => _sortDesc ? rows.OrderByDescending(x => x.Uom).ThenBy(x => x.Name) : rows.OrderBy(x => x.Uom).ThenBy(x => x.Name),
            "onhand" => _sortDesc ? rows.OrderByDescending(x => x.OnHandQuantity).ThenBy(x => x.Name) : rows.OrderBy(x => x.OnHandQuantity).ThenBy(x => x.Name),
            "reorder" => _sortDesc ? rows.OrderByDescending(x => x.ReorderLevel ?? decimal.MinValue).ThenBy(x => x.Name) : rows.OrderBy(x => x.ReorderLevel ?? decimal.MaxValue).ThenBy(x => x.Name),
            "status" => _sortDesc ? rows.OrderByDescending(StatusRank).ThenBy(x => x.Name) : rows.OrderBy(StatusRank).ThenBy(x => x.Name),
            _ => rows.OrderBy(x => x.Name)
        };
    }

    /// <summary>
    /// Only 25, 50 or 100 are accepted; any other value, or text that does not parse, leaves the
    /// page size unchanged.
    /// </summary>
    private Task OnPageSizeChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var size) && size is 25 or 50 or 100)
        {
            _pageSize = size;
            _page = 1;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Option values must stay in the set that the page-size handlers accept, or a selection is
    /// ignored.
    /// </summary>
    private static readonly List<InlineSelectOption> PageSizeOptions =
    [
        new("25", "25"),
        new("50", "50"),
        new("100", "100")
    ];

    /// <summary>
    /// Resets to page 1 because the old page number can exceed the new page count.
    /// </summary>
    private Task OnPageSizeValueChanged(string value)
    {
        if (int.TryParse(value, out var size) && size is 25 or 50 or 100)
        {
            _pageSize = size;
            _page = 1;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing on the first page, so the page never drops below 1.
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
    /// Does nothing on the last page, so the page never exceeds TotalPages.
    /// </summary>
    private Task NextPage()
    {
        if (_page < TotalPages)
        {
            _page++;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A session without a branch id is treated as no active branch; the method then sets the
    /// message and returns false, and the caller stops.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync();
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clicking the active column flips its direction; a new column always starts ascending. Either
    /// way the view returns to page 1.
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
            _sortDesc = false;
        }

        _page = 1;
    }

    /// <summary>
    /// An immutable snapshot of one item's computed figures; StatusLabel holds the same text that
    /// the status badges show.
    /// </summary>
    private sealed record InventoryOnHandRow(
        Guid StockItemId,
        string Name,
        string Uom,
        decimal OnHandQuantity,
        decimal? ReorderLevel,
        decimal DeficitQuantity,
        bool IsActive,
        bool IsLowStock,
        bool IsProductionShortage,
        string StatusLabel,
        string TooltipReasons)
    {
        /// <summary>
        /// Inactive items never count as problems, so they are neither highlighted nor counted in
        /// the reminder banner.
        /// </summary>
        public bool IsProblemStock => IsActive && (IsLowStock || IsProductionShortage);
    }

    /// <summary>
    /// Set by EnsureBranchAsync on each load and create, and read by the queries and the new
    /// entity.
    /// </summary>
    private Guid _branchId;
    /// <summary>
    /// Toggled by both the Add Stock Item and Close buttons; cleared after a successful create.
    /// </summary>
    private bool _showAddStockPanel;
    /// <summary>
    /// Null means no reorder level, which LoadAsync treats as never low.
    /// </summary>
    private decimal? _createStockReorderLevel;
    /// <summary>
    /// False means ascending; ToggleSort resets it whenever the sort column changes.
    /// </summary>
    private bool _sortDesc;
}
