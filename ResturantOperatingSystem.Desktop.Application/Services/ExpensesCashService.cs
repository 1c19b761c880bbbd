/*
 * Records one expense: after the checks pass, the operational repository stores it and returns its
 * id. That id, the trimmed category, the amount, the notes and the current UTC time are serialized
 * as JSON and enqueued for the session's branch with the "expenses"/"expense" pair and the
 * "expense_create" operation. The session store supplies the branch, and the authorization service
 * gates the call before anything else runs.
 */
using System.Text.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Records branch expenses for the signed-in branch locally and queues each one for upload.
/// </summary>
internal sealed class ExpensesCashService : IExpensesCashService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _repo;
    private readonly ISyncQueueService _queue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public ExpensesCashService(
        ILocalSessionStore sessionStore,
        IOperationalRepository repo,
        ISyncQueueService queue,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _repo = repo;
        _queue = queue;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// Checks run in order: permission, authenticated session with a branch, category, positive
    /// amount. The expense is saved before it is queued, so a failed save queues nothing.
    /// </summary>
    public async Task<Guid> RecordExpenseAsync(string categoryName, decimal amount, string? notes, CancellationToken cancellationToken)
    {
        // The permission check comes first, so a user without rights gets
        // UnauthorizedAccessException even when the input is also invalid.
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Expenses, "You do not have permission to record expenses.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        // The branch id is required because both the stored expense and the queue item are keyed
        // by it.
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            throw new InvalidOperationException("No authenticated session.");
        }

        if (string.IsNullOrWhiteSpace(categoryName))
        {
            throw new InvalidOperationException("Expense category is required.");
        }

        // Zero and negative amounts are rejected; no upper limit is applied here.
        if (amount <= 0)
        {
            throw new InvalidOperationException("Expense amount must be greater than zero.");
        }

        var branchId = session.BranchId.Value;
        // The trimmed category is used for both the stored row and the payload, so the two agree;
        // notes that are only whitespace become null in both.
        var category = categoryName.Trim();
        var noteValue = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        var id = await _repo.AddExpenseAsync(branchId, category, amount, noteValue, cancellationToken);
        // expenseDateUtc is taken at serialization time rather than read back from the stored row.
        // The anonymous type's member names become the JSON property names, for example
        // "categoryName".
        var payload = JsonSerializer.Serialize(new
        {
            id,
            categoryName = category,
            amount,
            notes = noteValue,
            expenseDateUtc = DateTimeOffset.UtcNow
        });
        await _queue.EnqueueAsync(SyncQueueFactory.Create(branchId, "expenses", "expense", id, "expense_create", payload), cancellationToken);
        return id;
    }
}
