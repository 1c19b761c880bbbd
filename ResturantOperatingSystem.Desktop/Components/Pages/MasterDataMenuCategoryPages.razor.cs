/*
 * Two Blazor pages that create and edit menu categories for the branch held in the local session,
 * building their forms directly with RenderTreeBuilder instead of markup. Each page reads the
 * branch from ILocalSessionStore and requires a non-blank name. It rejects a trimmed name already
 * used by another category of that branch, then writes the row to MenuCategoriesCache through
 * DesktopDbContext. After that it enqueues a sync item carrying a JSON payload and navigates back
 * to the category list. The edit page first loads the category, scoped to both branch and route
 * id, and shows its form only after that load succeeds.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// The branch is read on each Create click, not at initialization, so the form renders even without
/// a session and the session error appears only after clicking Create.
/// </summary>
[Route("/master-data/menu-categories/create")]
public class MasterDataMenuCategoryCreate : ComponentBase
{
    /// <summary>
    /// Guid.Empty until EnsureBranchAsync succeeds; used both to filter the duplicate check and as
    /// the new row's BranchId.
    /// </summary>
    private Guid _branchId;
    private int _sortOrder;
    private string _name = string.Empty;
    /// <summary>
    /// New categories start active unless the checkbox is cleared.
    /// </summary>
    private bool _isActive = true;
    /// <summary>
    /// A blank value hides the alert, because rendering tests it with IsNullOrWhiteSpace.
    /// </summary>
    private string _message = string.Empty;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ISyncQueueService SyncQueue { get; set; } = default!;

    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = default!;

    [Inject]
    private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are constant literals so the renderer's diff can match frames across
    /// renders. Every OpenElement must pair with a CloseElement, so adding a wrapper element needs
    /// a matching close further down.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Create Menu Category</h4></div>");

        // Alert frames 3 to 5 exist only while a message is set; fixed sequence numbers let the
        // diff insert or drop them without rebuilding the form below.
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
        builder.AddMarkupContent(14, "<label class=\"form-label\">Name</label>\n                    ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "form-control");
        // Manual two-way binding: the value is formatted in, and the onchange binder writes the
        // text back into _name on each change event.
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        // Marks "value" as updated by the browser when onchange fires, so the renderer's stored
        // attribute matches what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-3");
        builder.AddMarkupContent(22, "<label class=\"form-label\">Sort Order</label>\n                    ");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "class", "form-control");
        builder.AddAttribute(25, "type", "number");
        // Invariant culture is used for both formatting and parsing, so the number input's text
        // does not depend on the machine's current culture.
        builder.AddAttribute(26, "value", BindConverter.FormatValue(_sortOrder, CultureInfo.InvariantCulture));
        builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _sortOrder = value, _sortOrder, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n                ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-md-3 d-flex align-items-end");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-check");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "id", "catActive");
        builder.AddAttribute(35, "class", "form-check-input");
        builder.AddAttribute(36, "type", "checkbox");
        // Checkbox binding goes through "checked" instead of "value", matching the
        // SetUpdatesAttributeName call below.
        builder.AddAttribute(37, "checked", BindConverter.FormatValue(_isActive));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _isActive = value, _isActive));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                        ");
        builder.AddMarkupContent(40, "<label class=\"form-check-label\" for=\"catActive\">Active</label>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the "row g-3" div; the three closes at the end of the method close card-body,
        // card and the outer module div in that order.
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n            ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "btn btn-primary");
        // Creating the callback with this as receiver makes the component re-render after
        // CreateAsync finishes, which is how a newly set _message becomes visible.
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddMarkupContent(48, "<i class=\"bi bi-plus-circle me-1\"></i>Create");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenComponent<NavLink>(50);
        builder.AddComponentParameter(51, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(52, "href", "/master-data/menu-categories");
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(54, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Steps run in a fixed order: clear message, resolve branch, require name, reject duplicate,
    /// insert, save locally, enqueue sync, navigate. Every early return leaves the user on the page
    /// with a message. Because the local save comes before the enqueue, a throwing SaveChangesAsync
    /// queues nothing. Example: input "  Drinks " is checked, stored and sent as "Drinks".
    /// </summary>
    private async Task CreateAsync()
    {
        _message = string.Empty;
        if (!await EnsureBranchAsync()) return;

        if (string.IsNullOrWhiteSpace(_name))
        {
            _message = "Category name is required.";
            return;
        }

        // The equality comparison is translated by the EF provider, so whether "drinks" matches
        // "Drinks" depends on the database collation.
        var exists = await Db.MenuCategoriesCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Name == _name.Trim());
        if (exists is not null)
        {
            _message = "A category with this name already exists.";
            return;
        }

        // The Guid is generated here so the local row and the queued sync item share one id.
        var id = Guid.NewGuid();
        Db.MenuCategoriesCache.Add(new()
        {
            Id = id,
            BranchId = _branchId,
            Name = _name.Trim(),
            SortOrder = _sortOrder,
            IsActive = _isActive
        });
        await Db.SaveChangesAsync();

        // Anonymous-type property names become the JSON keys as written: id, name, sortOrder,
        // isActive.
        var payload = System.Text.Json.JsonSerializer.Serialize(new { id, name = _name.Trim(), sortOrder = _sortOrder, isActive = _isActive });
        // CancellationToken.None means leaving the page cannot cancel the enqueue once it starts.
        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "menu", "menu_category", id, "category_create", payload), CancellationToken.None);
        Navigation.NavigateTo("/master-data/menu-categories");
    }

    /// <summary>
    /// A null BranchId in the session collapses to Guid.Empty and counts as no session. On failure
    /// the method sets _message itself, so callers only need to return.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }
}

/// <summary>
/// The guid route constraint means only a well-formed Guid reaches CategoryId; other text does not
/// match this route.
/// </summary>
[Route("/master-data/menu-categories/{CategoryId:guid}/edit")]
public class MasterDataMenuCategoryEdit : ComponentBase
{
    private Guid _branchId;
    /// <summary>
    /// Together with _category, this gates the form; both stay unset when the branch or the
    /// category lookup fails.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The instance loaded by this page's Db; SaveAsync edits it in place and calls
    /// SaveChangesAsync on the same context.
    /// </summary>
    private MenuCategoryCacheEntity? _category;
    private int _sortOrder;
    private string _message = string.Empty;
    private string _name = string.Empty;
    private bool _isActive = true;

    [Parameter]
    public Guid CategoryId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ISyncQueueService SyncQueue { get; set; } = default!;

    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = default!;

    [Inject]
    private DesktopDbContext Db { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Edit Menu Category</h4></div>");

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-info py-2");
            builder.AddContent(5, _message);
            builder.CloseElement();
        }

        // When the load fails, only the heading and the message render, and there is no Save
        // button that could act on a null category.
        if (_loaded && _category is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card-body");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row g-3");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-md-6");
            builder.AddMarkupContent(14, "<label class=\"form-label\">Name</label>\n                        ");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "form-control");
            builder.AddAttribute(17, "value", BindConverter.FormatValue(_name));
            builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(19, "\n                    ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-md-3");
            builder.AddMarkupContent(22, "<label class=\"form-label\">Sort Order</label>\n                        ");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "form-control");
            builder.AddAttribute(25, "type", "number");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(_sortOrder, CultureInfo.InvariantCulture));
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _sortOrder = value, _sortOrder, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(28, "\n                    ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col-md-3 d-flex align-items-end");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "form-check");
            builder.OpenElement(33, "input");
            // A different element id from the create page's checkbox, so each label's "for"
            // attribute targets its own input.
            builder.AddAttribute(34, "id", "catEditActive");
            builder.AddAttribute(35, "class", "form-check-input");
            builder.AddAttribute(36, "type", "checkbox");
            builder.AddAttribute(37, "checked", BindConverter.FormatValue(_isActive));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _isActive = value, _isActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                            ");
            builder.AddMarkupContent(40, "<label class=\"form-check-label\" for=\"catEditActive\">Active</label>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(41, "\n                ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "mt-4 d-flex gap-2");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "btn btn-primary");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddMarkupContent(48, "<i class=\"bi bi-floppy2 me-1\"></i>Save");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                    ");
            builder.OpenComponent<NavLink>(50);
            builder.AddComponentParameter(51, "class", "btn btn-outline-secondary");
            builder.AddComponentParameter(52, "href", "/master-data/menu-categories");
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(54, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The branch must be resolved first because LoadAsync filters by _branchId. Without a session
    /// the load is skipped and the form stays hidden.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await EnsureBranchAsync()) return;
        await LoadAsync();
    }

    /// <summary>
    /// Filtering by branch as well as id means a category id from another branch is reported as not
    /// found.
    /// </summary>
    private async Task LoadAsync()
    {
        _loaded = false;
        _category = await Db.MenuCategoriesCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == CategoryId);
        if (_category is null)
        {
            _message = "Category not found.";
            return;
        }

        // Values are copied into the form fields so edits do not touch the entity until Save
        // passes validation.
        _name = _category.Name;
        _sortOrder = _category.SortOrder;
        _isActive = _category.IsActive;
        _loaded = true;
    }

    /// <summary>
    /// Mirrors CreateAsync, but updates the loaded entity instead of adding one. Example: renaming
    /// "Drinks" to " Drinks " trims to the same name and passes, because the duplicate check
    /// excludes this category's own id.
    /// </summary>
    private async Task SaveAsync()
    {
        _message = string.Empty;
        if (_category is null)
        {
            _message = "Category not found.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_name))
        {
            _message = "Category name is required.";
            return;
        }

        // The same duplicate-name check as create, leaving out this category itself.
        if (await Db.MenuCategoriesCache.AnyAsync(x => x.BranchId == _branchId && x.Id != _category.Id && x.Name == _name.Trim()))
        {
            _message = "A category with this name already exists.";
            return;
        }

        // The entity is changed only after every check passes, so a rejected save leaves it
        // holding the loaded values.
        _category.Name = _name.Trim();
        _category.SortOrder = _sortOrder;
        _category.IsActive = _isActive;
        await Db.SaveChangesAsync();

        // Built from the entity after saving, so the payload carries the trimmed name exactly as
        // stored.
        var payload = System.Text.Json.JsonSerializer.Serialize(new { id = _category.Id, name = _category.Name, sortOrder = _category.SortOrder, isActive = _category.IsActive });
        // Uses the category's existing id with "category_update", where the create page sends
        // "category_create".
        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "menu", "menu_category", _category.Id, "category_update", payload), CancellationToken.None);
        Navigation.NavigateTo("/master-data/menu-categories");
    }

    /// <summary>
    /// On this page it runs once during initialization, so _branchId stays fixed for the page's
    /// lifetime, including during SaveAsync.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }
}
