/*
 * Manages one branch's expense categories on a list page. It reads them from the local database
 * cache, lets the user create, edit and delete them, and after each saved change it enqueues a
 * matching sync item with a JSON payload. Every read and change first resolves the branch from the
 * session store, so rows and writes stay scoped to that branch id. The loaded rows also feed the
 * duplicate-name check, so validation only sees what the last load returned. A sync status event
 * triggers a reload that shares a one-slot semaphore with the first load and keeps the result
 * message from before.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Desktop.Components.Shared;
using System.Text.Json;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

public partial class MasterDataExpenseCategories : ComponentBase, IDisposable
{
    [Inject] private ISyncStatusStore SyncStatusStore { get; set; } = default!;
    [Inject] private ISyncQueueService SyncQueue { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    /// <summary>
    /// Snapshot of the branch's categories, ordered by name. LoadAsync replaces it wholesale, and
    /// BeginEdit and the duplicate check read from it.
    /// </summary>
    private readonly List<ExpenseCategoryRow> _rows = new();
    private string _message = string.Empty;
    private Guid _branchId = Guid.Empty;
    private bool _hasError;

    private bool _showEditor;
    /// <summary>
    /// Null while creating and the category id while editing, which lets TryValidateEditor skip
    /// that row when it checks for duplicates.
    /// </summary>
    private Guid? _editingId;
    private string _editorName = string.Empty;
    private bool _editorIsActive = true;
    /// <summary>
    /// Set while a sync-triggered reload runs, so events that arrive in that time are dropped
    /// instead of queuing more reloads.
    /// </summary>
    private bool _isReloadingFromSync;
    private bool _showDeleteConfirmation;
    /// <summary>
    /// True while ConfirmDeleteAsync is working. It blocks a second confirm and stops
    /// CloseDeleteConfirmation from clearing the pending id mid-delete.
    /// </summary>
    private bool _deleteConfirmationBusy;
    private Guid? _pendingDeleteId;
    private string _deleteConfirmationMessage = string.Empty;
    /// <summary>
    /// Held by the first load, each sync reload and each change, so that none of them starts on
    /// the shared database context while another one is awaiting it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load, so a sync that finishes during that load still causes
        // a reload. Dispose removes the handler.
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        await _dbGate.RunAsync(LoadAsync);
    }

    private void OnSyncStatusChanged()
    {
        // The work goes through InvokeAsync onto the component's render context. The returned task
        // is discarded, so whoever raises the event does not wait for the reload.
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
                // Example: CreateAsync sets its success text, then a sync event reloads. LoadAsync
                // empties the message and nothing replaces it, so the saved text and error flag
                // are restored. If EnsureBranchAsync set "No active branch session." during the
                // load, that message wins.
                if (_message.Length == 0)
                {
                    (_message, _hasError) = (message, hasError);
                }

                StateHasChanged();
            }
            finally
            {
                _dbGate.Release();
                // Cleared only after the gate is released, so new events stay ignored until the
                // gate is free.
                _isReloadingFromSync = false;
            }
        });
    }

    private async Task LoadAsync()
    {
        _message = string.Empty;
        _hasError = false;

        // With no branch the list is emptied rather than left showing stale rows. The message set
        // by EnsureBranchAsync remains.
        if (!await EnsureBranchAsync())
        {
            _rows.Clear();
            return;
        }

        // AsNoTracking keeps these rows out of the change tracker, so later SaveChangesAsync calls
        // only act on entities loaded for editing or deleting.
        var items = await Db.ExpenseCategoriesCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .OrderBy(x => x.Name)
            .Select(x => new ExpenseCategoryRow(x.Id, x.Name, x.IsActive))
            .ToListAsync();

        _rows.Clear();
        _rows.AddRange(items);
    }

    private void BeginCreate()
    {
        _editingId = null;
        _editorName = string.Empty;
        _editorIsActive = true;
        _showEditor = true;
        _message = string.Empty;
        _hasError = false;
    }

    private void BeginEdit(Guid id)
    {
        var row = _rows.FirstOrDefault(x => x.Id == id);
        if (row is null)
        {
            return;
        }

        _editingId = row.Id;
        _editorName = row.Name;
        _editorIsActive = row.IsActive;
        _showEditor = true;
        _message = string.Empty;
        _hasError = false;
    }

    private void CloseEditor()
    {
        _showEditor = false;
        _editingId = null;
    }

    private async Task CreateAsync()
    {
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            return;
        }

        // The duplicate check runs against _rows, which reflects the last load rather than the
        // database.
        if (!TryValidateEditor(out var normalizedName))
        {
            return;
        }

        var id = Guid.NewGuid();
        Db.ExpenseCategoriesCache.Add(new ExpenseCategoryCacheEntity
        {
            Id = id,
            BranchId = _branchId,
            Name = normalizedName,
            IsActive = _editorIsActive
        });
        // The local row is saved before the sync item is queued, so if the save throws, nothing is
        // queued.
        await Db.SaveChangesAsync();

        var payload = JsonSerializer.Serialize(new
        {
            id,
            name = normalizedName,
            isActive = _editorIsActive
        });

        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "expenses", "expense_category", id, "category_create", payload));

        // The success text is set after LoadAsync because LoadAsync clears the message.
        CloseEditor();
        await LoadAsync();
        _message = "Expense category created locally and queued for sync.";
    }

    private async Task SaveEditAsync()
    {
        _message = string.Empty;
        _hasError = false;

        if (_editingId is null)
        {
            return;
        }

        if (!await EnsureBranchAsync())
        {
            return;
        }

        if (!TryValidateEditor(out var normalizedName))
        {
            return;
        }

        // The row is loaded tracked, so changing its properties and calling SaveChangesAsync
        // issues the update. Filtering by branch as well as id keeps the edit inside the current
        // branch.
        var category = await Db.ExpenseCategoriesCache
            .FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == _editingId.Value);
        if (category is null)
        {
            _message = "Expense category no longer exists.";
            _hasError = true;
            return;
        }

        category.Name = normalizedName;
        category.IsActive = _editorIsActive;
        await Db.SaveChangesAsync();

        var payload = JsonSerializer.Serialize(new
        {
            id = category.Id,
            name = category.Name,
            isActive = category.IsActive
        });

        await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "expenses", "expense_category", category.Id, "category_update", payload));

        CloseEditor();
        await LoadAsync();
        _message = "Expense category updated locally and queued for sync.";
    }

    private async Task PromptDeleteAsync(Guid id)
    {
        _message = string.Empty;
        _hasError = false;

        if (!await EnsureBranchAsync())
        {
            return;
        }

        var category = await Db.ExpenseCategoriesCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == id);
        if (category is null)
        {
            return;
        }

        // Expenses refer to categories by name, not id, so usage is counted by matching names
        // within the branch. A count above zero only changes the prompt; the delete still proceeds
        // once confirmed.
        var usageCount = await Db.BranchExpenses
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.CategoryName == category.Name)
            .CountAsync();
        _pendingDeleteId = id;
        // Example: a category "Fuel" used by 3 expenses gives "Category 'Fuel' is used by 3
        // expense record(s). Delete category anyway?".
        _deleteConfirmationMessage = usageCount > 0
            ? $"Category '{category.Name}' is used by {usageCount} expense record(s). Delete category anyway?"
            : "Delete this expense category?";
        _showDeleteConfirmation = true;
    }

    private void CloseDeleteConfirmation()
    {
        if (_deleteConfirmationBusy)
        {
            return;
        }

        _showDeleteConfirmation = false;
        _pendingDeleteId = null;
        _deleteConfirmationMessage = string.Empty;
    }

    private async Task ConfirmDeleteAsync()
    {
        if (_deleteConfirmationBusy || _pendingDeleteId is null)
        {
            return;
        }

        _deleteConfirmationBusy = true;
        try
        {
            var id = _pendingDeleteId.Value;
            var category = await Db.ExpenseCategoriesCache.FirstOrDefaultAsync(x => x.BranchId == _branchId && x.Id == id);
            if (category is null)
            {
                // The busy flag is cleared first because CloseDeleteConfirmation returns early
                // while it is set.
                _deleteConfirmationBusy = false;
                CloseDeleteConfirmation();
                return;
            }

            Db.ExpenseCategoriesCache.Remove(category);
            await Db.SaveChangesAsync();

            // The delete payload carries only the id.
            var payload = JsonSerializer.Serialize(new { id });
            await SyncQueue.EnqueueAsync(SyncQueueFactory.Create(_branchId, "expenses", "expense_category", id, "category_delete", payload));

            // Closes the editor if it was open on the deleted category, so a later save does not
            // target a removed row.
            if (_editingId == id)
            {
                CloseEditor();
            }

            _deleteConfirmationBusy = false;
            CloseDeleteConfirmation();
            await LoadAsync();
            _message = "Expense category deleted locally and queued for sync.";
        }
        finally
        {
            // Drops the flag even when the save or enqueue throws; in that case the dialog stays
            // open with its pending id.
            _deleteConfirmationBusy = false;
        }
    }

    private bool TryValidateEditor(out string normalizedName)
    {
        // Example: "  Rent " becomes "Rent". The comparison ignores case, so an existing "rent" in
        // another row counts as a duplicate.
        normalizedName = (_editorName ?? string.Empty).Trim();
        // A lambda cannot capture an out parameter, so the query below reads this local copy
        // instead.
        var compareName = normalizedName;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            _message = "Category name is required.";
            _hasError = true;
            return false;
        }

        var duplicateName = _rows.Any(x => x.Id != _editingId && string.Equals(x.Name, compareName, StringComparison.OrdinalIgnoreCase));
        if (duplicateName)
        {
            _message = "A category with this name already exists.";
            _hasError = true;
            return false;
        }

        return true;
    }

    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        // A session without a branch maps to Guid.Empty, which counts as no branch. _branchId is
        // overwritten on every call, so each operation uses the session's current branch.
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            _hasError = true;
            return false;
        }

        return true;
    }

    public void Dispose()
    {
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
    }

    /// <summary>
    /// Read-only copy of a cache row, used for display and to preload the editor.
    /// </summary>
    private sealed record ExpenseCategoryRow(Guid Id, string Name, bool IsActive);
}
