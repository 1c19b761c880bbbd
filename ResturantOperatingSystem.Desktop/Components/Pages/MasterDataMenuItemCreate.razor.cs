/*
 * Renders a form for creating a menu item for the branch of the current local session, stores the
 * item in the local database and queues a sync record for it. BuildRenderTree builds the form by
 * hand and binds each input to a private field. Event handlers change those fields, and Blazor
 * re-renders after each one. On start, EnsureBranchAsync reads the branch id from the session
 * store, and only if one exists does LoadCategoriesAsync fill the category list for that branch.
 * OnImageSelected keeps a picked image as base64 and a data URL until CreateAsync validates the
 * fields, saves the item, enqueues a create payload and navigates back to the list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using System.Text.Json;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

[Route("/master-data/menu-items/create")]
public class MasterDataMenuItemCreate : ComponentBase
{
    /// <summary>
    /// Services come from dependency injection; the null! initializers only silence nullability
    /// warnings until the framework sets the properties before initialization.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = null!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = null!;
    [Inject] private DesktopDbContext Db { get; set; } = null!;

    /// <summary>
    /// Holds the active categories of the current branch; LoadCategoriesAsync fills it, and because
    /// it is readonly the same list instance is cleared and reused.
    /// </summary>
    private readonly List<CategoryOption> _categories = new();
    /// <summary>
    /// EnsureBranchAsync sets this from the session, and Guid.Empty means no branch; loading and
    /// saving both use it to scope their queries.
    /// </summary>
    private Guid _branchId;
    private string _name = string.Empty;
    private string _code = string.Empty;
    /// <summary>
    /// Raw dropdown value; the placeholder gives an empty string, which fails Guid.TryParse in
    /// CreateAsync.
    /// </summary>
    private string _categoryIdText = string.Empty;
    /// <summary>
    /// Keeps negative prices as entered; they are clamped to 0 only when the entity is built.
    /// </summary>
    private decimal _price;
    private bool _isTaxable = true;
    private bool _isServiceChargeApplicable = true;
    private bool _isActive = true;
    /// <summary>
    /// OnImageSelected sets these four fields together after a successful read; they stay null when
    /// no image is chosen, and a later rejected file leaves the earlier image in place.
    /// </summary>
    private string? _imageBase64;
    private string? _imageFileName;
    private string? _imageContentType;
    private string? _imagePreviewUrl;
    /// <summary>
    /// Shown in an info alert at the top of the form whenever it is not blank; each handler clears
    /// it at its start.
    /// </summary>
    private string _message = string.Empty;

    /// <summary>
    /// Puts an empty-valued placeholder ahead of the category options, so the first entry never
    /// parses as a Guid; the list is rebuilt on every access.
    /// </summary>
    private List<InlineSelectOption> CategoryDropdownOptions =>
        [new InlineSelectOption(string.Empty, "-- select --"), .. _categories.Select(x => new InlineSelectOption(x.Id.ToString(), x.Name))];

    /// <summary>
    /// Each frame uses a fixed literal sequence number, because Blazor's diff matches frames across
    /// renders by these numbers; they must stay constant per call site and rise in source order,
    /// including inside the conditional blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Whitespace-only text placed between elements, keeping newlines and indentation in the
        // DOM; the number in each name is the count of spaces after the newline.
        const string gap16 = "\n                ";
        const string gap20 = "\n                    ";
        const string gap24 = "\n                        ";
        const string gap28 = "\n                            ";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<div class=\"mb-3\"><h4 class=\"m-0\">Create Menu Item</h4></div>");

        // The alert is added only when a message exists, and its sequence numbers stay reserved so
        // later frames keep theirs.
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

        // Name
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-md-6");
        builder.AddMarkupContent(14, "<label class=\"form-label\">Name</label>" + gap20);
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "form-control");
        // Two-way binding: the value is written formatted, and the onchange binder writes the new
        // text back to _name; SetUpdatesAttributeName tells the renderer that this event changes
        // the value attribute, so its DOM copy stays in step.
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(18, "onchange",
            EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, gap16);

        // Code
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-3");
        builder.AddMarkupContent(22, "<label class=\"form-label\">Code</label>" + gap20);
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "class", "form-control");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_code));
        builder.AddAttribute(26, "onchange",
            EventCallback.Factory.CreateBinder(this, (string value) => _code = value, _code));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, gap16);

        // Price
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "col-md-3");
        builder.AddMarkupContent(30, "<label class=\"form-label\">Price</label>" + gap20);
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "form-control");
        builder.AddAttribute(33, "type", "number");
        builder.AddAttribute(34, "step", "0.01");
        // Formatting and parsing both use InvariantCulture, so 12.5 round-trips with a dot
        // separator whatever the user's culture; text that fails to parse leaves _price at its
        // existing value.
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_price, CultureInfo.InvariantCulture));
        builder.AddAttribute(36, "onchange",
            EventCallback.Factory.CreateBinder(this, (decimal value) => _price = value, _price, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, gap16);

        // Category
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-md-6");
        builder.AddMarkupContent(40, "<label class=\"form-label\">Category</label>" + gap20);
        // The dropdown receives the current text and reports changes through OnCategoryChanged
        // rather than through a binder.
        builder.OpenComponent<InlineSelect>(41);
        builder.AddComponentParameter(42, "SelectedValue", _categoryIdText);
        builder.AddComponentParameter(43, "SelectedValueChanged",
            EventCallback.Factory.Create<string>(this, OnCategoryChanged));
        builder.AddComponentParameter(44, "Options", CategoryDropdownOptions);
        builder.AddComponentParameter(45, "Placeholder", "-- select --");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(46, gap16);

        // Image
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "col-md-6");
        builder.AddMarkupContent(49, "<label class=\"form-label\">Menu Image (optional)</label>" + gap20);
        builder.OpenComponent<InputFile>(50);
        builder.AddComponentParameter(51, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnImageSelected));
        // The accept filter only steers the browser's file picker; OnImageSelected checks the
        // extension and the size again.
        builder.AddComponentParameter(52, "accept", ".jpg,.jpeg,.png,.webp,image/jpeg,image/png,image/webp");
        builder.AddComponentParameter(53, "class", "form-control");
        builder.CloseComponent();
        builder.AddMarkupContent(54, gap20);
        builder.AddMarkupContent(55, "<div class=\"form-text\">Supported: .jpg, .jpeg, .png, .webp (max 2 MB).</div>");
        // The preview appears once a file has been read and uses the same data URL that is later
        // stored on the item.
        if (!string.IsNullOrWhiteSpace(_imagePreviewUrl))
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "mt-2");
            builder.OpenElement(58, "img");
            builder.AddAttribute(59, "src", _imagePreviewUrl);
            builder.AddAttribute(60, "alt", "preview");
            builder.AddAttribute(61, "class", "img-thumbnail menu-thumb-md");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(62, gap16);

        // Flags
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "col-md-6 d-flex align-items-end");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "d-flex gap-4");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "form-check");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "id", "miActive");
        builder.AddAttribute(71, "type", "checkbox");
        builder.AddAttribute(72, "class", "form-check-input");
        // Checkboxes bind through the checked attribute with a bool binder; the label's for
        // attribute matches the input id, so clicking the label toggles the box.
        builder.AddAttribute(73, "checked", BindConverter.FormatValue(_isActive));
        builder.AddAttribute(74, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => _isActive = value, _isActive));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(75, gap28);
        builder.AddMarkupContent(76, "<label class=\"form-check-label\" for=\"miActive\">Active</label>");
        builder.CloseElement();
        builder.AddMarkupContent(77, gap24);

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "form-check");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "id", "miTax");
        builder.AddAttribute(82, "type", "checkbox");
        builder.AddAttribute(83, "class", "form-check-input");
        builder.AddAttribute(84, "checked", BindConverter.FormatValue(_isTaxable));
        builder.AddAttribute(85, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => _isTaxable = value, _isTaxable));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(86, gap28);
        builder.AddMarkupContent(87, "<label class=\"form-check-label\" for=\"miTax\">Taxable</label>");
        builder.CloseElement();
        builder.AddMarkupContent(88, gap24);

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "form-check");
        builder.OpenElement(91, "input");
        builder.AddAttribute(92, "id", "miService");
        builder.AddAttribute(93, "type", "checkbox");
        builder.AddAttribute(94, "class", "form-check-input");
        builder.AddAttribute(95, "checked", BindConverter.FormatValue(_isServiceChargeApplicable));
        builder.AddAttribute(96, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => _isServiceChargeApplicable = value, _isServiceChargeApplicable));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(97, gap28);
        builder.AddMarkupContent(98, "<label class=\"form-check-label\" for=\"miService\">Service Charge</label>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n\n            ");

        // Actions
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "btn btn-primary");
        builder.AddAttribute(104, "type", "button");
        // Clicking runs CreateAsync, and any validation message it sets shows in the alert on the
        // next render.
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddMarkupContent(106, "<i class=\"bi bi-plus-circle me-1\"></i>Create");
        builder.CloseElement();
        builder.AddMarkupContent(107, gap16);
        builder.OpenComponent<NavLink>(108);
        builder.AddComponentParameter(109, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(110, "href", "/master-data/menu-items");
        // NavLink renders an anchor to the list page; its content is passed as a ChildContent
        // fragment with its own sequence numbers.
        builder.AddAttribute(111, "ChildContent", (RenderFragment)(child =>
            child.AddMarkupContent(112, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Back")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Categories load only when a branch exists; otherwise the message is set and the dropdown
    /// holds just the placeholder.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await EnsureBranchAsync())
        {
            return;
        }

        await LoadCategoriesAsync();
    }

    private async Task OnImageSelected(InputFileChangeEventArgs args)
    {
        _message = string.Empty;
        var file = args.File;
        if (file is null)
        {
            return;
        }

        // The extension check ignores case, so photo.JPG passes; a name with no extension gives an
        // empty string and is rejected.
        var ext = Path.GetExtension(file.Name);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".webp"
        };
        if (string.IsNullOrWhiteSpace(ext) || !allowed.Contains(ext))
        {
            _message = "Supported image formats are .jpg, .jpeg, .png, .webp.";
            return;
        }

        // 2 * 1024 * 1024 is 2,097,152 bytes, and a file of exactly that size is accepted.
        if (file.Size > 2 * 1024 * 1024)
        {
            _message = "Image size must be 2 MB or less.";
            return;
        }

        // The same limit goes to OpenReadStream, whose default maximum is lower and would throw
        // for files that passed the check above.
        await using var stream = file.OpenReadStream(2 * 1024 * 1024);
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        // Base64 grows the data by about a third, so a 2 MB file becomes roughly 2.8 MB of text
        // held in these fields.
        _imageBase64 = Convert.ToBase64String(ms.ToArray());
        _imageFileName = file.Name;
        // Falls back to a generic binary type when the browser reports none, so the data URL still
        // has a type part.
        _imageContentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
        _imagePreviewUrl = $"data:{_imageContentType};base64,{_imageBase64}";
    }

    private async Task CreateAsync()
    {
        _message = string.Empty;
        // The branch is re-read on every create so that _branchId matches the session at save
        // time; on failure the message explains why.
        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_name))
        {
            _message = "Item name is required.";
            return;
        }

        // An empty or placeholder value fails the parse and reports a missing category.
        if (!Guid.TryParse(_categoryIdText, out var categoryId))
        {
            _message = "Category is required.";
            return;
        }

        // Looks up the category only within the current branch; unlike the dropdown query, this
        // lookup does not filter on IsActive.
        var category = await Db.MenuCategoriesCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == categoryId);
        if (category is null)
        {
            _message = "Selected category was not found.";
            return;
        }

        // Name and code are trimmed, a blank code becomes null, and a negative price becomes 0
        // (for example -5 gives 0); EstimatedCost starts at 0, and ImageUrl holds the whole data
        // URL, or null without an image.
        var item = new MenuItemCacheEntity
        {
            Id = Guid.NewGuid(),
            BranchId = _branchId,
            CategoryId = category.Id,
            Name = _name.Trim(),
            Code = string.IsNullOrWhiteSpace(_code) ? null : _code.Trim(),
            Price = _price < 0 ? 0 : _price,
            EstimatedCost = 0m,
            IsTaxable = _isTaxable,
            IsServiceChargeApplicable = _isServiceChargeApplicable,
            IsActive = _isActive,
            ImageUrl = _imagePreviewUrl
        };

        // The local row is saved before the sync entry is queued; if SaveChangesAsync throws,
        // nothing is enqueued and the page stays open.
        Db.MenuItemsCache.Add(item);
        await Db.SaveChangesAsync();

        // Besides the item, the payload carries the category's name, sort order and active flag,
        // plus the image as raw base64 with its file name and type rather than the data URL.
        // Anonymous members are serialized under the names written here.
        var payload = JsonSerializer.Serialize(new
        {
            id = item.Id,
            name = item.Name,
            code = item.Code,
            categoryId = item.CategoryId,
            categoryName = category.Name,
            categorySortOrder = category.SortOrder,
            categoryIsActive = category.IsActive,
            price = item.Price,
            isTaxable = item.IsTaxable,
            isServiceChargeApplicable = item.IsServiceChargeApplicable,
            isActive = item.IsActive,
            imageBase64 = _imageBase64,
            imageFileName = _imageFileName,
            imageContentType = _imageContentType,
            runInKitchen = false
        });

        // The queue entry is keyed by branch and item id and carries the module, entity and
        // operation strings shown.
        await SyncQueue.EnqueueAsync(
            SyncQueueFactory.Create(_branchId, "menu", "menu_item", item.Id, "item_create", payload));

        // Navigation happens only after both the save and the enqueue have completed.
        Navigation.NavigateTo("/master-data/menu-items");
    }

    /// <summary>
    /// Rebuilds the category list for the current branch with active rows only, sorted by SortOrder
    /// then Name; for example (1 Drinks), (0 Mains), (1 Desserts) give Mains, Desserts, Drinks.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        _categories.Clear();
        // AsNoTracking keeps these display-only rows out of the change tracker of the same context
        // that CreateAsync later saves through.
        var rows = await Db.MenuCategoriesCache.AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new CategoryOption(x.Id, x.Name))
            .ToListAsync();
        _categories.AddRange(rows);
    }

    private Task OnCategoryChanged(string value)
    {
        // A null value is stored as empty, so later parsing and rendering always see a string.
        _categoryIdText = value ?? string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the session and stores its branch id in _branchId, a side effect both callers rely on;
    /// a missing BranchId becomes Guid.Empty and returns false with a message.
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
    /// Id and display name of a category for the dropdown; the Id becomes the option value as text.
    /// </summary>
    private sealed record CategoryOption(Guid Id, string Name);
}
