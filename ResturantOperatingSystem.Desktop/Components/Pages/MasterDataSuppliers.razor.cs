/*
 * Shows one branch's suppliers as a create/edit form, a sortable and paged table, and a delete
 * confirmation, with all markup built in code in BuildRenderTree. Rows come from the local
 * SuppliersCache table, filtered by the branch of the current session. Each create, edit or delete
 * writes that table first, then enqueues a sync item with a JSON payload, then reloads the rows.
 * The first load, UI database actions and sync-status reloads all run under _dbGate, so only one
 * of them uses the shared context at a time. Sorting and paging run in memory over _rows on each
 * render, and _message with _hasError is the single status line shown above the form.
 */
using System.Linq;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Handles this route and builds its markup directly in BuildRenderTree below.
/// </summary>
[Route("/master-data/suppliers")]
public class MasterDataSuppliers : ComponentBase, IDisposable
{
    [Inject]
    private ISyncStatusStore SyncStatusStore { get; set; } = default!;

    [Inject]
    private ISyncQueueService SyncQueue { get; set; } = default!;

    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = default!;

    [Inject]
    private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Set again by every EnsureBranchAsync call, and every query, insert and sync item below is
    /// scoped to it.
    /// </summary>
    private Guid _branchId;
    /// <summary>
    /// Holds every supplier of the branch, unsorted. LoadAsync replaces its contents in place, and
    /// each render sorts and slices it for the current page.
    /// </summary>
    private readonly List<SupplierRow> _rows = [];
    /// <summary>
    /// Holds one status line. _hasError picks danger or info styling. Most actions clear it on
    /// entry, and the first failing check fills it.
    /// </summary>
    private string _message = string.Empty;
    private bool _hasError;
    private bool _showCreatePanel;
    /// <summary>
    /// When set, the form is in edit mode for this supplier. It decides the heading and whether
    /// Save or Create is shown, whatever _showCreatePanel says.
    /// </summary>
    private Guid? _editingSupplierId;
    private SupplierEditor _editor = new();
    /// <summary>
    /// Must be one of "name", "phone", "email" or "status". Any other key falls back to ascending
    /// by name in ApplySort.
    /// </summary>
    private string _sortKey = "name";
    private bool _sortDesc;
    /// <summary>
    /// Page numbers start at 1. LoadAsync lowers the page when the row count shrinks, and sorting
    /// or resizing resets it to 1.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 25;
    /// <summary>
    /// True from the moment a sync-triggered reload is scheduled until it finishes. Sync events
    /// that arrive in that window return at once and are not queued.
    /// </summary>
    private bool _isReloadingFromSync;
    /// <summary>
    /// Held by the first load, each sync reload and each change, so that none of them starts on
    /// the shared database context while another one is awaiting it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    /// <summary>
    /// _pendingDeleteSupplierId remembers which row the open dialog targets.
    /// _deleteConfirmationBusy blocks a second confirm, and a cancel, while a delete is running.
    /// </summary>
    private bool _showDeleteConfirmation;
    private bool _deleteConfirmationBusy;
    private Guid? _pendingDeleteSupplierId;
    /// <summary>
    /// These are the only sizes OnPageSizeValueChanged accepts. Each option's value and label are
    /// the same text.
    /// </summary>
    private static readonly List<InlineSelectOption> PageSizeOptions =
    [
        new("25", "25"),
        new("50", "50"),
        new("100", "100")
    ];

    /// <summary>
    /// Never less than 1, even with no rows. Example: 51 rows at size 25 gives ceil(2.04) = 3
    /// pages, and 0 rows gives max(1, 0) = 1.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_rows.Count / (double)_pageSize));
    /// <summary>
    /// Sorts all rows, then skips the earlier pages. Example: page 2 at size 25 skips 25 rows and
    /// takes the next 25.
    /// </summary>
    private List<SupplierRow> PagedRows => ApplySort(_rows)
        .Skip((_page - 1) * _pageSize)
        .Take(_pageSize)
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match nodes between renders. The
    /// table-row block reuses the same numbers for every supplier, which is allowed because they
    /// stay in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card suppliers-index");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<h4 class=\"m-0\">Suppliers</h4>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn btn-primary btn-sm");
        // The callback is created with this component as receiver, so the page re-renders after
        // the handler finishes without an explicit StateHasChanged.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCreatePanel));
        builder.AddMarkupContent(9, "<i class=\"bi bi-plus-circle me-1\"></i>Create Supplier");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert " + (_hasError ? "alert-danger" : "alert-info") + " py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        // The same card serves both create and edit. Only the heading and the primary button
        // depend on _editingSupplierId.
        if (_showCreatePanel || _editingSupplierId.HasValue)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card mb-3");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(17, "h6");
            builder.AddAttribute(18, "class", "m-0");
            builder.AddContent(19, _editingSupplierId.HasValue ? "Edit Supplier" : "Create Supplier");
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddContent(24, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "card-body");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "row g-3");
            // A cleared Name box becomes an empty string rather than null, keeping
            // SupplierEditor.Name non-null. The optional fields accept null.
            AddTextField(builder, 29, "col-md-6", "Name", _editor.Name, value => _editor.Name = value ?? string.Empty);
            AddTextField(builder, 30, "col-md-3", "Phone", _editor.Phone, value => _editor.Phone = value);
            AddTextField(builder, 31, "col-md-3", "Email", _editor.Email, value => _editor.Email = value);
            AddTextField(builder, 32, "col-md-9", "Address", _editor.Address, value => _editor.Address = value);
            AddTextField(builder, 33, "col-md-3", "Tax Registration No", _editor.TaxRegistrationNo, value => _editor.TaxRegistrationNo = value);

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "col-12");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "form-check");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "id", "supplierIsActive");
            builder.AddAttribute(40, "type", "checkbox");
            builder.AddAttribute(41, "class", "form-check-input");
            // The value is formatted for the checked attribute. SetUpdatesAttributeName tells the
            // renderer that the browser changes "checked" itself, so a re-render does not fight
            // what the user ticked.
            builder.AddAttribute(42, "checked", BindConverter.FormatValue(_editor.IsActive));
            builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _editor.IsActive = value, _editor.IsActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(44, "<label class=\"form-check-label\" for=\"supplierIsActive\">Active</label>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "mt-3 d-flex gap-2");
            if (_editingSupplierId.HasValue)
            {
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "type", "button");
                builder.AddAttribute(49, "class", "btn btn-primary btn-sm");
                // Save runs under the gate, so it cannot overlap a sync reload or another action
                // on the shared context.
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(SaveEditAsync)));
                builder.AddMarkupContent(51, "<i class=\"bi bi-floppy2 me-1\"></i>Save");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(CreateSupplierAsync)));
                builder.AddMarkupContent(56, "<i class=\"bi bi-plus-circle me-1\"></i>Create");
                builder.CloseElement();
            }

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddMarkupContent(61, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "card");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "table-responsive");
        builder.OpenElement(66, "table");
        builder.AddAttribute(67, "class", "table table-striped table-hover mb-0 align-middle");
        builder.OpenElement(68, "thead");
        builder.AddAttribute(69, "class", "table-light");
        builder.OpenElement(70, "tr");
        AddSortHeader(builder, 71, "name", "Name");
        AddSortHeader(builder, 72, "phone", "Phone");
        AddSortHeader(builder, 73, "email", "Email");
        AddSortHeader(builder, 74, "status", "Status");
        builder.AddMarkupContent(75, "<th class=\"text-end\">Actions</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(76, "tbody");
        // Read once per render so sorting and slicing happen a single time for both the empty
        // check and the loop.
        var pagedRows = PagedRows;
        if (pagedRows.Count == 0)
        {
            // colspan 5 spans the four sortable columns plus Actions.
            builder.AddMarkupContent(77, "<tr><td colspan=\"5\" class=\"text-center text-muted py-4\">No suppliers found.</td></tr>");
        }
        else
        {
            foreach (var row in pagedRows)
            {
                builder.OpenElement(78, "tr");
                builder.OpenElement(79, "td");
                builder.AddContent(80, row.Name);
                builder.CloseElement();
                builder.OpenElement(81, "td");
                builder.AddContent(82, string.IsNullOrWhiteSpace(row.Phone) ? "-" : row.Phone);
                builder.CloseElement();
                builder.OpenElement(83, "td");
                builder.AddContent(84, string.IsNullOrWhiteSpace(row.Email) ? "-" : row.Email);
                builder.CloseElement();
                builder.OpenElement(85, "td");
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "badge " + (row.IsActive ? "text-bg-success" : "text-bg-secondary"));
                builder.AddContent(88, row.IsActive ? "Active" : "Inactive");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(89, "td");
                builder.AddAttribute(90, "class", "text-end");
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "btn btn-sm btn-outline-primary");
                // Each foreach iteration gets its own row variable, so each button's lambda
                // captures the Id of its own row.
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(() => BeginEdit(row.Id))));
                builder.AddMarkupContent(94, "<i class=\"bi bi-pencil-square me-1\"></i>Edit");
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n");
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(() => PromptDeleteSupplierAsync(row.Id))));
                builder.AddMarkupContent(99, "<i class=\"bi bi-trash3 me-1\"></i>Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The pager, including the page-size selector, renders only when the rows need more than
        // one page.
        if (TotalPages > 1)
        {
            builder.OpenElement(100, "nav");
            builder.AddAttribute(101, "class", "orders-pagination mt-3 d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddAttribute(102, "aria-label", "Suppliers pagination");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "text-muted small");
            // Example: 60 rows at size 25 on page 3 shows "Page 3 of 3 (60 total)".
            builder.AddContent(107, $"Page {_page} of {TotalPages} ({_rows.Count} total)");
            builder.CloseElement();
            builder.AddMarkupContent(108, "<label for=\"suppliersPageSize\" class=\"small text-muted mb-0\">Page size</label>\n");
            builder.OpenComponent<InlineSelect>(109);
            // InlineSelect works with strings, so the size is passed as text and parsed back in
            // OnPageSizeValueChanged.
            builder.AddComponentParameter(110, "SelectedValue", _pageSize.ToString());
            builder.AddComponentParameter(111, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnPageSizeValueChanged));
            builder.AddComponentParameter(112, "Options", PageSizeOptions);
            builder.AddComponentParameter(113, "ContainerClass", "page-size-inline");
            builder.AddComponentParameter(114, "Placeholder", "25");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "btn-group");
            builder.AddAttribute(117, "role", "group");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "btn btn-outline-secondary");
            builder.AddAttribute(120, "disabled", _page <= 1);
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
            builder.AddMarkupContent(122, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Previous");
            builder.CloseElement();
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "class", "btn btn-outline-secondary");
            builder.AddAttribute(125, "disabled", _page >= TotalPages);
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddMarkupContent(127, "Next<i class=\"bi bi-arrow-right-circle ms-1\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The modal is always in the tree. IsOpen decides whether it shows, and IsBusy reflects a
        // running delete.
        builder.OpenComponent<ConfirmationModal>(128);
        builder.AddComponentParameter(129, "IsOpen", _showDeleteConfirmation);
        builder.AddComponentParameter(130, "Title", "Delete Supplier");
        builder.AddComponentParameter(131, "Message", "Delete this supplier?");
        builder.AddComponentParameter(132, "ConfirmText", "Delete");
        builder.AddComponentParameter(133, "CancelText", "Cancel");
        builder.AddComponentParameter(134, "IsDestructive", true);
        builder.AddComponentParameter(135, "IsBusy", _deleteConfirmationBusy);
        // Confirming takes the gate like every other database action. Cancelling needs no gate
        // because it only resets fields.
        builder.AddComponentParameter(136, "OnConfirm", EventCallback.Factory.Create(this, () => _dbGate.RunAsync(ConfirmDeleteAsync)));
        builder.AddComponentParameter(137, "OnCancel", EventCallback.Factory.Create(this, CloseDeleteConfirmation));
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives each field its own sequence space, so the inner numbers 0 to 6 repeat
    /// safely across calls. The caller's sequence tells the fields apart.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string columnClass, string label, string? value, Action<string?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, $"<label class=\"form-label\">{label}</label>\n");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "form-control");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        // The binder converts the changed text and passes it to setter. The current value is given
        // as the binding's existing value.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a clickable column header whose icon shows whether this key is the active sort and
    /// in which direction. It uses a region for the same reason as AddTextField.
    /// </summary>
    private void AddSortHeader(RenderTreeBuilder builder, int sequence, string key, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "class", "btn btn-link p-0 text-reset text-decoration-none");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort(key)));
        builder.AddContent(4, label + " ");
        builder.OpenElement(5, "i");
        builder.AddAttribute(6, "class", SortIcon(key));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The handler is subscribed before the first load. A sync event during that load therefore
    /// waits on _dbGate and reloads afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        await _dbGate.RunAsync(LoadAsync);
    }

    /// <summary>
    /// Called by the sync status store, possibly off the render thread. It schedules at most one
    /// reload at a time.
    /// </summary>
    private void OnSyncStatusChanged()
    {
        // InvokeAsync moves the work onto the component's dispatcher, and the returned task is
        // discarded so the event source does not wait.
        _ = InvokeAsync(async () =>
        {
            if (_isReloadingFromSync)
            {
                return;
            }

            // The flag is set before waiting on the gate, so events that arrive while a user
            // action holds the gate are dropped rather than stacking up.
            _isReloadingFromSync = true;
            await _dbGate.WaitAsync();
            try
            {
                // LoadAsync clears the message; the one for the change that queued this sync stays.
                var (message, hasError) = (_message, _hasError);
                await LoadAsync();
                // An empty message means the reload found a branch. Any message LoadAsync set,
                // such as the missing-branch error, takes priority over the saved one.
                if (_message.Length == 0)
                {
                    (_message, _hasError) = (message, hasError);
                }

                // Needed here because this path is not a UI event, so nothing else triggers a
                // re-render.
                StateHasChanged();
            }
            finally
            {
                _dbGate.Release();
                // The flag is cleared only after the gate is released, so an event arriving in
                // between is still skipped.
                _isReloadingFromSync = false;
            }
        });
    }

    /// <summary>
    /// Switches between create mode and a closed form. Example: with an edit open, the edit is
    /// cleared and the create panel opens with a blank, active editor. A second click closes it
    /// without resetting the editor.
    /// </summary>
    private void ToggleCreatePanel()
    {
        if (_editingSupplierId.HasValue)
        {
            _editingSupplierId = null;
        }

        _showCreatePanel = !_showCreatePanel;
        if (_showCreatePanel)
        {
            _editor = new SupplierEditor { IsActive = true };
        }
    }

    /// <summary>
    /// Resets the form to closed, with a blank editor that defaults to Active.
    /// </summary>
    private void CloseEditor()
    {
        _showCreatePanel = false;
        _editingSupplierId = null;
        _editor = new SupplierEditor { IsActive = true };
    }

    /// <summary>
    /// Loads the saved values of one supplier into the editor and switches the form to edit mode. A
    /// read-only query is enough because nothing is written back here.
    /// </summary>
    private async Task BeginEdit(Guid supplierId)
    {
        if (!await EnsureBranchAsync())
        {
            return;
        }

        var row = await Db.SuppliersCache
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == supplierId);
        // If the supplier has already gone from this branch, nothing changes and no message is
        // shown.
        if (row is null)
        {
            return;
        }

        _showCreatePanel = false;
        _editingSupplierId = supplierId;
        _editor = new SupplierEditor
        {
            Name = row.Name,
            Phone = row.Phone,
            Email = row.Email,
            Address = row.Address,
            TaxRegistrationNo = row.TaxRegistrationNo,
            IsActive = row.IsActive
        };
    }

    /// <summary>
    /// Validates the editor, inserts a new cache row, queues a "create" sync item, then closes the
    /// form and reloads. Any failed check leaves the form open, with the reason in _message.
    /// </summary>
    private async Task CreateSupplierAsync()
    {
        _message = string.Empty;
        _hasError = false;
        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!await ValidateEditorAsync(null))
        {
            return;
        }

        // The id is generated here, so the cache row and the sync payload carry the same value.
        var supplierId = Guid.NewGuid();
        var normalized = NormalizeEditor();

        Db.SuppliersCache.Add(new ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities.SupplierCacheEntity
        {
            Id = supplierId,
            BranchId = _branchId,
            Name = normalized.Name,
            Phone = normalized.Phone,
            Email = normalized.Email,
            Address = normalized.Address,
            TaxRegistrationNo = normalized.TaxRegistrationNo,
            IsActive = normalized.IsActive
        });
        // The local row is committed first, and the sync item is only enqueued after this save
        // returns.
        await Db.SaveChangesAsync();

        // The anonymous type's property names give the JSON keys exactly as written (id, name,
        // phone and so on), holding the normalized values.
        var payload = JsonSerializer.Serialize(new
        {
            id = supplierId,
            name = normalized.Name,
            phone = normalized.Phone,
            email = normalized.Email,
            address = normalized.Address,
            taxRegistrationNo = normalized.TaxRegistrationNo,
            isActive = normalized.IsActive
        });
        // The arguments are the branch, the strings "suppliers" and "supplier", the entity id, the
        // operation and the payload. Edit and delete use the same pattern with "update" and
        // "delete".
        var item = SyncQueueFactory.Create(
            _branchId,
            "suppliers",
            "supplier",
            supplierId,
            "create",
            payload);
        await SyncQueue.EnqueueAsync(item, CancellationToken.None);

        // LoadAsync clears _message on entry, so the confirmation is set after the reload.
        CloseEditor();
        await LoadAsync();
        _message = "Supplier created locally and queued for sync.";
    }

    /// <summary>
    /// Like CreateSupplierAsync, but it updates the existing row. Validation is passed the
    /// supplier's own id so its current name is not counted as a duplicate.
    /// </summary>
    private async Task SaveEditAsync()
    {
        _message = string.Empty;
        _hasError = false;
        if (_editingSupplierId is null)
        {
            return;
        }

        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!await ValidateEditorAsync(_editingSupplierId.Value))
        {
            return;
        }

        // This query is tracked, unlike the reads, so setting the properties below and calling
        // SaveChangesAsync writes an update.
        var supplier = await Db.SuppliersCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == _editingSupplierId.Value);
        if (supplier is null)
        {
            // The supplier may have been removed, for example by a delete or a sync reload, while
            // the form was open. The form stays open with this error.
            _message = "Supplier no longer exists.";
            _hasError = true;
            return;
        }

        var normalized = NormalizeEditor();
        supplier.Name = normalized.Name;
        supplier.Phone = normalized.Phone;
        supplier.Email = normalized.Email;
        supplier.Address = normalized.Address;
        supplier.TaxRegistrationNo = normalized.TaxRegistrationNo;
        supplier.IsActive = normalized.IsActive;
        await Db.SaveChangesAsync();

        var payload = JsonSerializer.Serialize(new
        {
            id = supplier.Id,
            name = normalized.Name,
            phone = normalized.Phone,
            email = normalized.Email,
            address = normalized.Address,
            taxRegistrationNo = normalized.TaxRegistrationNo,
            isActive = normalized.IsActive
        });
        var item = SyncQueueFactory.Create(
            _branchId,
            "suppliers",
            "supplier",
            supplier.Id,
            "update",
            payload);
        await SyncQueue.EnqueueAsync(item, CancellationToken.None);

        CloseEditor();
        await LoadAsync();
        _message = "Supplier updated locally and queued for sync.";
    }

    /// <summary>
    /// This only opens the confirmation dialog. ConfirmDeleteAsync does the
    /// actual delete. A supplier that has already gone from this branch opens no dialog.
    /// </summary>
    private async Task PromptDeleteSupplierAsync(Guid supplierId)
    {
        _message = string.Empty;
        _hasError = false;
        if (!await EnsureBranchAsync())
        {
            return;
        }

        var supplier = await Db.SuppliersCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == supplierId);
        if (supplier is null)
        {
            return;
        }

        _pendingDeleteSupplierId = supplierId;
        _showDeleteConfirmation = true;
    }

    /// <summary>
    /// Does nothing while a delete is running, so a cancel click cannot clear
    /// _pendingDeleteSupplierId under ConfirmDeleteAsync.
    /// </summary>
    private void CloseDeleteConfirmation()
    {
        if (_deleteConfirmationBusy)
        {
            return;
        }

        _showDeleteConfirmation = false;
        _pendingDeleteSupplierId = null;
    }

    /// <summary>
    /// Removes the pending supplier from the cache, queues a "delete" sync item whose payload holds
    /// only the id, and closes any edit form open on that supplier before reloading.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        // Guards against a double click on Delete and against a confirm that arrives after the
        // dialog was reset.
        if (_deleteConfirmationBusy || _pendingDeleteSupplierId is null)
        {
            return;
        }

        _deleteConfirmationBusy = true;
        try
        {
            var supplierId = _pendingDeleteSupplierId.Value;
            // Looked up again because the row may have gone since the dialog opened.
            var supplier = await Db.SuppliersCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == supplierId);
            if (supplier is null)
            {
                // Cleared first, because CloseDeleteConfirmation does not close while it is set.
                _deleteConfirmationBusy = false;
                CloseDeleteConfirmation();
                return;
            }

            Db.SuppliersCache.Remove(supplier);
            await Db.SaveChangesAsync();

            var payload = JsonSerializer.Serialize(new { id = supplierId });
            var item = SyncQueueFactory.Create(
                _branchId,
                "suppliers",
                "supplier",
                supplierId,
                "delete",
                payload);
            await SyncQueue.EnqueueAsync(item, CancellationToken.None);

            // Closing the form keeps a later Save from targeting the deleted row.
            if (_editingSupplierId == supplierId)
            {
                CloseEditor();
            }

            // The busy flag must drop before the close takes effect. The finally block below
            // clears it again for the path where an exception is thrown.
            _deleteConfirmationBusy = false;
            CloseDeleteConfirmation();
            await LoadAsync();
            _message = "Supplier deleted locally and queued for sync.";
        }
        finally
        {
            _deleteConfirmationBusy = false;
        }
    }

    /// <summary>
    /// Reloads _rows from the cache for the current branch, sorted later at render time. It clears
    /// _message first, so callers set their success text afterwards.
    /// </summary>
    private async Task LoadAsync()
    {
        _message = string.Empty;
        _hasError = false;
        if (!await EnsureBranchAsync())
        {
            // Without a branch the table empties and EnsureBranchAsync's error stays in _message.
            _rows.Clear();
            return;
        }

        var rows = await Db.SuppliersCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .Select(x => new SupplierRow(
                x.Id,
                x.Name,
                x.Phone,
                x.Email,
                x.IsActive))
            .ToListAsync();

        _rows.Clear();
        _rows.AddRange(rows);
        // Keeps the page in range after rows shrink. Example: 51 rows at size 25 on page 3, after
        // one delete 50 rows give 2 pages, so the page becomes 2.
        if (_page > TotalPages)
        {
            _page = TotalPages;
        }
    }

    /// <summary>
    /// Reads the session on every call, so a branch change takes effect on the next action. A
    /// session without a branch sets the error message and returns false.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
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
    /// Checks the editor in a fixed order and stops at the first failure, setting _message and
    /// _hasError. Length limits apply to trimmed text: name 200, phone 50, email 256, address 400,
    /// tax number 100.
    /// </summary>
    private async Task<bool> ValidateEditorAsync(Guid? supplierId)
    {
        // The name is required. Whitespace-only input trims to empty and fails the check below.
        var name = (_editor.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _message = "Supplier name is required.";
            _hasError = true;
            return false;
        }

        if (name.Length > 200)
        {
            _message = "Supplier name cannot exceed 200 characters.";
            _hasError = true;
            return false;
        }

        // Optional fields that are blank or whitespace-only skip their checks, and NormalizeEditor
        // stores them as null.
        if (!string.IsNullOrWhiteSpace(_editor.Phone) && _editor.Phone.Trim().Length > 50)
        {
            _message = "Phone cannot exceed 50 characters.";
            _hasError = true;
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_editor.Email))
        {
            var email = _editor.Email.Trim();
            if (email.Length > 256)
            {
                _message = "Email cannot exceed 256 characters.";
                _hasError = true;
                return false;
            }

            // The format is checked with the DataAnnotations EmailAddressAttribute on the trimmed
            // text.
            if (!new EmailAddressAttribute().IsValid(email))
            {
                _message = "Enter a valid email address.";
                _hasError = true;
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(_editor.Address) && _editor.Address.Trim().Length > 400)
        {
            _message = "Address cannot exceed 400 characters.";
            _hasError = true;
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_editor.TaxRegistrationNo) && _editor.TaxRegistrationNo.Trim().Length > 100)
        {
            _message = "Tax registration no cannot exceed 100 characters.";
            _hasError = true;
            return false;
        }

        // Duplicates are matched without regard to case. Example: "  Acme " trims to "Acme",
        // becomes "acme", and clashes with an existing "ACME" in the same branch.
        var lowerName = name.ToLower();
        // When editing, the supplier's own row is left out, so saving without renaming is not
        // flagged. Other branches are never compared.
        var duplicate = await Db.SuppliersCache
            .AsNoTracking()
            .AnyAsync(x => x.BranchId == _branchId && x.Id != (supplierId ?? Guid.Empty) && x.Name.ToLower() == lowerName);
        if (duplicate)
        {
            _message = "A supplier with this name already exists in the selected branch.";
            _hasError = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Produces the values that are stored and sent: the name is trimmed, and each optional field
    /// is trimmed or turned into null when blank.
    /// </summary>
    private NormalizedSupplier NormalizeEditor()
    {
        return new NormalizedSupplier(
            (_editor.Name ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(_editor.Phone) ? null : _editor.Phone.Trim(),
            string.IsNullOrWhiteSpace(_editor.Email) ? null : _editor.Email.Trim(),
            string.IsNullOrWhiteSpace(_editor.Address) ? null : _editor.Address.Trim(),
            string.IsNullOrWhiteSpace(_editor.TaxRegistrationNo) ? null : _editor.TaxRegistrationNo.Trim(),
            _editor.IsActive);
    }

    /// <summary>
    /// Clicking the active column flips its direction. Clicking another column sorts that column
    /// ascending. Either way the view returns to page 1.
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
    /// Returns the Bootstrap icon class: a neutral arrow for inactive columns and an up or down
    /// sort icon for the active one.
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
    /// Every key except name breaks ties by name ascending, even when the main order is descending.
    /// With the default comparers, null phones or emails come first when ascending, and for status,
    /// Inactive (false) sorts before Active.
    /// </summary>
    private IEnumerable<SupplierRow> ApplySort(IEnumerable<SupplierRow> rows)
    {
        return _sortKey switch
        {
            "name" => _sortDesc ? rows.OrderByDescending(x => x.Name) : rows.OrderBy(x => x.Name),
            "phone" => _sortDesc ? rows.OrderByDescending(x => x.Phone).ThenBy(x => x.Name) : rows.OrderBy(x => x.Phone).ThenBy(x => x.Name),
            "email" => _sortDesc ? rows.OrderByDescending(x => x.Email).ThenBy(x => x.Name) : rows.OrderBy(x => x.Email).ThenBy(x => x.Name),
            "status" => _sortDesc ? rows.OrderByDescending(x => x.IsActive).ThenBy(x => x.Name) : rows.OrderBy(x => x.IsActive).ThenBy(x => x.Name),
            _ => rows.OrderBy(x => x.Name)
        };
    }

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
    /// Values other than 25, 50 or 100, or text that does not parse, are ignored. A valid change
    /// returns to page 1.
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
    /// Stops at page 1. The Previous button is also disabled there.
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
    /// Stops at the last page, matching the disabled state of the Next button.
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
    /// Unsubscribes so the status store no longer calls into this component once it is removed.
    /// </summary>
    public void Dispose()
    {
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
    }

    /// <summary>
    /// Holds the raw form input. Values are only trimmed and checked when Create or Save runs.
    /// </summary>
    private sealed class SupplierEditor
    {
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? TaxRegistrationNo { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Holds the trimmed values, with blanks as null, that are written to the cache and serialized
    /// into the sync payload.
    /// </summary>
    private sealed record NormalizedSupplier(
        string Name,
        string? Phone,
        string? Email,
        string? Address,
        string? TaxRegistrationNo,
        bool IsActive);

    /// <summary>
    /// Holds the columns the table shows for one cached supplier, with the Id that the Edit and
    /// Delete buttons use.
    /// </summary>
    private sealed record SupplierRow(
        Guid Id,
        string Name,
        string? Phone,
        string? Email,
        bool IsActive);
}
