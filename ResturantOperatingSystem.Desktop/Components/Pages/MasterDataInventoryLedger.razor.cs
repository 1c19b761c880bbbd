/*
 * Renders a branch's stock-movement history as a filterable table, reading inventory adjustments
 * and cached stock items for the branch held in the local session store. On first load it fills
 * the item dropdown, then the rows. The Filter button reloads rows using the current filter
 * fields. Reset clears those fields before reloading. Changing the dropdown or the date inputs
 * only updates fields, so nothing is queried until a button is pressed. Every load first re-reads
 * the session's branch; without one, the page shows a message and no rows.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Components.Pages
{
    /// <summary>
    /// The sequence numbers passed to the builder below let the renderer match frames between
    /// renders. Each one must stay constant and unique for its position in this method, so new
    /// markup needs new numbers rather than reused ones.
    /// </summary>
    [Route("/master-data/inventory/ledger")]
    public class MasterDataInventoryLedger : ComponentBase
    {
        /// <summary>
        /// Same pattern is used to format the date inputs' value and to parse their change events,
        /// so the two stay in step with the browser's datetime-local field including seconds.
        /// </summary>
        private const string DateInputFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Rebuilt by LoadLookupsAsync in name order, and read each render by
        /// StockItemDropdownOptions.
        /// </summary>
        private readonly List<LookupOption> _stockItems = [];
        /// <summary>
        /// Holds at most 500 rows, newest first. It is cleared when the branch is missing, so the
        /// table falls back to its empty-state row.
        /// </summary>
        private readonly List<LedgerRow> _rows = [];

        /// <summary>
        /// Overwritten by every EnsureBranchAsync call. Guid.Empty means no branch is active.
        /// </summary>
        private Guid _branchId;

        /// <summary>
        /// An empty string means all items. Any text that does not parse as a Guid also means all
        /// items, because LoadRowsAsync only adds the item filter when Guid.TryParse succeeds.
        /// </summary>
        private string _stockItemIdText = string.Empty;
        /// <summary>
        /// Despite the name, LoadRowsAsync treats these picker values as UTC. Null means no bound
        /// on that side.
        /// </summary>
        private DateTime? _fromLocal;
        private DateTime? _toLocal;
        /// <summary>
        /// Shown as an info alert whenever it is not blank. LoadRowsAsync clears it at the start of
        /// each load.
        /// </summary>
        private string _message = string.Empty;

        [Inject]
        private ILocalSessionStore SessionStore { get; set; } = default!;

        [Inject]
        private DesktopDbContext Db { get; set; } = default!;

        /// <summary>
        /// Builds a fresh list on every read, so each render gets a new Options instance.
        /// </summary>
        private List<InlineSelectOption> StockItemDropdownOptions
        {
            get
            {
                // The leading empty-value entry maps to an empty _stockItemIdText, which
                // LoadRowsAsync reads as no item filter.
                var list = new List<InlineSelectOption> { new(string.Empty, "-- all --") };
                list.AddRange(_stockItems.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name)));
                return list;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "desktop-module-card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
            builder.AddMarkupContent(4, "<div><h4 class=\"m-0\">Stock Ledger</h4>\n            <div class=\"text-muted\">Latest 500 transactions for the current branch.</div></div>\n        ");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex gap-2 flex-wrap");

            builder.OpenComponent<NavLink>(7);
            builder.AddComponentParameter(8, "class", "btn btn-outline-secondary");
            builder.AddComponentParameter(9, "href", "/master-data/inventory");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(11, "<i class=\"bi bi-boxes me-1\"></i>On-Hand")));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n            ");

            builder.OpenComponent<NavLink>(13);
            builder.AddComponentParameter(14, "class", "btn btn-outline-secondary");
            builder.AddComponentParameter(15, "href", "/master-data/inventory/transfer");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(17, "<i class=\"bi bi-boxes me-1\"></i>Transfer")));
            builder.CloseComponent();
            builder.AddMarkupContent(18, "\n            ");

            builder.OpenComponent<NavLink>(19);
            builder.AddComponentParameter(20, "class", "btn btn-outline-secondary");
            builder.AddComponentParameter(21, "href", "/master-data/inventory/adjustment");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(23, "<i class=\"bi bi-boxes me-1\"></i>Adjustment")));
            builder.CloseComponent();
            builder.AddMarkupContent(24, "\n            ");

            builder.OpenComponent<NavLink>(25);
            builder.AddComponentParameter(26, "class", "btn btn-outline-secondary");
            builder.AddComponentParameter(27, "href", "/master-data/inventory/wastage");
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(29, "<i class=\"bi bi-boxes me-1\"></i>Wastage")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // The alert appears only after EnsureBranchAsync has found no branch, since that is
            // the only place the message is set.
            if (!string.IsNullOrWhiteSpace(_message))
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "alert alert-info py-2");
                builder.AddContent(32, _message);
                builder.CloseElement();
            }

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "card mb-3");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "card-body");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "row g-3");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col-md-6");
            builder.AddMarkupContent(41, "<label class=\"form-label\">Stock Item</label>\n                    ");
            builder.OpenComponent<InlineSelect>(42);
            builder.AddComponentParameter(43, "SelectedValue", _stockItemIdText);
            builder.AddComponentParameter(44, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnStockItemChanged));
            builder.AddComponentParameter(45, "Options", StockItemDropdownOptions);
            builder.AddComponentParameter(46, "Placeholder", "-- all --");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-md-3");
            builder.AddMarkupContent(50, "<label class=\"form-label\">From (UTC)</label>\n                    ");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "class", "form-control");
            builder.AddAttribute(53, "type", "datetime-local");
            // Formats the nullable value with the invariant culture, so a null renders as an empty
            // input rather than a date.
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_fromLocal, DateInputFormat, CultureInfo.InvariantCulture));
            // The binder parses the browser's string into _fromLocal with the same format. It does
            // not reload rows; the Filter button does that.
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _fromLocal = value, _fromLocal, DateInputFormat, CultureInfo.InvariantCulture));
            // Marks the value attribute as owned by the browser's input, so a later render does
            // not write the old value back over what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                ");

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-md-3");
            builder.AddMarkupContent(59, "<label class=\"form-label\">To (UTC)</label>\n                    ");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "class", "form-control");
            builder.AddAttribute(62, "type", "datetime-local");
            builder.AddAttribute(63, "value", BindConverter.FormatValue(_toLocal, DateInputFormat, CultureInfo.InvariantCulture));
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _toLocal = value, _toLocal, DateInputFormat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "col-12 d-flex gap-2");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "btn btn-primary");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilterAsync));
            builder.AddMarkupContent(72, "<i class=\"bi bi-funnel me-1\"></i>Filter");
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                    ");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "type", "button");
            builder.AddAttribute(76, "class", "btn btn-outline-secondary");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilterAsync));
            builder.AddMarkupContent(78, "<i class=\"bi bi-x-circle me-1\"></i>Reset");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n\n    ");

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "card");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "table-responsive");
            builder.OpenElement(84, "table");
            builder.AddAttribute(85, "class", "table table-striped table-hover mb-0");
            builder.AddMarkupContent(86, "<thead class=\"table-light\"><tr><th>Date (UTC)</th>\n                        <th>Item</th>\n                        <th>Type</th>\n                        <th class=\"text-end\">Qty</th>\n                        <th class=\"text-end\">Unit Cost</th>\n                        <th>Notes</th></tr></thead>\n                ");
            builder.OpenElement(87, "tbody");

            // Covers both a missing branch and a filter that matches nothing.
            if (_rows.Count == 0)
            {
                builder.AddMarkupContent(88, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No ledger transactions found.</td></tr>");
            }
            else
            {
                foreach (var row in _rows)
                {
                    builder.OpenElement(89, "tr");

                    builder.OpenElement(90, "td");
                    // OccurredAtUtc comes straight from the stored CreatedUtc and is shown as is,
                    // without conversion to local time.
                    builder.AddContent(91, row.OccurredAtUtc.ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n                                ");

                    builder.OpenElement(93, "td");
                    builder.AddContent(94, row.StockItemName);
                    builder.CloseElement();
                    builder.AddMarkupContent(95, "\n                                ");

                    builder.OpenElement(96, "td");
                    builder.AddContent(97, row.Type);
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\n                                ");

                    builder.OpenElement(99, "td");
                    builder.AddAttribute(100, "class", "text-end");
                    // The format trims trailing zeros, so 2.5000 shows as 2.5 and 3 shows as 3.
                    builder.AddContent(101, row.Quantity.ToString("0.####"));
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "\n                                ");

                    builder.OpenElement(103, "td");
                    builder.AddAttribute(104, "class", "text-end");
                    // A missing unit cost renders as a dash.
                    builder.AddContent(105, row.UnitCost?.ToString("0.####") ?? "-");
                    builder.CloseElement();
                    builder.AddMarkupContent(106, "\n                                ");

                    builder.OpenElement(107, "td");
                    builder.AddContent(108, row.Notes);
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lookups load before rows so the dropdown has its options on first render. Each step
        /// checks the branch on its own.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadLookupsAsync();
            await LoadRowsAsync();
        }

        /// <summary>
        /// Leaves the existing options untouched when no branch is active, because it returns
        /// before clearing the list.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            if (!await EnsureBranchAsync())
                return;

            _stockItems.Clear();
            _stockItems.AddRange(await Db.StockItemsCache
                .AsNoTracking()
                .Where(x => x.BranchId == _branchId)
                .OrderBy(x => x.Name)
                .Select(x => new LookupOption(x.Id, x.Name))
                .ToListAsync());
        }

        private async Task ApplyFilterAsync() => await LoadRowsAsync();

        /// <summary>
        /// Clears all three filter fields before the query, so the table returns to every item and
        /// every date for the branch.
        /// </summary>
        private async Task ResetFilterAsync()
        {
            _stockItemIdText = string.Empty;
            _fromLocal = null;
            _toLocal = null;
            await LoadRowsAsync();
        }

        /// <summary>
        /// Runs a branch-scoped and optional item-scoped join in the database. It then applies the
        /// date bounds, newest-first order and the 500-row cap in memory. Because the cap comes
        /// after the date filter, a narrow date range still returns up to 500 matching rows rather
        /// than a slice of the overall latest 500.
        /// </summary>
        private async Task LoadRowsAsync()
        {
            // Cleared first so that a successful load removes an earlier "No active branch" alert,
            // while a failed branch check sets it again below.
            _message = string.Empty;
            if (!await EnsureBranchAsync())
            {
                _rows.Clear();
                return;
            }

            var query = Db.InventoryAdjustments
                .AsNoTracking()
                .Where(x => x.BranchId == _branchId);

            // When the dropdown is empty or the text is not a Guid, TryParse fails and the query
            // stays unfiltered by item.
            if (Guid.TryParse(_stockItemIdText, out var stockItemId))
                query = query.Where(x => x.StockItemId == stockItemId);

            // SQLite cannot compare DateTimeOffset values in a query, so the date bounds are applied
            // to the loaded rows below.
            DateTime? fromUtc = null;
            // Later comparisons against OccurredAtUtc convert these DateTime bounds to
            // DateTimeOffset. Marking them as UTC gives that conversion a zero offset instead of
            // the machine's zone.
            DateTime? toUtc = null;
            if (_fromLocal.HasValue)
            {
                // The picker value is read as UTC, as its label says, so a pick of 14:00 filters
                // from 14:00 UTC whatever the machine's zone.
                fromUtc = DateTime.SpecifyKind(_fromLocal.Value, DateTimeKind.Utc);
            }

            if (_toLocal.HasValue)
            {
                // The upper bound is inclusive to the second the picker holds. A To value of
                // 14:00:00 includes a movement at exactly 14:00:00 but not one at 14:00:30.
                toUtc = DateTime.SpecifyKind(_toLocal.Value, DateTimeKind.Utc);
            }

            // Limits the join to items of the same branch. Because the join is an inner join, an
            // adjustment whose item is not cached for this branch is left out of the ledger.
            var items = Db.StockItemsCache
                .AsNoTracking()
                .Where(x => x.BranchId == _branchId);

            var rows = await query
                .Join(items,
                    t => t.StockItemId,
                    s => s.Id,
                    (t, s) => new LedgerRow(
                        t.CreatedUtc,
                        s.Name,
                        t.Type,
                        t.Quantity,
                        t.UnitCost,
                        t.Notes ?? string.Empty))
                .ToListAsync();

            _rows.Clear();
            // Example: with 800 stored rows for the branch, 600 of them after From and none after
            // To, the 500 newest of those 600 are kept.
            _rows.AddRange(rows
                .Where(x => (!fromUtc.HasValue || x.OccurredAtUtc >= fromUtc.Value)
                    && (!toUtc.HasValue || x.OccurredAtUtc <= toUtc.Value))
                .OrderByDescending(x => x.OccurredAtUtc).Take(500));
        }

        /// <summary>
        /// Only records the choice; the next Filter click applies it.
        /// </summary>
        private Task OnStockItemChanged(string value)
        {
            // A null from the dropdown is stored as empty, which LoadRowsAsync treats as all
            // items.
            _stockItemIdText = value ?? string.Empty;
            return Task.CompletedTask;
        }

        private async Task<bool> EnsureBranchAsync()
        {
            // The session is read again on every call, so a branch switch made elsewhere takes
            // effect on the next load or filter.
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            // A session with no branch collapses to Guid.Empty, which the check below rejects.
            _branchId = session.BranchId ?? Guid.Empty;

            if (_branchId == Guid.Empty)
            {
                _message = "No active branch session.";
                return false;
            }

            return true;
        }

        private sealed record LookupOption(Guid Id, string Name);
        /// <summary>
        /// OccurredAtUtc is a DateTimeOffset because it comes from CreatedUtc. This is why the date
        /// bounds are compared in memory after loading rather than inside the database query.
        /// </summary>
        private sealed record LedgerRow(
            DateTimeOffset OccurredAtUtc,
            string StockItemName,
            string Type,
            decimal Quantity,
            decimal? UnitCost,
            string Notes);
    }
}
