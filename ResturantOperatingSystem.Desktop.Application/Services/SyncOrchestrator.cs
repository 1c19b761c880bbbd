/*
 * Runs one push-then-pull sync cycle for the signed-in branch and publishes the outcome to the
 * status store and the diagnostics log. RunSyncCycleAsync first probes connectivity. It then
 * pushes up to 200 pending queue items of the session's branch and marks each one by the server's
 * verdict. Next it pulls changes since the branch checkpoint, applies them to the local projection
 * and moves the checkpoint forward. A process-wide semaphore lets only one cycle run at a time,
 * and a SyncTelemetry record gathers counts along the way. Every exit after the semaphore is
 * taken, including the offline, sign-in and exception paths, clears IsSyncing and writes the
 * telemetry as a diagnostic entry.
 */
using System.Text.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class SyncOrchestrator : ISyncOrchestrator
{
    private readonly IConnectivityService _connectivity;
    private readonly ISyncQueueService _queue;
    private readonly ISyncStatusStore _status;
    private readonly IRemoteSyncClient _remote;
    private readonly ISyncQueueInspector _queueInspector;
    private readonly ILocalMetadataStore _metadata;
    private readonly ILocalSessionStore _sessionStore;
    private readonly IBranchProjectionRepository _projectionRepository;
    private readonly IOperationalRepository _operationalRepository;
    private readonly ISyncDiagnosticsStore _diagnosticsStore;
    /// <summary>
    /// The semaphore is static, so it serialises cycles across all instances in the process, not
    /// just this one. It is taken before the try block, so a cancelled wait never reaches the
    /// finally that releases it.
    /// </summary>
    private static readonly SemaphoreSlim SyncSingleFlight = new(1, 1);

    /// <summary>
    /// A mutable per-run record, filled in as the cycle proceeds. The finally block turns it into a
    /// SyncRunDiagnosticEntry whether the run succeeded, returned early or threw.
    /// </summary>
    private sealed class SyncTelemetry
    {
        public Guid Id { get; } = Guid.NewGuid();
        public DateTimeOffset AttemptUtc { get; init; }
        public DateTimeOffset StartedUtc { get; init; }
        public DateTimeOffset EndedUtc { get; set; }
        public Guid? BranchId { get; set; }
        public bool IsOnline { get; set; }
        public bool IsAuthenticated { get; set; }
        public int PushQueuedCount { get; set; }
        public int PushAttemptedCount { get; set; }
        public int PushAcceptedCount { get; set; }
        public int PushDuplicateCount { get; set; }
        public int PushConflictCount { get; set; }
        public int PushFailedCount { get; set; }
        public string? PullStatus { get; set; }
        public string? PullMessage { get; set; }
        public DateTimeOffset? PullSnapshotUtc { get; set; }
        public int PullTotalChangedCount { get; set; }
        public int PullTotalDeletedCount { get; set; }
        public int PullDiningTablesCount { get; set; }
        public int PullDeletedDiningTablesCount { get; set; }
        public int PendingCount { get; set; }
        public int FailedCount { get; set; }
        public int ConflictCount { get; set; }
        public string? LastError { get; set; }
        public string StatusText { get; set; } = "Idle";

        /// <summary>
        /// All three timestamps start at the same instant; EndedUtc is overwritten at the end of
        /// the run.
        /// </summary>
        public static SyncTelemetry Start()
        {
            var now = DateTimeOffset.UtcNow;
            return new SyncTelemetry { AttemptUtc = now, StartedUtc = now, EndedUtc = now };
        }

        /// <summary>
        /// Pull metadata from the server wins when present; otherwise the counts are summed from
        /// the snapshot's lists. Deleted dining tables are always counted from the snapshot list,
        /// even when metadata exists. A null snapshot records only the pull status and message and
        /// leaves the counts at zero.
        /// </summary>
        public void ApplyPull(DesktopPullResult? pullResult, DesktopBranchSnapshot? snapshot)
        {
            PullStatus = pullResult?.Status.ToString();
            PullMessage = pullResult?.Message;
            PullSnapshotUtc = snapshot?.SnapshotUtc;
            if (snapshot?.PullMetadata is { } metadata)
            {
                PullTotalChangedCount = metadata.TotalChangedCount;
                PullTotalDeletedCount = metadata.TotalDeletedCount;
                PullDiningTablesCount = metadata.DiningTablesCount;
                PullDeletedDiningTablesCount = snapshot.DeletedDiningTableIds.Count;
                return;
            }

            if (snapshot is null)
            {
                return;
            }

            // Example: 3 orders, 5 order lines and 2 payments, with every other list empty, give
            // 10.
            PullTotalChangedCount = snapshot.Orders.Count
                + snapshot.OrderLines.Count
                + snapshot.OrderPayments.Count
                + snapshot.MenuCategories.Count
                + snapshot.MenuItems.Count
                + snapshot.DiningTables.Count
                + snapshot.KdsTickets.Count
                + snapshot.StockItems.Count
                + snapshot.RecipeLines.Count
                + snapshot.InventoryAdjustments.Count
                + snapshot.ExpenseCategories.Count
                + snapshot.Expenses.Count
                + snapshot.PosShiftDrafts.Count
                + snapshot.PosShiftMethodTotals.Count
                + snapshot.Waiters.Count
                + snapshot.Suppliers.Count
                + snapshot.PurchaseOrders.Count
                + snapshot.PurchaseOrderLines.Count
                + snapshot.GoodsReceivedNotes.Count
                + snapshot.GoodsReceivedNoteLines.Count;
            PullTotalDeletedCount = snapshot.DeletedMenuCategoryIds.Count
                + snapshot.DeletedMenuItemIds.Count
                + snapshot.DeletedDiningTableIds.Count
                + snapshot.DeletedOrderIds.Count
                + snapshot.DeletedOrderLineIds.Count
                + snapshot.DeletedOrderPaymentIds.Count
                + snapshot.DeletedKdsTicketIds.Count
                + snapshot.DeletedStockItemIds.Count
                + snapshot.DeletedRecipeLineIds.Count
                + snapshot.DeletedInventoryAdjustmentIds.Count
                + snapshot.DeletedExpenseIds.Count
                + snapshot.DeletedPosShiftDraftIds.Count
                + snapshot.DeletedSupplierIds.Count
                + snapshot.DeletedPurchaseOrderIds.Count
                + snapshot.DeletedPurchaseOrderLineIds.Count
                + snapshot.DeletedGoodsReceivedNoteIds.Count
                + snapshot.DeletedGoodsReceivedNoteLineIds.Count;
            PullDiningTablesCount = snapshot.DiningTables.Count;
            PullDeletedDiningTablesCount = snapshot.DeletedDiningTableIds.Count;
        }

        public SyncRunDiagnosticEntry ToEntry()
        {
            // The arguments are positional, so their order must match the SyncRunDiagnosticEntry
            // constructor.
            return new SyncRunDiagnosticEntry(
                Id,
                AttemptUtc,
                StartedUtc,
                EndedUtc,
                BranchId,
                IsOnline,
                IsAuthenticated,
                StatusText,
                PushQueuedCount,
                PushAttemptedCount,
                PushAcceptedCount,
                PushDuplicateCount,
                PushConflictCount,
                PushFailedCount,
                PullStatus,
                PullMessage,
                PullSnapshotUtc,
                PullTotalChangedCount,
                PullTotalDeletedCount,
                PullDiningTablesCount,
                PullDeletedDiningTablesCount,
                PendingCount,
                FailedCount,
                ConflictCount,
                LastError);
        }
    }

    public SyncOrchestrator(
        IConnectivityService connectivity,
        ISyncQueueService queue,
        ISyncStatusStore status,
        IRemoteSyncClient remote,
        ISyncQueueInspector queueInspector,
        ILocalMetadataStore metadata,
        ILocalSessionStore sessionStore,
        IBranchProjectionRepository projectionRepository,
        IOperationalRepository operationalRepository,
        ISyncDiagnosticsStore diagnosticsStore)
    {
        _connectivity = connectivity;
        _queue = queue;
        _status = status;
        _remote = remote;
        _queueInspector = queueInspector;
        _metadata = metadata;
        _sessionStore = sessionStore;
        _projectionRepository = projectionRepository;
        _operationalRepository = operationalRepository;
        _diagnosticsStore = diagnosticsStore;
    }

    /// <summary>
    /// isManualTrigger only decides whether an empty incremental pull may be redone as a full pull.
    /// Exceptions are rethrown after the status and diagnostics have been recorded.
    /// </summary>
    public async Task RunSyncCycleAsync(CancellationToken cancellationToken, bool isManualTrigger = false)
    {
        await SyncSingleFlight.WaitAsync(cancellationToken);
        var telemetry = SyncTelemetry.Start();
        try
        {
            var online = await _connectivity.ProbeServerAsync(cancellationToken);
            var session = await _sessionStore.GetSessionAsync(cancellationToken);
            // Connectivity and session are both put into telemetry before either is checked, so an
            // offline or signed-out run still logs them.
            telemetry.IsOnline = online;
            telemetry.IsAuthenticated = session.IsAuthenticated;
            telemetry.BranchId = session.BranchId;

            if (!online)
            {
                // Offline returns before IsSyncing is raised, so the status never shows Syncing
                // while the server is unreachable.
                await UpdateStatusAsync("Offline", telemetry.AttemptUtc, cancellationToken, telemetry: telemetry);
                return;
            }

            // Only the syncing flag, attempt time and text change here; all other status fields
            // keep their previous values.
            _status.Update(_status.CurrentStatus with { IsSyncing = true, LastAttemptUtc = telemetry.AttemptUtc, StatusText = "Syncing..." });
            if (session.BranchId is null || !session.IsAuthenticated)
            {
                telemetry.StatusText = "Auth required";
                await UpdateStatusAsync("Auth required", telemetry.AttemptUtc, cancellationToken, lastPullResult: "Online sign-in required", telemetry: telemetry);
                return;
            }

            // Items of other branches are filtered out after fetching. They stay pending, and the
            // batch can hold fewer than 200 of this branch's items even when more are queued.
            var readyOps = (await _queue.GetPendingBatchAsync(200, cancellationToken))
                .Where(x => x.BranchId == session.BranchId.Value)
                .ToList();
            telemetry.PushQueuedCount = readyOps.Count;
            telemetry.PushAttemptedCount = readyOps.Count;
            if (readyOps.Count > 0)
            {
                foreach (var op in readyOps)
                {
                    // Each item is marked before the push. An item the server returns no result
                    // for is skipped below and left in this marked state.
                    await _queue.MarkSyncingAsync(op.Id, cancellationToken);
                }
            }
            // PushAsync is called even when the batch is empty.
            var results = await _remote.PushAsync(readyOps.Select(q => new SyncOperationEnvelope(q.OperationId, q.BranchId, q.Module, q.EntityType, q.EntityId, q.OperationType, q.PayloadJson, q.CreatedUtc, "1.0.0")).ToArray(), cancellationToken);
            // ToDictionary throws on a repeated OperationId in the results, which sends the cycle
            // to the catch block.
            var byOperationId = results.ToDictionary(x => x.OperationId, x => x);
            // One timestamp is shared by every retry time computed for this batch.
            var timestamp = DateTimeOffset.UtcNow;

            foreach (var op in readyOps)
            {
                if (!byOperationId.TryGetValue(op.OperationId, out var result))
                {
                    continue;
                }

                // A duplicate was already applied by the server, so it counts as synced.
                if (result.Accepted || result.Duplicate)
                {
                    await _queue.MarkSyncedAsync(op.Id, cancellationToken);
                }
                else if (result.Conflict)
                {
                    await _queue.MarkConflictAsync(op.Id, result.Error ?? "Conflict", cancellationToken);
                }
                else
                {
                    // The next retry time comes from SyncRetryPolicy, based on the item's attempts
                    // so far and the shared timestamp.
                    await _queue.MarkFailedAsync(op.Id, result.Error ?? "Push failed", SyncRetryPolicy.GetNextRetryUtc(op.Attempts, timestamp), cancellationToken);
                }
                // A result can set several flags, and each counter tallies its own flag. The
                // failed counter counts every result that is not Accepted.
                telemetry.PushAcceptedCount += result.Accepted ? 1 : 0;
                telemetry.PushDuplicateCount += result.Duplicate ? 1 : 0;
                telemetry.PushConflictCount += result.Conflict ? 1 : 0;
                telemetry.PushFailedCount += result.Accepted ? 0 : 1;
            }

            // The session is read again because it may have changed during the push. A sign-out
            // now skips the pull and leaves pullResult null.
            var currentSession = await _sessionStore.GetSessionAsync(cancellationToken);
            DesktopPullResult? pullResult = null;
            DesktopBranchSnapshot? snapshot = null;
            string? lastPullResult = null;
            if (currentSession.BranchId is null || !currentSession.IsAuthenticated)
            {
                telemetry.StatusText = "Auth required";
                lastPullResult = "Online sign-in required";
            }
            else
            {
                var branchId = currentSession.BranchId.Value;
                var checkpointKey = GetCheckpointKey(branchId);
                // A missing checkpoint gives null, which requests a full pull.
                DateTimeOffset? since = await _metadata.GetLastPullCheckpointAsync(checkpointKey, cancellationToken);
                // The branch comes from the re-read session, so the pull runs against that
                // branch's own checkpoint.
                pullResult = await _remote.PullAsync(branchId, since, cancellationToken);
                snapshot = pullResult.Snapshot;
                // A manual sync whose incremental pull came back empty may be replaced by a full
                // pull from null. The second result fully replaces the first, including its
                // status.
                if (snapshot is not null && await ShouldRunManualFullResyncAsync(isManualTrigger, since, snapshot, branchId, cancellationToken))
                {
                    pullResult = await _remote.PullAsync(branchId, null, cancellationToken);
                    snapshot = pullResult.Snapshot;
                }

                // Telemetry reflects the pull actually used, which is the full one when it
                // replaced the incremental one.
                telemetry.ApplyPull(pullResult, snapshot);
                // The snapshot is applied before the checkpoint moves. If ApplySnapshotAsync
                // throws, the checkpoint stays put and the next cycle pulls the same range again.
                if (pullResult.Status == DesktopPullStatus.Success && snapshot is not null)
                {
                    await _projectionRepository.ApplySnapshotAsync(snapshot, cancellationToken);
                    var nextSinceUtc = snapshot?.SnapshotUtc ?? DateTimeOffset.UtcNow;
                    // The server's snapshot time becomes the next since value, and pruning of
                    // synced items is keyed to that same time.
                    await _metadata.SetLastPullCheckpointAsync(checkpointKey, nextSinceUtc, cancellationToken);
                    await _queue.PruneSyncedLogsAsync(nextSinceUtc, 200, cancellationToken);
                }
                // This text feeds LastPullResult. Unlike ResolveStatusText, a status with no arm
                // here shows the server's message.
                lastPullResult = pullResult.Status switch
                {
                    DesktopPullStatus.Success => "OK",
                    DesktopPullStatus.AuthRequired => "Online sign-in required",
                    DesktopPullStatus.BranchMismatch => "Branch mismatch",
                    DesktopPullStatus.CheckpointInvalid => "Checkpoint reset required",
                    DesktopPullStatus.TransientError => "Sync failed",
                    DesktopPullStatus.ServerError => "Sync failed",
                    _ => pullResult.Message
                };
            }

            // Runs on every online, signed-in cycle whatever the pull outcome, using the window
            // from ConflictHandlingPolicy.
            await _queue.RecoverStuckProcessingAsync(ConflictHandlingPolicy.StuckProcessingWindow, cancellationToken);

            telemetry.PushAttemptedCount = readyOps.Count;
            telemetry.EndedUtc = DateTimeOffset.UtcNow;

            var pendingCount = await _queue.GetPendingCountAsync(cancellationToken);
            var failedCount = await _queue.GetFailedCountAsync(cancellationToken);
            telemetry.PendingCount = pendingCount;
            telemetry.FailedCount = failedCount;
            var statusText = ResolveStatusText(pendingCount, failedCount, pullResult);
            telemetry.StatusText = statusText;
            // A null value makes UpdateStatusAsync keep the previous LastSuccessUtc, so only a
            // successful pull moves it.
            var lastSuccessUtc = pullResult?.Status == DesktopPullStatus.Success ? telemetry.EndedUtc : (DateTimeOffset?)null;
            await UpdateStatusAsync(statusText, telemetry.AttemptUtc, cancellationToken, lastPullResult, telemetry, lastSuccessUtc);
        }
        catch (Exception ex)
        {
            // The status update is wrapped so that a second failure, such as a cancelled token,
            // cannot replace the original exception. throw; then rethrows that exception with its
            // stack trace.
            telemetry.EndedUtc = DateTimeOffset.UtcNow;
            telemetry.LastError = ex.Message;
            try
            {
                await UpdateStatusAsync("Sync failed", telemetry.AttemptUtc, cancellationToken, telemetry: telemetry);
            }
            catch
            {
            }
            throw;
        }
        finally
        {
            // This runs on every path after the semaphore is taken, so IsSyncing is cleared even
            // when UpdateStatusAsync was skipped or failed.
            telemetry.EndedUtc = DateTimeOffset.UtcNow;
            _status.Update(_status.CurrentStatus with
            {
                IsSyncing = false,
                LastAttemptUtc = telemetry.AttemptUtc
            });
            try
            {
                // CancellationToken.None lets a cancelled run still be logged. Any logging failure
                // is swallowed so that the semaphore is always released.
                await _diagnosticsStore.AddRunAsync(telemetry.ToEntry(), CancellationToken.None);
            }
            catch
            {
            }
            SyncSingleFlight.Release();
        }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each branch gets its own checkpoint
    /// key.
    /// </summary>
    internal static string GetCheckpointKey(Guid branchId) => $"projection:{branchId:N}";
    internal static string GetProjectionBootstrapKey(Guid branchId) => $"projection-bootstrap-v3:{branchId:N}";

    /// <summary>
    /// Returns true only for a manual sync that had a checkpoint, whose pull reported no changes
    /// and no deletions, and whose branch holds no local orders. Example: a manual run with a
    /// stored checkpoint, zero changed, zero deleted and 0 local orders triggers a full pull. One
    /// local order or one changed row prevents it.
    /// </summary>
    private async Task<bool> ShouldRunManualFullResyncAsync(bool isManualTrigger, DateTimeOffset? since, DesktopBranchSnapshot snapshot, Guid branchId, CancellationToken cancellationToken)
    {
        if (!isManualTrigger || since is null)
        {
            return false;
        }

        // Addition binds tighter than ??, so the whole sum is the fallback and is used only when
        // metadata is missing.
        var totalChangedCount = snapshot.PullMetadata?.TotalChangedCount
            ?? snapshot.Orders.Count
            + snapshot.OrderLines.Count
            + snapshot.OrderPayments.Count
            + snapshot.MenuCategories.Count
            + snapshot.MenuItems.Count
            + snapshot.DiningTables.Count
            + snapshot.KdsTickets.Count
            + snapshot.StockItems.Count
            + snapshot.RecipeLines.Count
            + snapshot.InventoryAdjustments.Count
            + snapshot.ExpenseCategories.Count
            + snapshot.Expenses.Count
            + snapshot.PosShiftDrafts.Count
            + snapshot.PosShiftMethodTotals.Count
            + snapshot.Waiters.Count
            + snapshot.Suppliers.Count
            + snapshot.PurchaseOrders.Count
            + snapshot.PurchaseOrderLines.Count
            + snapshot.GoodsReceivedNotes.Count
            + snapshot.GoodsReceivedNoteLines.Count;
        var totalDeletedCount = snapshot.PullMetadata?.TotalDeletedCount
            ?? snapshot.DeletedMenuCategoryIds.Count
            + snapshot.DeletedMenuItemIds.Count
            + snapshot.DeletedDiningTableIds.Count
            + snapshot.DeletedOrderIds.Count
            + snapshot.DeletedOrderLineIds.Count
            + snapshot.DeletedOrderPaymentIds.Count
            + snapshot.DeletedKdsTicketIds.Count
            + snapshot.DeletedStockItemIds.Count
            + snapshot.DeletedRecipeLineIds.Count
            + snapshot.DeletedInventoryAdjustmentIds.Count
            + snapshot.DeletedExpenseIds.Count
            + snapshot.DeletedPosShiftDraftIds.Count
            + snapshot.DeletedSupplierIds.Count
            + snapshot.DeletedPurchaseOrderIds.Count
            + snapshot.DeletedPurchaseOrderLineIds.Count
            + snapshot.DeletedGoodsReceivedNoteIds.Count
            + snapshot.DeletedGoodsReceivedNoteLineIds.Count;

        if (totalChangedCount > 0 || totalDeletedCount > 0)
        {
            return false;
        }

        // The order count is queried only once both totals are zero.
        return await _operationalRepository.GetOrderCountAsync(branchId, cancellationToken) == 0;
    }

    /// <summary>
    /// A pull failure takes priority over queue counts. Pending outranks failed. Example: 3 pending
    /// and 2 failed shows "3 pending". No pull result means the session was signed out during the
    /// push.
    /// </summary>
    private static string ResolveStatusText(int pendingCount, int failedCount, DesktopPullResult? pullResult)
    {
        if (pullResult is null)
        {
            return "Auth required";
        }

        if (pullResult.Status != DesktopPullStatus.Success)
        {
            // Any other non-success status also reads Sync failed.
            return pullResult.Status switch
            {
                DesktopPullStatus.AuthRequired => "Online sign-in required",
                DesktopPullStatus.BranchMismatch => "Branch mismatch",
                DesktopPullStatus.CheckpointInvalid => "Checkpoint reset required",
                DesktopPullStatus.TransientError => "Sync failed",
                DesktopPullStatus.ServerError => "Sync failed",
                _ => "Sync failed"
            };
        }

        if (pendingCount == 0 && failedCount == 0)
        {
            return "Up to date";
        }

        return pendingCount > 0 ? $"{pendingCount} pending" : $"{failedCount} failed";
    }

    /// <summary>
    /// Replaces the whole status snapshot, keeping LastSuccessUtc and LastPullResult unless
    /// given. A telemetry error takes precedence over the queue's most recent error.
    /// </summary>
    private async Task UpdateStatusAsync(string statusText, DateTimeOffset attemptUtc, CancellationToken cancellationToken, string? lastPullResult = null, SyncTelemetry? telemetry = null, DateTimeOffset? lastSuccessUtc = null)
    {
        // Counts are read fresh from the queue and the inspector rather than taken from the
        // caller, and IsSyncing is always written as false.
        var pendingOfflineCount = await _queue.GetPendingCountAsync(cancellationToken);
        var failedOfflineCount = await _queue.GetFailedCountAsync(cancellationToken);
        var conflictCount = await _queueInspector.GetConflictCountAsync(cancellationToken);
        var nextRetryUtc = await _queueInspector.GetNextRetryUtcAsync(cancellationToken);
        var mostRecentError = await _queueInspector.GetMostRecentErrorAsync(cancellationToken);
        // A new snapshot replaces the old one instead of a with-copy, so each field not carried
        // over from the old status is recomputed.
        _status.Update(new SyncStatusSnapshot(
            IsSyncing: false,
            PendingCount: pendingOfflineCount,
            FailedCount: failedOfflineCount,
            ConflictCount: conflictCount,
            LastSuccessUtc: lastSuccessUtc ?? _status.CurrentStatus.LastSuccessUtc,
            StatusText: statusText,
            LastAttemptUtc: attemptUtc,
            NextRetryUtc: nextRetryUtc,
            LastError: telemetry?.LastError ?? mostRecentError,
            LastPullResult: lastPullResult ?? _status.CurrentStatus.LastPullResult));
        // The same counts are copied into telemetry, overwriting values set earlier in the cycle,
        // so the diagnostic entry matches the status shown.
        if (telemetry is not null)
        {
            telemetry.StatusText = statusText;
            telemetry.PendingCount = pendingOfflineCount;
            telemetry.FailedCount = failedOfflineCount;
            telemetry.ConflictCount = conflictCount;
        }
    }
}
