/*
 * Renders and edits the current branch's local menu cache as a Blazor page: a form for new items,
 * three counters, and a table of cached items with inline price editing and an activate/deactivate
 * button per row. Each change follows the same path: it reads the branch from the session store,
 * writes the row through the EF Core context, saves, and then hands a JSON change record to the
 * sync queue through EnqueueMenuChangeAsync. Finally it calls LoadAsync to rebuild the rows and
 * counters. The branch id in _branchId is shared state that is refreshed from the session before
 * every query. LoadAsync runs once on initialization and again after every change or cache
 * refresh.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Components.Pages
{
    [Route("/menu")]
    [Route("/master-data/menu-items")]
    public partial class Menu : ComponentBase
    {
        /// <summary>
        /// The sync queue receives one entry per saved change, and the session store supplies the
        /// branch that every query and queue entry is scoped to.
        /// </summary>
        [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
        [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
        /// <summary>
        /// The menu service is only used by RefreshAsync, which calls it before LoadAsync re-reads
        /// the local tables.
        /// </summary>
        [Inject] private IMenuCacheService MenuService { get; set; } = default!;
        /// <summary>
        /// The page reads and writes the cache tables directly through this context, so the
        /// SaveChangesAsync calls below are what persist each edit.
        /// </summary>
        [Inject] private DesktopDbContext Db { get; set; } = default!;

        /// <summary>
        /// These four fields hold the create form's values through two-way binding. After a
        /// successful create, name and code are cleared and price returns to 100, but the category
        /// is kept for the next item.
        /// </summary>
        private string _newName = string.Empty;
        private string _newCode = string.Empty;
        private decimal _newPrice = 100;
        private string _newCategory = "General";
        /// <summary>
        /// This is shown only when it is not blank. Only CreateItemAsync sets or clears it, so
        /// price edits and toggles leave the last create message on screen.
        /// </summary>
        private string _message = string.Empty;
        /// <summary>
        /// These three counters are recomputed by LoadAsync from the lists it just read and are not
        /// stored anywhere else.
        /// </summary>
        private int _itemCount;
        private int _categoryCount;
        private int _activeCount;
        /// <summary>
        /// This is set from the session by EnsureBranchAsync and CreateItemAsync. It becomes
        /// Guid.Empty when the session has no branch, and the queries then filter on that value.
        /// </summary>
        private Guid _branchId;
        /// <summary>
        /// Holds the table rows projected by LoadAsync, ordered by item name. An empty list renders
        /// the placeholder row instead.
        /// </summary>
        private List<MenuViewRow> _items = [];

        /// <summary>
        /// The render tree is built by hand, and each sequence number is a fixed literal tied to
        /// its position so the renderer can match frames between renders. Rows inside the loop
        /// reuse the same numbers for every item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "desktop-module-card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex flex-wrap justify-content-between align-items-center mb-3");
            builder.AddMarkupContent(4, "<div><h4 class=\"mb-1\">Menu & Recipes</h4>\r\n            <div class=\"desktop-muted\">Branch menu cache with desktop create/edit/deactivate operations.</div></div>\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "desktop-module-toolbar mb-0");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-outline-secondary btn-sm");
            // The cache refresh runs RefreshAsync; after the handler completes, the component
            // re-renders with the reloaded rows.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddContent(10, "Refresh Cache");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n\r\n    ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "desktop-grid-3 mb-3");

            builder.OpenElement(14, "div");
            builder.AddMarkupContent(15, "<label class=\"form-label\">Item name</label>\r\n            ");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "class", "form-control");
            // This binds two ways: the value is formatted from the field, the onchange binder
            // writes the converted text back, and SetUpdatesAttributeName tells the renderer that
            // this event updates "value".
            builder.AddAttribute(18, "value", BindConverter.FormatValue(_newName));
            builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n        ");

            builder.OpenElement(21, "div");
            builder.AddMarkupContent(22, "<label class=\"form-label\">Code</label>\r\n            ");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "form-control");
            builder.AddAttribute(25, "value", BindConverter.FormatValue(_newCode));
            builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => _newCode = value, _newCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n        ");

            builder.OpenElement(28, "div");
            builder.AddMarkupContent(29, "<label class=\"form-label\">Price</label>\r\n            ");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "class", "form-control");
            builder.AddAttribute(32, "type", "number");
            builder.AddAttribute(33, "step", "0.01");
            // The price is formatted and parsed with the invariant culture on both sides, so
            // "12.5" binds as 12.5 whatever the machine's regional settings are.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(_newPrice, CultureInfo.InvariantCulture));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => _newPrice = value, _newPrice, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n    ");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "desktop-grid-3 mb-3");
            builder.OpenElement(39, "div");
            builder.AddMarkupContent(40, "<label class=\"form-label\">Category</label>\r\n            ");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "class", "form-control");
            builder.AddAttribute(43, "placeholder", "General");
            builder.AddAttribute(44, "value", BindConverter.FormatValue(_newCategory));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => _newCategory = value, _newCategory));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n        ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "d-flex align-items-end");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-primary btn-sm");
            // Creating an item validates, saves locally and queues the change; see
            // CreateItemAsync.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateItemAsync));
            builder.AddContent(52, "Create Menu Item");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_message))
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "alert alert-info py-2");
                builder.AddContent(55, _message);
                builder.CloseElement();
            }

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "desktop-grid-3 mb-3");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "desktop-kpi");
            builder.AddMarkupContent(60, "<div class=\"desktop-kpi-label\">Categories</div>");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "desktop-kpi-value");
            builder.AddContent(63, _categoryCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n        ");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "desktop-kpi");
            builder.AddMarkupContent(67, "<div class=\"desktop-kpi-label\">Menu Items</div>");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "desktop-kpi-value");
            builder.AddContent(70, _itemCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n        ");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "desktop-kpi");
            builder.AddMarkupContent(74, "<div class=\"desktop-kpi-label\">Active Items</div>");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "desktop-kpi-value");
            builder.AddContent(77, _activeCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n\r\n    ");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "desktop-table-wrap");
            builder.OpenElement(81, "table");
            builder.AddAttribute(82, "class", "table table-sm align-middle");
            builder.AddMarkupContent(83, "<thead><tr><th>Item</th><th>Code</th><th>Category</th><th>Price</th><th>Status</th><th>Action</th></tr></thead>\r\n            ");
            builder.OpenElement(84, "tbody");
            // With no rows, a single cell spanning all six header columns states that the cache is
            // empty.
            if (_items.Count == 0)
            {
                builder.AddMarkupContent(85, "<tr><td colspan=\"6\" class=\"text-muted\">No cached menu items.</td></tr>");
            }
            else
            {
                foreach (var item in _items)
                {
                    builder.OpenElement(86, "tr");

                    builder.OpenElement(87, "td");
                    builder.AddContent(88, item.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(89, "\r\n                            ");

                    builder.OpenElement(90, "td");
                    // A null or blank code displays as "-"; CreateItemAsync stores a blank code as
                    // null.
                    builder.AddContent(91, string.IsNullOrWhiteSpace(item.Code) ? "-" : item.Code);
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\r\n                            ");

                    builder.OpenElement(93, "td");
                    builder.AddContent(94, item.CategoryName);
                    builder.CloseElement();
                    builder.AddMarkupContent(95, "\r\n                            ");

                    builder.OpenElement(96, "td");
                    builder.OpenElement(97, "input");
                    builder.AddAttribute(98, "class", "form-control form-control-sm");
                    builder.AddAttribute(99, "style", "max-width:120px;");
                    builder.AddAttribute(100, "type", "number");
                    builder.AddAttribute(101, "step", "0.01");
                    // Invariant culture keeps '.' as the decimal separator that number inputs use.
                    builder.AddAttribute(102, "value", BindConverter.FormatValue(item.Price, CultureInfo.InvariantCulture));
                    // The row price is not bound to a field. Each change passes the raw text and
                    // this row's id, captured per loop iteration, to UpdatePriceAsync, which
                    // validates, saves and reloads.
                    builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdatePriceAsync(item.Id, e.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\r\n                            ");

                    builder.OpenElement(105, "td");
                    builder.AddContent(106, item.IsActive ? "Active" : "Inactive");
                    builder.CloseElement();
                    builder.AddMarkupContent(107, "\r\n                            ");

                    builder.OpenElement(108, "td");
                    builder.OpenElement(109, "button");
                    builder.AddAttribute(110, "class", "btn btn-outline-secondary btn-sm");
                    // The lambda captures this row's id, so each button toggles only its own item.
                    builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActiveAsync(item.Id)));
                    builder.AddContent(112, item.IsActive ? "Deactivate" : "Activate");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Loads rows and counters for the session's branch before the first meaningful render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// The service refresh must finish before LoadAsync, otherwise the table would show the
        /// local rows as they were before the refresh.
        /// </summary>
        private async Task RefreshAsync()
        {
            await MenuService.RefreshCacheAsync(CancellationToken.None);
            await LoadAsync();
        }

        /// <summary>
        /// Creates a cached item and, when needed, its category in one save, then queues a "create"
        /// change. Each early return leaves a message explaining why nothing was saved.
        /// </summary>
        private async Task CreateItemAsync()
        {
            _message = string.Empty;
            if (string.IsNullOrWhiteSpace(_newName))
            {
                _message = "Item name is required.";
                return;
            }

            // The branch is read fresh here rather than reusing _branchId. A session without a
            // branch stops creation before anything is added to the context.
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            _branchId = session.BranchId ?? Guid.Empty;
            if (_branchId == Guid.Empty)
            {
                _message = "No active branch session.";
                return;
            }

            // A blank category falls back to "General", and other names are trimmed, so "  Drinks
            // " is stored and looked up as "Drinks". The lookup is scoped to this branch.
            var categoryName = string.IsNullOrWhiteSpace(_newCategory) ? "General" : _newCategory.Trim();
            var category = await Db.MenuCategoriesCache
                .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Name == categoryName);
            if (category is null)
            {
                // A missing category is created with a sort order one past the branch's current
                // category count; with 3 categories it gets 4. It is only added here and saved
                // together with the item below.
                category = new Infrastructure.Persistence.Entities.MenuCategoryCacheEntity
                {
                    Id = Guid.NewGuid(),
                    BranchId = _branchId,
                    Name = categoryName,
                    SortOrder = await Db.MenuCategoriesCache.CountAsync(x => x.BranchId == _branchId) + 1,
                    IsActive = true
                };
                Db.MenuCategoriesCache.Add(category);
            }

            // The name is trimmed, a blank code becomes null, and a negative price is clamped to
            // zero (for example -5 becomes 0). The item always starts active, taxable and subject
            // to service charge.
            var item = new Infrastructure.Persistence.Entities.MenuItemCacheEntity
            {
                Id = Guid.NewGuid(),
                BranchId = _branchId,
                CategoryId = category.Id,
                Name = _newName.Trim(),
                Code = string.IsNullOrWhiteSpace(_newCode) ? null : _newCode.Trim(),
                Price = _newPrice < 0 ? 0 : _newPrice,
                IsActive = true,
                IsTaxable = true,
                IsServiceChargeApplicable = true
            };
            Db.MenuItemsCache.Add(item);
            // Saving before queueing means a failed save throws before any queue entry is written.
            await Db.SaveChangesAsync();

            // BranchId is known to be non-null here because of the check above. The payload sends
            // the category by name, not by the local category id.
            await EnqueueMenuChangeAsync(session.BranchId!.Value, item.Id, "create", new
            {
                item.Id,
                CategoryName = categoryName,
                item.Name,
                item.Code,
                item.Price,
                item.IsActive,
                item.IsTaxable,
                item.IsServiceChargeApplicable
            });

            // The category is left as typed, so consecutive items go into the same category unless
            // it is changed.
            _message = "Menu item created locally and queued for web sync.";
            _newName = string.Empty;
            _newCode = string.Empty;
            _newPrice = 100;
            await LoadAsync();
        }

        /// <summary>
        /// The text is parsed with the invariant culture: "12.50" becomes 12.50. Null, unparsable
        /// or negative input returns silently without saving, queueing or reloading.
        /// </summary>
        private async Task UpdatePriceAsync(Guid id, string? raw)
        {
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price < 0)
            {
                return;
            }

            // _branchId is refreshed first so the lookup only matches an item that belongs to the
            // session's current branch; otherwise nothing happens.
            await EnsureBranchAsync();
            var row = await Db.MenuItemsCache.FirstOrDefaultAsync(x => x.Id == id && x.BranchId == _branchId);
            if (row is null)
            {
                return;
            }

            row.Price = price;
            await Db.SaveChangesAsync();
            // The session is read again after saving, and the "update_price" entry is queued only
            // if it still has a branch. The local price change stays saved either way.
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            if (session.BranchId.HasValue)
            {
                await EnqueueMenuChangeAsync(session.BranchId.Value, id, "update_price", new { Id = id, Price = price });
            }
            await LoadAsync();
        }

        /// <summary>
        /// Flips the item's active flag, saves, and queues a "toggle_active" entry that carries the
        /// new state rather than the action taken. An item not found in the current branch is
        /// ignored.
        /// </summary>
        private async Task ToggleActiveAsync(Guid id)
        {
            await EnsureBranchAsync();
            var row = await Db.MenuItemsCache.FirstOrDefaultAsync(x => x.Id == id && x.BranchId == _branchId);
            if (row is null)
            {
                return;
            }

            row.IsActive = !row.IsActive;
            await Db.SaveChangesAsync();
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            if (session.BranchId.HasValue)
            {
                // The payload carries row.IsActive after the flip; a deactivated item sends false.
                await EnqueueMenuChangeAsync(session.BranchId.Value, id, "toggle_active", new { Id = id, IsActive = row.IsActive });
            }
            await LoadAsync();
        }

        /// <summary>
        /// Serializes the payload with System.Text.Json default options, so property names keep
        /// their C# casing, such as "Price". It builds a queue entry tagged with module "menu",
        /// entity "menu_item", the item id and the operation name. Callers pass "create",
        /// "update_price" or "toggle_active".
        /// </summary>
        private async Task EnqueueMenuChangeAsync(Guid branchId, Guid itemId, string operationType, object payload)
        {
            var payloadJson = JsonSerializer.Serialize(payload);
            await SyncQueue.EnqueueAsync(
                Application.Services.SyncQueueFactory.Create(
                    branchId,
                    "menu",
                    "menu_item",
                    itemId,
                    operationType,
                    payloadJson),
                CancellationToken.None);
        }

        /// <summary>
        /// This only refreshes _branchId from the session and never rejects a missing branch.
        /// Callers rely on their branch-scoped queries finding no matching row.
        /// </summary>
        private async Task EnsureBranchAsync()
        {
            var session = await SessionStore.GetSessionAsync(CancellationToken.None);
            _branchId = session.BranchId ?? Guid.Empty;
        }

        /// <summary>
        /// Reads the branch's cached categories and items into the table and the counters. It
        /// leaves _message alone, because CreateItemAsync sets its outcome just before calling it.
        /// </summary>
        private async Task LoadAsync()
        {
            // Both reads use AsNoTracking, so the table rows are detached copies, while the edit
            // methods load their own tracked entities to change.
            await EnsureBranchAsync();
            var categories = await Db.MenuCategoriesCache.AsNoTracking()
                .Where(x => x.BranchId == _branchId)
                .ToListAsync();
            var items = await Db.MenuItemsCache.AsNoTracking()
                .Where(x => x.BranchId == _branchId)
                .OrderBy(x => x.Name)
                .ToListAsync();
            // This maps category id to name; an item whose category is not in the branch's list
            // shows "-" as its category.
            var categoryNames = categories.ToDictionary(x => x.Id, x => x.Name);

            _items = items
                .Select(x => new MenuViewRow(
                    x.Id,
                    x.Name,
                    x.Code,
                    categoryNames.GetValueOrDefault(x.CategoryId) ?? "-",
                    x.Price,
                    x.IsActive))
                .ToList();
            // The item count and active count come from the same list as the table rows, so the
            // counters always match what is displayed.
            _categoryCount = categories.Count;
            _itemCount = _items.Count;
            _activeCount = _items.Count(x => x.IsActive);
        }

        /// <summary>
        /// This is a read-only display row. Edits go through the id to a tracked entity, never
        /// through this record.
        /// </summary>
        private sealed record MenuViewRow(
            Guid Id,
            string Name,
            string? Code,
            string CategoryName,
            decimal Price,
            bool IsActive);
    }
}
