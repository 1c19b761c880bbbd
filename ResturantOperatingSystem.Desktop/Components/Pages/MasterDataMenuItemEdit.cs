/*
 * Lets the user edit one cached menu item belonging to the current session's branch. On
 * initialization the branch is read from the session store, then the active categories and the
 * item are loaded, and the item's values are copied into private form fields. The render tree
 * binds its inputs to those fields. A chosen image file is turned into base64 plus a data URL.
 * Save checks the fields, writes them back to the tracked entity, saves the database, queues a
 * sync record carrying a JSON payload and returns to the list page. _branchId has to be set by
 * EnsureBranchAsync before any query runs, because every load and lookup filters on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// The guid route constraint means only URLs whose segment parses as a Guid reach this page, and
/// the value is bound to MenuItemId.
/// </summary>
[Route("/master-data/menu-items/{MenuItemId:guid}/edit")]
public class MasterDataMenuItemEdit : ComponentBase
{
    [Parameter]
    public Guid MenuItemId { get; set; }

    /// <summary>
    /// Filled by LoadAsync and cleared before each fill, so reloading never leaves duplicate
    /// options.
    /// </summary>
    private readonly List<CategoryOption> _categories = new();
    /// <summary>
    /// Loaded with change tracking on, so the assignments in SaveAsync are written by
    /// SaveChangesAsync. It stays null when no item matches, which keeps the form hidden.
    /// </summary>
    private ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities.MenuItemCacheEntity? _item;

    /// <summary>
    /// These fields are working copies of the entity. The entity itself only changes when SaveAsync
    /// copies them back.
    /// </summary>
    private string _name = string.Empty;
    private string _code = string.Empty;
    private string _categoryIdText = string.Empty;
    private decimal _price;
    private bool _isTaxable = true;
    private bool _isServiceChargeApplicable = true;
    private bool _isActive = true;
    /// <summary>
    /// Guid.Empty here means there is no branch session, and EnsureBranchAsync treats that as a
    /// failure.
    /// </summary>
    private Guid _branchId;
    private bool _loaded;
    private string _message = string.Empty;

    /// <summary>
    /// The image state follows one rule: _removeImage beats a new upload, and a new upload beats
    /// the existing URL, both for preview and on save. The _newImage* fields are set only by
    /// OnImageSelected and stay null when no file is chosen.
    /// </summary>
    private bool _removeImage;
    private string? _existingImageUrl;
    private string? _newImageBase64;
    private string? _newImageFileName;
    private string? _newImageContentType;
    private string? _newPreviewUrl;

    /// <summary>
    /// The first option has an empty value. Picking it leaves _categoryIdText empty, so
    /// Guid.TryParse in SaveAsync fails and the user sees "Category is required.".
    /// </summary>
    private List<InlineSelectOption> CategoryDropdownOptions =>
        new List<InlineSelectOption> { new InlineSelectOption(string.Empty, "-- select --") }
            .Concat(_categories.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name)))
            .ToList();

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Example: an item with a stored URL and a newly picked file shows the new data URL. Ticking
    /// remove makes this null, whatever else is set.
    /// </summary>
    private string? CurrentImageUrl =>
        _removeImage ? null : _newPreviewUrl ?? _existingImageUrl;

    /// <summary>
    /// The render tree is built by hand. Each sequence number is a fixed constant for its call site
    /// so the renderer can diff frames, and a number should not be reused or computed at runtime.
    /// The message renders even when the form is hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Edit Menu Item</h4></div>");

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-info py-2");
            builder.AddContent(5, _message);
            builder.CloseElement();
        }

        if (_loaded && _item is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card-body");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row g-3");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-md-6");
            builder.AddMarkupContent(14, "<label class=\"form-label\">Name</label>");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "form-control");
            builder.AddAttribute(17, "value", BindConverter.FormatValue(_name));
            // An onchange binder updates _name when the browser commits the change, not on every
            // keystroke.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            // This marks "value" as an attribute the browser changes itself, so the diff can
            // correctly reset it after user edits.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "col-md-3");
            builder.AddMarkupContent(21, "<label class=\"form-label\">Code</label>");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "class", "form-control");
            builder.AddAttribute(24, "value", BindConverter.FormatValue(_code));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, value => _code = value, _code));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "col-md-3");
            builder.AddMarkupContent(28, "<label class=\"form-label\">Price</label>");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "form-control");
            builder.AddAttribute(31, "type", "number");
            builder.AddAttribute(32, "step", "0.01");
            // The invariant culture formats and parses with '.' as the decimal separator, which is
            // what a number input uses. For example, 12.5 becomes "12.5" whatever the machine's
            // locale is.
            builder.AddAttribute(33, "value", BindConverter.FormatValue(_price, CultureInfo.InvariantCulture));
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => _price = value, _price, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-md-6");
            builder.AddMarkupContent(37, "<label class=\"form-label\">Category</label>");
            // The selection flows back through SelectedValueChanged into OnCategoryChanged. The
            // options list is rebuilt on every render from _categories.
            builder.OpenComponent<InlineSelect>(38);
            builder.AddAttribute(39, "SelectedValue", _categoryIdText);
            builder.AddAttribute(40, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnCategoryChanged));
            builder.AddAttribute(41, "Options", CategoryDropdownOptions);
            builder.AddAttribute(42, "Placeholder", "-- select --");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "col-md-6");
            builder.AddMarkupContent(45, "<label class=\"form-label\">Menu Image (optional)</label>");
            builder.OpenComponent<InputFile>(46);
            builder.AddAttribute(47, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnImageSelected));
            // The accept list only guides the browser's file picker. OnImageSelected checks the
            // extension again on its own.
            builder.AddAttribute(48, "accept", ".jpg,.jpeg,.png,.webp,image/jpeg,image/png,image/webp");
            builder.AddAttribute(49, "class", "form-control");
            builder.CloseComponent();
            builder.AddMarkupContent(50, "<div class=\"form-text\">Upload a new image to replace existing one.</div>");
            // Once remove is ticked, CurrentImageUrl becomes null and this whole block, checkbox
            // included, stops rendering. Choosing a new file is what sets _removeImage back to
            // false.
            if (!string.IsNullOrWhiteSpace(CurrentImageUrl))
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "mt-2");
                builder.OpenElement(53, "img");
                builder.AddAttribute(54, "src", CurrentImageUrl);
                builder.AddAttribute(55, "alt", "preview");
                builder.AddAttribute(56, "class", "img-thumbnail menu-thumb-md");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "form-check mt-2");
                builder.OpenElement(59, "input");
                builder.AddAttribute(60, "id", "removeImage");
                builder.AddAttribute(61, "type", "checkbox");
                builder.AddAttribute(62, "class", "form-check-input");
                builder.AddAttribute(63, "checked", BindConverter.FormatValue(_removeImage));
                builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => _removeImage = value, _removeImage));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(65, "<label class=\"form-check-label\" for=\"removeImage\">Remove current image</label>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "col-md-6 d-flex align-items-end");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "d-flex gap-4");

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "form-check");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "id", "emiActive");
            builder.AddAttribute(74, "type", "checkbox");
            builder.AddAttribute(75, "class", "form-check-input");
            builder.AddAttribute(76, "checked", BindConverter.FormatValue(_isActive));
            builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => _isActive = value, _isActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(78, "<label class=\"form-check-label\" for=\"emiActive\">Active</label>");
            builder.CloseElement();

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "form-check");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "id", "emiTax");
            builder.AddAttribute(83, "type", "checkbox");
            builder.AddAttribute(84, "class", "form-check-input");
            builder.AddAttribute(85, "checked", BindConverter.FormatValue(_isTaxable));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, value => _isTaxable = value, _isTaxable));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(87, "<label class=\"form-check-label\" for=\"emiTax\">Taxable</label>");
            builder.CloseElement();

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "form-check");
            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "id", "emiService");
            builder.AddAttribute(92, "type", "checkbox");
            builder.AddAttribute(93, "class", "form-check-input");
            builder.AddAttribute(94, "checked", BindConverter.FormatValue(_isServiceChargeApplicable));
            builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, value => _isServiceChargeApplicable = value, _isServiceChargeApplicable));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(96, "<label class=\"form-check-label\" for=\"emiService\">Service Charge</label>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "mt-4 d-flex gap-2");
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "btn btn-primary");
            builder.AddAttribute(101, "type", "button");
            // The button is type "button" so nothing submits a form. The EventCallback re-renders
            // the component after SaveAsync finishes, which makes any validation message appear.
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddMarkupContent(103, "<i class=\"bi bi-floppy2 me-1\"></i>Save");
            builder.CloseElement();
            builder.OpenComponent<NavLink>(104);
            builder.AddAttribute(105, "class", "btn btn-outline-secondary");
            builder.AddAttribute(106, "href", "/master-data/menu-items");
            builder.AddAttribute(107, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(108, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
            builder.CloseComponent();
            builder.OpenComponent<NavLink>(109);
            builder.AddAttribute(110, "class", "btn btn-outline-primary ms-auto");
            // The recipe link reuses the route's MenuItemId, not _item.Id. The two are equal
            // whenever the form is shown.
            builder.AddAttribute(111, "href", $"/master-data/menu-items/{MenuItemId}/recipe");
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(113, "<i class=\"bi bi-pencil-square me-1\"></i>Edit Recipe")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// If there is no branch, loading is skipped, _loaded stays false and only the message renders.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await EnsureBranchAsync())
        {
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Categories are limited to the branch and to active ones, ordered by SortOrder and then Name.
    /// The item lookup also filters on the branch, so an id from another branch reads as not found.
    /// </summary>
    private async Task LoadAsync()
    {
        // Resetting _loaded first hides the form while data is being replaced.
        _loaded = false;
        _categories.Clear();
        _categories.AddRange(await Db.MenuCategoriesCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new CategoryOption(x.Id, x.Name))
            .ToListAsync());

        // Here there is no AsNoTracking, unlike the category query, because SaveAsync depends on
        // change tracking to persist the edits.
        _item = await Db.MenuItemsCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == MenuItemId);
        if (_item is null)
        {
            _message = "Menu item not found.";
            return;
        }

        _name = _item.Name;
        // A null Code is shown as an empty box. SaveAsync turns a blank box back into null.
        _code = _item.Code ?? string.Empty;
        _price = _item.Price;
        // The Guid is formatted the same way as the option values (Id.ToString()) so the dropdown
        // can match it. If the item's category is inactive it is absent from the options, yet
        // SaveAsync still accepts it, because that lookup does not filter on IsActive.
        _categoryIdText = _item.CategoryId.ToString();
        _isTaxable = _item.IsTaxable;
        _isServiceChargeApplicable = _item.IsServiceChargeApplicable;
        _isActive = _item.IsActive;
        _existingImageUrl = _item.ImageUrl;
        _loaded = true;
    }

    private Task OnCategoryChanged(string value)
    {
        // A null from the select is stored as empty, and that fails the later Guid parse.
        _categoryIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    private async Task OnImageSelected(InputFileChangeEventArgs args)
    {
        // Clearing first means an earlier error disappears once a valid file is picked.
        _message = string.Empty;
        var file = args.File;
        if (file is null)
        {
            return;
        }

        // GetExtension returns the extension with its leading dot. The set compares
        // case-insensitively, so "PHOTO.JPG" is accepted while a name with no extension is
        // rejected.
        var extension = Path.GetExtension(file.Name);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp" };
        if (string.IsNullOrWhiteSpace(extension) || !allowed.Contains(extension))
        {
            _message = "Supported image formats are .jpg, .jpeg, .png, .webp.";
            return;
        }

        // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. A file of exactly that size passes.
        if (file.Size > 2 * 1024 * 1024)
        {
            _message = "Image size must be 2 MB or less.";
            return;
        }

        // The same limit is passed to OpenReadStream. Its default maximum of 512,000 bytes would
        // otherwise throw for files the check above allows.
        await using var stream = file.OpenReadStream(2 * 1024 * 1024);
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        // Base64 grows the data by about 4/3, so a 2 MB file becomes a string of roughly 2.8 MB.
        // That string is sent in the sync payload.
        _newImageBase64 = Convert.ToBase64String(ms.ToArray());
        _newImageFileName = file.Name;
        // If the browser reports no MIME type, the fallback still yields a well-formed data URL.
        _newImageContentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
        // This data URL is used for the preview and is also what SaveAsync stores as ImageUrl.
        _newPreviewUrl = $"data:{_newImageContentType};base64,{_newImageBase64}";
        // Picking a new file cancels a pending removal, so the upload is saved.
        _removeImage = false;
    }

    private async Task SaveAsync()
    {
        // Checks run in this order: item present, name not blank, category parses, category exists
        // in the branch. The first one that fails sets the message and stops the save.
        _message = string.Empty;
        if (_item is null)
        {
            _message = "Menu item not found.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_name))
        {
            _message = "Item name is required.";
            return;
        }

        if (!Guid.TryParse(_categoryIdText, out var categoryId))
        {
            _message = "Category is required.";
            return;
        }

        // The category is queried again instead of trusting the dropdown. Its Name, SortOrder and
        // IsActive go into the payload.
        var category = await Db.MenuCategoriesCache
            .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == categoryId);
        if (category is null)
        {
            _message = "Selected category was not found.";
            return;
        }

        // Trimming happens only on save. A name of "  Tea " is stored as "Tea".
        _item.Name = _name.Trim();
        // A blank code is stored as null, never as an empty string.
        _item.Code = string.IsNullOrWhiteSpace(_code) ? null : _code.Trim();
        _item.CategoryId = category.Id;
        // Negative prices are clamped, so -5 is saved as 0. Any non-negative value is kept as
        // entered.
        _item.Price = _price < 0 ? 0 : _price;
        _item.IsTaxable = _isTaxable;
        _item.IsServiceChargeApplicable = _isServiceChargeApplicable;
        _item.IsActive = _isActive;
        // If remove is not ticked and no new file was chosen, ImageUrl is left unchanged.
        if (_removeImage)
        {
            _item.ImageUrl = null;
        }
        else if (!string.IsNullOrWhiteSpace(_newPreviewUrl))
        {
            _item.ImageUrl = _newPreviewUrl;
        }

        // The local save happens before the enqueue. If the enqueue throws, the edit is already
        // stored and the page does not navigate away.
        await Db.SaveChangesAsync();
        // The image fields are null unless a file was picked during this visit. removeImage
        // reports the checkbox state, and the payload uses the trimmed, clamped entity values, not
        // the raw inputs.
        var payload = JsonSerializer.Serialize(new
        {
            id = _item.Id,
            name = _item.Name,
            code = _item.Code,
            categoryId = category.Id,
            categoryName = category.Name,
            categorySortOrder = category.SortOrder,
            categoryIsActive = category.IsActive,
            price = _item.Price,
            isTaxable = _item.IsTaxable,
            isServiceChargeApplicable = _item.IsServiceChargeApplicable,
            isActive = _item.IsActive,
            imageData = _newImageBase64,
            imageFileName = _newImageFileName,
            imageContentType = _newImageContentType,
            removeImage = _removeImage
        });

        // CancellationToken.None keeps the enqueue independent of the component's lifetime.
        await SyncQueue.EnqueueAsync(
            SyncQueueFactory.Create(_branchId, "menu", "menu_item", _item.Id, "item_update", payload),
            CancellationToken.None);
        // The page navigates away only after both the save and the enqueue succeed.
        Navigation.NavigateTo("/master-data/menu-items");
    }

    private async Task<bool> EnsureBranchAsync()
    {
        // A session without a BranchId is mapped to Guid.Empty, and that value is rejected below.
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// This record holds just what the dropdown needs. It is projected inside the query so only Id
    /// and Name are read.
    /// </summary>
    private sealed record CategoryOption(Guid Id, string Name);
}
