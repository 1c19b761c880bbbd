/*
 * Lists, creates, edits and deletes the stock items of the active branch in the local database
 * cache, and queues every change as a sync operation. The table works on _rows, which LoadAsync
 * fills with all of the branch's items; sorting and paging happen in memory each time the page
 * renders. Every change first calls EnsureBranchAsync, so it acts on the session's current branch.
 * It then validates the editor, writes through the shared DbContext, enqueues a JSON payload, and
 * reloads the list. The initial load, each change and each sync-triggered reload all run one at a
 * time under _dbGate.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Application;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Rendered by hand-written BuildRenderTree code instead of Razor markup. The sequence numbers
/// passed to the builder must stay fixed for each element, because Blazor matches them between
/// renders to compute its diffs.
/// </summary>
[Route("/master-data/stock-items")]
public class MasterDataStockItems : ComponentBase, IDisposable
{
    [Inject]
    private ISyncStatusStore SyncStatusStore { get; set; } = null!;

    [Inject]
    private ISyncQueueService SyncQueue { get; set; } = null!;

    [Inject]
    private ILocalSessionStore SessionStore { get; set; } = null!;

    /// <summary>
    /// This single context is used by the load and by every change. That sharing is why each
    /// database path goes through _dbGate, since a DbContext does not allow a second operation to
    /// start while another one is still awaited.
    /// </summary>
    [Inject]
    private DesktopDbContext Db { get; set; } = null!;

    /// <summary>
    /// Holds every item of the branch from the last load, unsorted. PagedRows sorts and slices it
    /// on each read, and BeginEdit looks rows up here instead of querying the database.
    /// </summary>
    private readonly List<StockItemRow> _rows = [];
    /// <summary>
    /// Built from the enum's names in declaration order. These names are also the strings stored in
    /// Uom, and TryValidateEditor parses them back into the enum.
    /// </summary>
    private readonly List<string> _uomOptions = Enum.GetNames<UnitOfMeasure>().ToList();

    /// <summary>
    /// Set as a side effect of each EnsureBranchAsync call. Later queries in the same operation
    /// rely on it, including ConfirmDeleteAsync, which uses the value left by PromptDeleteAsync.
    /// </summary>
    private Guid _branchId;
    private string _message = string.Empty;
    private bool _hasError;
    private bool _showEditor;
    /// <summary>
    /// Null means the editor is in create mode. A value is the id of the row being edited, and it
    /// decides both the editor title and whether the Save or the Create button is shown.
    /// </summary>
    private Guid? _editingStockItemId;
    private StockItemEditor _editor = new();
    private string _sortKey = "name";
    private bool _sortDesc;
    private int _page = 1;
    private int _pageSize = 25;
    /// <summary>
    /// Set before the gate is awaited, so any sync event that arrives while a reload is pending or
    /// running is dropped instead of queuing a second reload.
    /// </summary>
    private bool _isReloadingFromSync;
    /// <summary>
    /// Held by the first load, each sync reload and each change, so that none of them starts on
    /// the shared database context while another one is awaiting it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    /// <summary>
    /// These four fields form the state of the delete dialog. The pending id is set only by
    /// PromptDeleteAsync and cleared by CloseDeleteConfirmation.
    /// </summary>
    private bool _showDeleteConfirmation;
    private bool _deleteConfirmationBusy;
    private Guid? _pendingDeleteStockItemId;
    private string _deleteConfirmationMessage = string.Empty;
    /// <summary>
    /// The values here must match the ones OnPageSizeValueChanged accepts (25, 50 and 100). Any
    /// other value is ignored.
    /// </summary>
    private static readonly List<InlineSelectOption> PageSizeOptions =
    [
        new("25", "25", false),
        new("50", "50", false),
        new("100", "100", false)
    ];

    /// <summary>
    /// Rebuilt on every access, and so on every render. No option is marked as selected here,
    /// because the current choice is passed separately as SelectedValue.
    /// </summary>
    private IReadOnlyList<InlineSelectOption> UomDropdownOptions =>
        _uomOptions
            .Select(x => new InlineSelectOption(x, x, false))
            .ToList();

    /// <summary>
    /// An empty list still counts as one page, so _page never drops below 1. For example, 51 rows
    /// at a page size of 25 give ceil(2.04) = 3 pages.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling((double)_rows.Count / _pageSize));
    /// <summary>
    /// Sorts the whole list before slicing it, so paging follows the current sort. For example,
    /// page 2 at size 25 skips the first 25 sorted rows and takes the next 25.
    /// </summary>
    private List<StockItemRow> PagedRows =>
        ApplySort(_rows).Skip((_page - 1) * _pageSize).Take(_pageSize).ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card stock-items-index");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<h2 class=\"m-0\">Stock Items</h2>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn btn-primary");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreate));
        builder.AddMarkupContent(9, "<i class=\"bi bi-plus-circle me-1\"></i>Create Stock Item");
        builder.CloseElement();
        builder.CloseElement();

        // The alert appears only when a message is set. _hasError picks the danger style for
        // errors and the info style for success notes.
        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert " + (_hasError ? "alert-danger" : "alert-info") + " py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        if (_showEditor)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card mb-3");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(17, "h6");
            builder.AddAttribute(18, "class", "m-0");
            builder.AddContent(19, _editingStockItemId.HasValue ? "Edit Stock Item" : "Create Stock Item");
            builder.CloseElement();
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddContent(25, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "card-body");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "row g-3");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-md-6");
            builder.AddMarkupContent(33, "<label class=\"form-label\">Name</label>");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "class", "form-control");
            builder.AddAttribute(36, "value", BindConverter.FormatValue(_editor.Name));
            // This is the expanded form of @bind. The value is written out through BindConverter,
            // and the onchange binder writes the typed text back into _editor when the field loses
            // focus.
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editor.Name = value, _editor.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col-md-3");
            builder.AddMarkupContent(41, "<label class=\"form-label\">Code</label>");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "class", "form-control");
            builder.AddAttribute(44, "value", BindConverter.FormatValue(_editor.Code));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _editor.Code = value, _editor.Code));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "col-md-3");
            builder.AddMarkupContent(49, "<label class=\"form-label\">UOM</label>");
            builder.OpenComponent<InlineSelect>(50);
            // A blank selection from the dropdown is ignored by OnEditorUomChanged, so the editor
            // keeps its previous unit.
            builder.AddComponentParameter(51, "SelectedValue", _editor.Uom);
            builder.AddComponentParameter(52, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnEditorUomChanged));
            builder.AddComponentParameter(53, "Options", UomDropdownOptions);
            builder.AddComponentParameter(54, "Placeholder", "Select UOM");
            builder.AddComponentParameter(55, "ContainerClass", "w-100");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-md-3");
            builder.AddMarkupContent(59, "<label class=\"form-label\">Reorder</label>");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "class", "form-control");
            builder.AddAttribute(62, "type", "number");
            builder.AddAttribute(63, "step", "0.0001");
            // Invariant culture is used on both the output and the parse side, because number
            // inputs exchange values with a '.' decimal separator whatever the user's locale is.
            builder.AddAttribute(64, "value", BindConverter.FormatValue(_editor.ReorderLevel, CultureInfo.InvariantCulture));
            builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => _editor.ReorderLevel = value, _editor.ReorderLevel, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "col-12");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "form-check");
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "id", "stockItemIsActive");
            builder.AddAttribute(73, "type", "checkbox");
            builder.AddAttribute(74, "class", "form-check-input");
            builder.AddAttribute(75, "checked", BindConverter.FormatValue(_editor.IsActive));
            builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _editor.IsActive = value, _editor.IsActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(78, "<label class=\"form-check-label\" for=\"stockItemIsActive\">Active</label>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "mt-3 d-flex gap-2");
            if (_editingStockItemId.HasValue)
            {
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "type", "button");
                builder.AddAttribute(84, "class", "btn btn-primary btn-sm");
                // Save and Create both touch the database, so they run under _dbGate and cannot
                // overlap with a sync reload or another change.
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(SaveEditAsync)));
                builder.AddMarkupContent(86, "<i class=\"bi bi-floppy2 me-1\"></i>Save");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "type", "button");
                builder.AddAttribute(89, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(CreateAsync)));
                builder.AddMarkupContent(91, "<i class=\"bi bi-plus-circle me-1\"></i>Create");
                builder.CloseElement();
            }

            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddMarkupContent(96, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "card");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "table-responsive");
        builder.OpenElement(101, "table");
        builder.AddAttribute(102, "class", "table table-striped table-hover mb-0 align-middle");

        builder.OpenElement(103, "thead");
        builder.AddAttribute(104, "class", "table-light");
        builder.OpenElement(105, "tr");

        builder.OpenElement(106, "th");
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "class", "btn btn-link p-0 text-reset text-decoration-none");
        // Each header button calls ToggleSort with its key. The key must match one of the cases in
        // ApplySort and the string passed to SortIcon.
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort("name")));
        builder.AddContent(110, "Name ");
        builder.OpenElement(111, "i");
        builder.AddAttribute(112, "class", SortIcon("name"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(114, "th");
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "btn btn-link p-0 text-reset text-decoration-none");
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort("code")));
        builder.AddContent(118, "Code ");
        builder.OpenElement(119, "i");
        builder.AddAttribute(120, "class", SortIcon("code"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(122, "th");
        builder.OpenElement(123, "button");
        builder.AddAttribute(124, "class", "btn btn-link p-0 text-reset text-decoration-none");
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort("uom")));
        builder.AddContent(126, "UOM ");
        builder.OpenElement(127, "i");
        builder.AddAttribute(128, "class", SortIcon("uom"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(130, "th");
        builder.OpenElement(131, "button");
        builder.AddAttribute(132, "class", "btn btn-link p-0 text-reset text-decoration-none");
        builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort("reorder")));
        builder.AddContent(134, "Reorder ");
        builder.OpenElement(135, "i");
        builder.AddAttribute(136, "class", SortIcon("reorder"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(138, "th");
        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "btn btn-link p-0 text-reset text-decoration-none");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort("status")));
        builder.AddContent(142, "Status ");
        builder.OpenElement(143, "i");
        builder.AddAttribute(144, "class", SortIcon("status"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(145, "<th class=\"text-end\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(147, "tbody");
        // Read once into a local, because every access to PagedRows sorts and copies the list
        // again.
        var pagedRows = PagedRows;
        if (pagedRows.Count == 0)
        {
            // The colspan of 6 matches the five sortable headers plus the actions column.
            builder.AddMarkupContent(148, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No stock items found.</td></tr>");
        }
        else
        {
            foreach (var row in pagedRows)
            {
                builder.OpenElement(149, "tr");

                builder.OpenElement(150, "td");
                builder.AddContent(151, row.Name);
                builder.CloseElement();

                builder.OpenElement(153, "td");
                builder.AddContent(154, string.IsNullOrWhiteSpace(row.Code) ? "-" : row.Code);
                builder.CloseElement();

                builder.OpenElement(156, "td");
                builder.AddContent(157, row.Uom);
                builder.CloseElement();

                builder.OpenElement(159, "td");
                // Shows up to four decimals with trailing zeros removed, matching the input's
                // 0.0001 step. For example, 2.5000 shows as "2.5", and a null level shows as "-".
                builder.AddContent(160, row.ReorderLevel?.ToString("0.####") ?? "-");
                builder.CloseElement();

                builder.OpenElement(162, "td");
                if (row.IsActive)
                {
                    builder.AddMarkupContent(163, "<span class=\"badge text-bg-success\">Active</span>");
                }
                else
                {
                    builder.AddMarkupContent(164, "<span class=\"badge text-bg-secondary\">Inactive</span>");
                }
                builder.CloseElement();

                builder.OpenElement(166, "td");
                builder.AddAttribute(167, "class", "text-end");
                builder.OpenElement(168, "button");
                builder.AddAttribute(169, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(170, "type", "button");
                // Edit only reads _rows, so it does not go through the gate. Delete queries the
                // database and does, and each lambda captures its own row, because the foreach
                // variable is new on every iteration.
                builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(row.Id)));
                builder.AddMarkupContent(172, "<i class=\"bi bi-pencil-square me-1\"></i>Edit");
                builder.CloseElement();
                builder.OpenElement(174, "button");
                builder.AddAttribute(175, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(176, "type", "button");
                builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dbGate.RunAsync(() => PromptDeleteAsync(row.Id))));
                builder.AddMarkupContent(178, "<i class=\"bi bi-trash3 me-1\"></i>Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The page-size selector is inside this block, so it appears only when the list spans more
        // than one page.
        if (TotalPages > 1)
        {
            builder.OpenElement(179, "nav");
            builder.AddAttribute(180, "class", "orders-pagination mt-3 d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddAttribute(181, "aria-label", "Stock items pagination");

            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "text-muted small");
            builder.AddContent(186, "Page ");
            builder.AddContent(187, _page);
            builder.AddContent(188, " of ");
            builder.AddContent(189, TotalPages);
            builder.AddContent(190, " (");
            builder.AddContent(191, _rows.Count);
            builder.AddContent(192, " total)");
            builder.CloseElement();
            builder.AddMarkupContent(194, "<label for=\"stockItemsPageSize\" class=\"small text-muted mb-0\">Page size</label>");
            builder.OpenComponent<InlineSelect>(195);
            builder.AddComponentParameter(196, "SelectedValue", _pageSize.ToString());
            builder.AddComponentParameter(197, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnPageSizeValueChanged));
            builder.AddComponentParameter(198, "Options", PageSizeOptions);
            builder.AddComponentParameter(199, "ContainerClass", "page-size-inline");
            builder.AddComponentParameter(200, "Placeholder", "25");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "btn-group");
            builder.AddAttribute(204, "role", "group");
            builder.OpenElement(205, "button");
            builder.AddAttribute(206, "class", "btn btn-outline-secondary");
            builder.AddAttribute(207, "disabled", _page <= 1);
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
            builder.AddMarkupContent(209, "<i class=\"bi bi-arrow-left-circle me-1\"></i>Previous");
            builder.CloseElement();
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "btn btn-outline-secondary");
            // Also disabled on the last page, so NextPage's own bound check is a second guard.
            builder.AddAttribute(213, "disabled", _page >= TotalPages);
            builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddMarkupContent(215, "Next<i class=\"bi bi-arrow-right-circle ms-1\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        // IsBusy reflects _deleteConfirmationBusy while a deletion is running. Confirm goes
        // through the gate because ConfirmDeleteAsync writes to the database.
        builder.OpenComponent<ConfirmationModal>(217);
        builder.AddComponentParameter(218, "IsOpen", _showDeleteConfirmation);
        builder.AddComponentParameter(219, "Title", "Delete Stock Item");
        builder.AddComponentParameter(220, "Message", _deleteConfirmationMessage);
        builder.AddComponentParameter(221, "ConfirmText", "Delete");
        builder.AddComponentParameter(222, "CancelText", "Cancel");
        builder.AddComponentParameter(223, "IsDestructive", true);
        builder.AddComponentParameter(224, "IsBusy", _deleteConfirmationBusy);
        builder.AddComponentParameter(225, "OnConfirm", EventCallback.Factory.Create(this, () => _dbGate.RunAsync(ConfirmDeleteAsync)));
        builder.AddComponentParameter(226, "OnCancel", EventCallback.Factory.Create(this, CloseDeleteConfirmation));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes before the first load, so a sync that finishes during the load still triggers a
    /// reload. That reload waits on the gate until the first load is done.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        await _dbGate.RunAsync(LoadAsync);
    }

    /// <summary>
    /// Sync events can come from outside the renderer's context, so the work is marshalled with
    /// InvokeAsync. The check and the set of _isReloadingFromSync run before any await, so two
    /// events cannot both pass the check. StateHasChanged is needed because this path is not a UI
    /// event that Blazor re-renders after.
    /// </summary>
    private void OnSyncStatusChanged()
    {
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
                // LoadAsync clears the message; the one for the change that queued this sync stays.
                var (message, hasError) = (_message, _hasError);
                await LoadAsync();
                // A message from LoadAsync itself, such as the missing-branch error, takes
                // precedence over the restored one.
                if (_message.Length == 0)
                {
                    (_message, _hasError) = (message, hasError);
                }

                StateHasChanged();
            }
            finally
            {
                // Released before the flag is cleared, so a later event can start a fresh reload.
                _dbGate.Release();
                _isReloadingFromSync = false;
            }
        });
    }

    private void BeginCreate()
    {
        _showEditor = true;
        _editingStockItemId = null;
        // A new create starts active with Kilogram as the unit, whatever was in the editor before.
        _editor = new StockItemEditor
        {
            IsActive = true,
            Uom = UnitOfMeasure.Kilogram.ToString()
        };
    }

    private void BeginEdit(Guid stockItemId)
    {
        // The row comes from the cached list, so the editor shows values from the last load. If
        // the row is gone, the click does nothing.
        var row = _rows.FirstOrDefault(x => x.Id == stockItemId);
        if (row is null)
        {
            return;
        }

        _showEditor = true;
        _editingStockItemId = stockItemId;
        _editor = new StockItemEditor
        {
            Name = row.Name,
            Code = row.Code,
            Uom = row.Uom,
            ReorderLevel = row.ReorderLevel,
            IsActive = row.IsActive
        };
    }

    /// <summary>
    /// Replacing the editor with a fresh instance drops any unsaved input, so reopening the editor
    /// never shows stale values.
    /// </summary>
    private void CloseEditor()
    {
        _showEditor = false;
        _editingStockItemId = null;
        _editor = new StockItemEditor();
    }

    private Task OnEditorUomChanged(string value)
    {
        // Ignores the empty value that InlineSelect passes for its placeholder, so the unit is
        // never cleared.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _editor.Uom = value;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Steps run in order: check the branch, validate, check for a duplicate, save locally,
    /// enqueue, reload. Any failure before the save leaves both the database and the queue
    /// untouched, and the message is set by the step that failed.
    /// </summary>
    private async Task CreateAsync()
    {
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!TryValidateEditor(out var normalizedName, out var normalizedCode, out var parsedUom))
        {
            return;
        }

        // The duplicate check compares names case-insensitively within the branch, so "Flour"
        // blocks "flour". Code is not checked for uniqueness.
        var exists = await Db.StockItemsCache
            .AsNoTracking()
            .AnyAsync(x => x.BranchId == _branchId && x.Name.ToLower() == normalizedName.ToLower());

        if (exists)
        {
            _message = "A stock item with this name already exists in the selected branch.";
            _hasError = true;
            return;
        }

        // The id is created here so the local row and the queued operation share it.
        var stockItemId = Guid.NewGuid();
        Db.StockItemsCache.Add(new StockItemCacheEntity
        {
            Id = stockItemId,
            BranchId = _branchId,
            Name = normalizedName,
            Code = normalizedCode,
            Uom = parsedUom.ToString(),
            ReorderLevel = _editor.ReorderLevel,
            IsActive = _editor.IsActive
        });

        // Saved before enqueueing, so a failure in the save leaves no queued operation for a row
        // that does not exist.
        await Db.SaveChangesAsync();

        // The keys use snake_case. The branch is not part of the payload; it is passed to
        // SyncQueueFactory.Create instead.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            id = stockItemId,
            name = normalizedName,
            code = normalizedCode,
            uom = parsedUom.ToString(),
            reorder_level = _editor.ReorderLevel,
            is_active = _editor.IsActive
        });

        await SyncQueue.EnqueueAsync(
            SyncQueueFactory.Create(_branchId, "inventory", "stock_item", stockItemId, "stock_item_create", payload),
            CancellationToken.None);
        CloseEditor();
        // LoadAsync clears _message, so the success note must be set after it.
        await LoadAsync();
        _message = "Stock item created locally and queued for sync.";
    }

    /// <summary>
    /// Follows the same order as CreateAsync, but works on an existing row of the current branch
    /// and queues a stock_item_update operation.
    /// </summary>
    private async Task SaveEditAsync()
    {
        _message = string.Empty;
        _hasError = false;

        if (_editingStockItemId is null)
        {
            return;
        }

        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!TryValidateEditor(out var normalizedName, out var normalizedCode, out var parsedUom))
        {
            return;
        }

        // Excludes the item itself, so saving without renaming, or changing only the letter case
        // of its own name, is not reported as a duplicate.
        var duplicate = await Db.StockItemsCache
            .AsNoTracking()
            .AnyAsync(x => x.BranchId == _branchId
                           && x.Id != _editingStockItemId.Value
                           && x.Name.ToLower() == normalizedName.ToLower());

        if (duplicate)
        {
            _message = "A stock item with this name already exists in the selected branch.";
            _hasError = true;
            return;
        }

        // Loaded with tracking, unlike the lookups above, so the property changes below are
        // detected and written by SaveChangesAsync.
        var entity = await Db.StockItemsCache
            .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == _editingStockItemId.Value);

        // Covers a row removed since the editor opened, for example by a sync reload or a delete.
        if (entity is null)
        {
            _message = "Stock item no longer exists.";
            _hasError = true;
            return;
        }

        entity.Name = normalizedName;
        entity.Code = normalizedCode;
        entity.Uom = parsedUom.ToString();
        entity.ReorderLevel = _editor.ReorderLevel;
        entity.IsActive = _editor.IsActive;

        await Db.SaveChangesAsync();

        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            id = entity.Id,
            name = normalizedName,
            code = normalizedCode,
            uom = parsedUom.ToString(),
            reorder_level = _editor.ReorderLevel,
            is_active = _editor.IsActive
        });

        await SyncQueue.EnqueueAsync(
            SyncQueueFactory.Create(_branchId, "inventory", "stock_item", entity.Id, "stock_item_update", payload),
            CancellationToken.None);
        CloseEditor();
        await LoadAsync();
        _message = "Stock item updated locally and queued for sync.";
    }

    /// <summary>
    /// Reads the row again so the dialog shows its current name. If the row is already gone, it
    /// returns without opening the dialog or showing any message.
    /// </summary>
    private async Task PromptDeleteAsync(Guid stockItemId)
    {
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            return;
        }

        var entity = await Db.StockItemsCache
            .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == stockItemId);

        if (entity is null)
        {
            return;
        }

        _pendingDeleteStockItemId = stockItemId;
        _deleteConfirmationMessage = $"Delete stock item {entity.Name}?";
        _showDeleteConfirmation = true;
    }

    /// <summary>
    /// While a deletion is running, Cancel is ignored, so the pending id cannot be cleared partway
    /// through ConfirmDeleteAsync.
    /// </summary>
    private void CloseDeleteConfirmation()
    {
        if (_deleteConfirmationBusy)
        {
            return;
        }

        _showDeleteConfirmation = false;
        _pendingDeleteStockItemId = null;
        _deleteConfirmationMessage = string.Empty;
    }

    private async Task ConfirmDeleteAsync()
    {
        // Guards against a second confirm click, and against a confirm arriving after the dialog
        // was closed.
        if (_deleteConfirmationBusy || _pendingDeleteStockItemId is null)
        {
            return;
        }

        _deleteConfirmationBusy = true;
        try
        {
            var stockItemId = _pendingDeleteStockItemId.Value;
            // Relies on _branchId as PromptDeleteAsync left it, since no new branch check is made
            // here.
            var entity = await Db.StockItemsCache
                .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == stockItemId);

            if (entity is null)
            {
                // Cleared first, because CloseDeleteConfirmation does not close while it is set.
                _deleteConfirmationBusy = false;
                CloseDeleteConfirmation();
                return;
            }

            Db.StockItemsCache.Remove(entity);
            await Db.SaveChangesAsync();

            var payload = System.Text.Json.JsonSerializer.Serialize(new { id = stockItemId });
            await SyncQueue.EnqueueAsync(
                SyncQueueFactory.Create(_branchId, "inventory", "stock_item", stockItemId, "stock_item_delete", payload),
                CancellationToken.None);

            // Closes the editor if it was open on the deleted item, so a later Save cannot target
            // a missing row.
            if (_editingStockItemId == stockItemId)
            {
                CloseEditor();
            }

            // Cleared before CloseDeleteConfirmation for the same reason as above. The finally
            // block clears it again if any earlier step throws, so the dialog cannot stay stuck in
            // its busy state.
            _deleteConfirmationBusy = false;
            CloseDeleteConfirmation();
            await LoadAsync();
            _message = "Stock item deleted locally and queued for sync.";
        }
        finally
        {
            _deleteConfirmationBusy = false;
        }
    }

    /// <summary>
    /// Checks run in order (name, unit, reorder level), and the first failure sets the message and
    /// stops. Every path assigns all out values as the language requires, which is why the
    /// empty-name branch sets a placeholder unit. For example, a name of "  Flour " becomes
    /// "Flour", and a blank code becomes null.
    /// </summary>
    private bool TryValidateEditor(out string normalizedName, out string? normalizedCode, out UnitOfMeasure parsedUom)
    {
        normalizedName = (_editor.Name ?? string.Empty).Trim();
        normalizedCode = string.IsNullOrWhiteSpace(_editor.Code) ? null : _editor.Code.Trim();

        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            _message = "Stock item name is required.";
            _hasError = true;
            parsedUom = UnitOfMeasure.Kilogram;
            return false;
        }

        // The match ignores case, so "kilogram" parses to the same value as "Kilogram".
        if (!Enum.TryParse(_editor.Uom, true, out parsedUom))
        {
            _message = "Invalid unit of measure.";
            _hasError = true;
            return false;
        }

        // Null means no reorder level and zero is allowed; only values below zero are rejected.
        if (_editor.ReorderLevel.HasValue && _editor.ReorderLevel.Value < 0)
        {
            _message = "Reorder level cannot be negative.";
            _hasError = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Callers that run it from an event handler must hold _dbGate. It clears the message, so
    /// callers that want a success note set it afterwards, as CreateAsync does.
    /// </summary>
    private async Task LoadAsync()
    {
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            // With no branch the table is emptied, so no items from a previous branch stay
            // visible.
            _rows.Clear();
            return;
        }

        var result = await Db.StockItemsCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .Select(x => new StockItemRow(
                x.Id,
                x.Name,
                x.Code,
                x.Uom,
                x.ReorderLevel,
                x.IsActive))
            .ToListAsync();

        _rows.Clear();
        _rows.AddRange(result);

        // Keeps the current page in range after the list shrinks. For example, if page 2 of 26
        // items at size 25 is shown and one item is deleted, 25 items remain, TotalPages becomes
        // 1, and _page drops to 1.
        if (_page > TotalPages)
        {
            _page = TotalPages;
        }
    }

    /// <summary>
    /// Reads the session again on each call, so a branch switch takes effect on the next operation.
    /// A missing BranchId becomes Guid.Empty and is treated the same as no session.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        LocalSessionSnapshot session = await SessionStore.GetSessionAsync(CancellationToken.None);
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
    /// Clicking the active column flips its direction, and a new column starts ascending. Both
    /// cases go back to page 1.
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
    /// Columns that are not sorted show a neutral two-way icon.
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
    /// Every key except "name" uses Name as a tie-breaker. Rows with no reorder level come last in
    /// both directions, because ascending treats null as decimal.MaxValue and descending treats it
    /// as decimal.MinValue. For status, ascending puts inactive items (false) before active ones
    /// (true).
    /// </summary>
    private IEnumerable<StockItemRow> ApplySort(IEnumerable<StockItemRow> rows)
    {
        return _sortKey switch
        {
            "name" => _sortDesc ? rows.OrderByDescending(x => x.Name) : rows.OrderBy(x => x.Name),
            "code" => _sortDesc ? rows.OrderByDescending(x => x.Code).ThenBy(x => x.Name) : rows.OrderBy(x => x.Code).ThenBy(x => x.Name),
            "uom" => _sortDesc ? rows.OrderByDescending(x => x.Uom).ThenBy(x => x.Name) : rows.OrderBy(x => x.Uom).ThenBy(x => x.Name),
            "reorder" => _sortDesc ? rows.OrderByDescending(x => x.ReorderLevel ?? decimal.MinValue).ThenBy(x => x.Name) : rows.OrderBy(x => x.ReorderLevel ?? decimal.MaxValue).ThenBy(x => x.Name),
            "status" => _sortDesc ? rows.OrderByDescending(x => x.IsActive).ThenBy(x => x.Name) : rows.OrderBy(x => x.IsActive).ThenBy(x => x.Name),
            _ => rows.OrderBy(x => x.Name)
        };
    }

    private Task OnPageSizeChanged(ChangeEventArgs e)
    {
        // Only the three listed sizes are accepted, and any other input leaves the page size and
        // page unchanged.
        if (int.TryParse(e.Value?.ToString(), out var value) && value is 25 or 50 or 100)
        {
            _pageSize = value;
            _page = 1;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The InlineSelect callback for the page-size selector. It resets to page 1, because the old
    /// page number may not exist at the new size.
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

    private Task PrevPage()
    {
        if (_page > 1)
        {
            _page--;
        }

        return Task.CompletedTask;
    }

    private Task NextPage()
    {
        if (_page < TotalPages)
        {
            _page++;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the handler so sync events stop reaching this page once it is torn down.
    /// </summary>
    public void Dispose()
    {
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
    }

    /// <summary>
    /// Holds the editor's form state as strings and nullable values. TryValidateEditor turns it
    /// into the trimmed values that are stored, so unparsed input never reaches the database.
    /// </summary>
    private sealed class StockItemEditor
    {
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string Uom { get; set; } = UnitOfMeasure.Kilogram.ToString();
        public decimal? ReorderLevel { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// An immutable snapshot of one cached row, used only for display, sorting and filling the
    /// editor.
    /// </summary>
    private sealed record StockItemRow(
        Guid Id,
        string Name,
        string? Code,
        string Uom,
        decimal? ReorderLevel,
        bool IsActive);
}
