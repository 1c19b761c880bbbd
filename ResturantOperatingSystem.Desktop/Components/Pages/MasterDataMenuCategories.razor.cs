/*
 * Shows the current branch's menu categories from the local cache tables, with a count of menu
 * items for each category, and deletes categories locally before queueing the delete for sync. On
 * initialization, LoadAsync first calls EnsureBranchAsync to set _branchId, and every query is
 * then filtered by that branch. Clicking a row's Delete button calls PromptDeleteCategoryAsync,
 * which stores the pending category and opens the confirmation modal. The modal's confirm and
 * cancel callbacks then call ConfirmDeleteAsync or CloseDeleteConfirmation. Those methods share
 * the pending fields and the busy flag, and the busy flag stops a second delete or a close while a
 * delete is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using System.Text.Json;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/master-data/menu-categories")]
public class MasterDataMenuCategories : ComponentBase
{
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// The list is cleared and refilled in place by LoadAsync and is read by the render tree, so
    /// the component keeps the same list instance.
    /// </summary>
    private readonly List<CategoryRow> _rows = new();
    private string _message = string.Empty;
    /// <summary>
    /// EnsureBranchAsync overwrites this on every call, and all later queries and the sync entry
    /// use whatever it last set.
    /// </summary>
    private Guid _branchId;
    private bool _showDeleteConfirmation;
    private bool _deleteConfirmationBusy;
    private string _deleteConfirmationMessage = string.Empty;
    /// <summary>
    /// While this is null, no delete is pending and ConfirmDeleteAsync does nothing.
    /// </summary>
    private Guid? _pendingDeleteCategoryId;
    /// <summary>
    /// Records whether the row had items when the prompt was shown; ConfirmDeleteAsync compares
    /// this with a fresh count.
    /// </summary>
    private bool _pendingDeleteWithItems;

    /// <summary>
    /// The render tree is built by hand with fixed sequence numbers; each table row reuses sequence
    /// numbers 22 to 49, and rows have no key, so diffing matches them by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.AddMarkupContent(4, "<h4 class=\"m-0\">Menu Categories</h4>\n        ");
        builder.OpenComponent<NavLink>(5);
        builder.AddComponentParameter(6, "class", "btn btn-primary btn-sm");
        builder.AddComponentParameter(7, "href", "/master-data/menu-categories/create");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(9, "<i class=\"bi bi-plus-circle me-1\"></i>Create")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-info py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "table-responsive");
        builder.OpenElement(17, "table");
        builder.AddAttribute(18, "class", "table table-striped table-hover mb-0 align-middle");
        builder.AddMarkupContent(19,
            "<thead class=\"table-light\"><tr><th>Name</th>\n                        <th>Sort</th>\n                        <th class=\"text-center\">Items</th>\n                        <th>Status</th>\n                        <th class=\"text-end\">Actions</th></tr></thead>\n                ");
        builder.OpenElement(20, "tbody");

        // The colspan of 5 spans the five header cells.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(21, "<tr><td colspan=\"5\" class=\"text-muted text-center py-4\">No menu categories found.</td></tr>");
        }
        else
        {
            foreach (var row in _rows)
            {
                builder.OpenElement(22, "tr");

                builder.OpenElement(23, "td");
                builder.AddContent(24, row.Name);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n                                ");

                builder.OpenElement(26, "td");
                builder.AddContent(27, row.SortOrder);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n                                ");

                builder.OpenElement(29, "td");
                builder.AddAttribute(30, "class", "text-center");
                builder.AddContent(31, row.MenuItemCount);
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n                                ");

                builder.OpenElement(33, "td");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "badge " + (row.IsActive ? "text-bg-success" : "text-bg-secondary"));
                builder.AddContent(36, row.IsActive ? "Active" : "Inactive");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                                ");

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "text-end");
                builder.OpenComponent<NavLink>(40);
                builder.AddComponentParameter(41, "class", "btn btn-sm btn-outline-secondary");
                builder.AddComponentParameter(42, "href", $"/master-data/menu-categories/{row.Id}/edit");
                builder.AddAttribute(43, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(44, "<i class=\"bi bi-pencil-square me-1\"></i>Edit")));
                builder.CloseComponent();
                builder.AddMarkupContent(45, "\n                                    ");
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "btn btn-sm btn-outline-danger");
                // The foreach variable is a fresh variable on each pass, so each button's lambda
                // captures its own row.
                builder.AddAttribute(48, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => PromptDeleteCategoryAsync(row)));
                builder.AddMarkupContent(49, "<i class=\"bi bi-trash3 me-1\"></i>Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        // These five calls close the tbody, the table, the table-responsive div, the card div and
        // the outer module card div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n");

        // The modal sits outside the card and is driven entirely by the confirmation fields, so it
        // renders on every pass and shows only when IsOpen is true.
        builder.OpenComponent<ConfirmationModal>(51);
        builder.AddComponentParameter(52, "IsOpen", _showDeleteConfirmation);
        builder.AddComponentParameter(53, "Title", "Delete Menu Category");
        builder.AddComponentParameter(54, "Message", _deleteConfirmationMessage);
        builder.AddComponentParameter(55, "ConfirmText", "Delete");
        builder.AddComponentParameter(56, "CancelText", "Cancel");
        builder.AddComponentParameter(57, "IsDestructive", true);
        builder.AddComponentParameter(58, "IsBusy", _deleteConfirmationBusy);
        builder.AddComponentParameter(59, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDeleteAsync));
        builder.AddComponentParameter(60, "OnCancel", EventCallback.Factory.Create(this, CloseDeleteConfirmation));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// This only sets up the confirmation; nothing is deleted until the modal is confirmed.
    /// </summary>
    private async Task PromptDeleteCategoryAsync(CategoryRow row)
    {
        _message = string.Empty;
        // The branch is re-read here, so a lost session shows the no-branch message instead of
        // opening the modal.
        if (!await EnsureBranchAsync())
            return;

        // The decision uses the count shown in the row. For example, a row showing 3 items
        // produces "Category 'X' contains 3 menu item(s). Delete category and those items?" and
        // sets the cascade flag.
        var deleteWithItems = row.MenuItemCount > 0;
        _pendingDeleteCategoryId = row.Id;
        _pendingDeleteWithItems = deleteWithItems;
        _deleteConfirmationMessage = deleteWithItems
            ? $"Category '{row.Name}' contains {row.MenuItemCount} menu item(s). Delete category and those items?"
            : "Delete this category?";
        _showDeleteConfirmation = true;
    }

    private void CloseDeleteConfirmation()
    {
        // A close request is ignored while a delete is running, so the pending id cannot be
        // cleared in the middle of ConfirmDeleteAsync.
        if (_deleteConfirmationBusy)
            return;

        _showDeleteConfirmation = false;
        _pendingDeleteCategoryId = null;
        _pendingDeleteWithItems = false;
        _deleteConfirmationMessage = string.Empty;
    }

    private async Task ConfirmDeleteAsync()
    {
        // This guard blocks a second confirm click while a delete is in progress, and a confirm
        // that arrives after the modal was cancelled.
        if (_deleteConfirmationBusy || _pendingDeleteCategoryId is null)
            return;

        _deleteConfirmationBusy = true;
        try
        {
            var categoryId = _pendingDeleteCategoryId.Value;
            var deleteWithItems = _pendingDeleteWithItems;

            var category = await Db.MenuCategoriesCache.FirstOrDefaultAsync(x =>
                x.BranchId == _branchId && x.Id == categoryId);
            if (category is null)
            {
                // Busy is reset first because CloseDeleteConfirmation returns early while busy. A
                // category that is already gone simply closes the modal.
                _deleteConfirmationBusy = false;
                CloseDeleteConfirmation();
                return;
            }

            var itemIds = await Db.MenuItemsCache.AsNoTracking()
                .Where(x => x.BranchId == _branchId && x.CategoryId == categoryId)
                .Select(x => x.Id)
                .ToListAsync();

            // If the prompt saw no items but some exist now, the delete stops. For example, 0
            // items at the prompt and 2 now gives "Category contains 2 menu item(s)." The modal
            // stays open, and the finally block clears busy.
            if (itemIds.Count > 0 && !deleteWithItems)
            {
                _message = $"Category contains {itemIds.Count} menu item(s).";
                return;
            }

            if (itemIds.Count > 0)
            {
                // Recipe lines that belong to the doomed items are removed in the same change set
                // as the items.
                var recipeLines = await Db.RecipeLinesCache
                    .Where(x => x.BranchId == _branchId && itemIds.Contains(x.MenuItemId))
                    .ToListAsync();
                Db.RecipeLinesCache.RemoveRange(recipeLines);

                // The items are queried again with tracking, because the earlier id query was
                // no-tracking and RemoveRange needs tracked entities.
                var items = await Db.MenuItemsCache
                    .Where(x => x.BranchId == _branchId && x.CategoryId == categoryId)
                    .ToListAsync();
                Db.MenuItemsCache.RemoveRange(items);
            }

            Db.MenuCategoriesCache.Remove(category);
            // A single save commits the recipe lines, items and category together. If it throws,
            // nothing is queued and the finally block resets busy.
            await Db.SaveChangesAsync();

            // The payload carries the category id and the cascade flag, and it is queued only
            // after the local save has succeeded.
            var payload = JsonSerializer.Serialize(new { _id = categoryId, deleteMenuItems = deleteWithItems });
            await SyncQueue.EnqueueAsync(
                SyncQueueFactory.Create(_branchId, "menu", "menu_category", categoryId, "category_delete", payload),
                CancellationToken.None);

            var cascadeCount = itemIds.Count;
            // Busy must be false before the close call, or the close call would return without
            // closing the modal.
            _deleteConfirmationBusy = false;
            CloseDeleteConfirmation();
            // LoadAsync clears _message, so the success message has to be set after the reload.
            await LoadAsync();
            _message = deleteWithItems
                ? $"Category and {cascadeCount} menu item(s) deleted locally and queued for sync."
                : "Category deleted locally and queued for sync.";
        }
        finally
        {
            _deleteConfirmationBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        _message = string.Empty;

        if (!await EnsureBranchAsync())
        {
            _rows.Clear();
            return;
        }

        // Categories that have no items do not appear in this grouping, so GetValueOrDefault below
        // gives them a count of 0.
        var counts = await Db.MenuItemsCache.AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .GroupBy(x => x.CategoryId)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToListAsync();
        var countMap = counts.ToDictionary(x => x.CategoryId, x => x.Count);

        // Rows are sorted by SortOrder, and categories with equal SortOrder are sorted by Name.
        var rows = await Db.MenuCategoriesCache.AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ToListAsync();

        _rows.Clear();
        _rows.AddRange(rows.Select(x => new CategoryRow(
            x.Id,
            x.Name,
            x.SortOrder,
            x.IsActive,
            countMap.GetValueOrDefault(x.Id))));
    }

    private async Task<bool> EnsureBranchAsync()
    {
        // The session is read again on every call, and a missing BranchId is treated as
        // Guid.Empty.
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            // Callers stop when this returns false. LoadAsync also empties the table, so rows from
            // an earlier branch are not shown.
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Holds the display values for one table row; MenuItemCount is the cached item count at load
    /// time, not a live value.
    /// </summary>
    private sealed record CategoryRow(Guid Id, string Name, int SortOrder, bool IsActive, int MenuItemCount);
}
