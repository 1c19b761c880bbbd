/*
 * Shows the sync diagnostics page and runs its actions. The status card reads
 * ISyncStatusStore.CurrentStatus on every render. The queue and run lists are loaded by LoadAsync
 * only at start-up and after a manual sync. The page subscribes to SyncStatusChanged in
 * OnInitializedAsync and unsubscribes in Dispose. A status change only re-renders the page, so a
 * background cycle refreshes the status card but leaves both lists as they were last loaded.
 * Saving or clearing the server address override changes the configuration service and the
 * message, but does not reload the lists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Sync status, the failed and conflicting queue items, recent sync runs, the server address
/// override and a manual sync cycle. Every action goes through the services and then reloads.
/// </summary>
[Route("/settings/diagnostics")]
public class SettingsDiagnostics : ComponentBase, IDisposable
{
    /// <summary>
    /// The renderer fills these injected services before OnInitializedAsync runs; default! only
    /// silences the nullability warning for that gap.
    /// </summary>
    [Inject] private ISyncStatusStore SyncStatusStore { get; set; } = default!;
    [Inject] private ISyncQueueInspector QueueInspector { get; set; } = default!;
    [Inject] private ISyncDiagnosticsStore DiagnosticsStore { get; set; } = default!;
    [Inject] private ISyncOrchestrator SyncOrchestrator { get; set; } = default!;
    [Inject] private IDesktopRuntimeConfigurationService RuntimeConfiguration { get; set; } = default!;

    /// <summary>
    /// Used as the row limit for both the queue query and the run-history query in LoadAsync.
    /// </summary>
    private const int RowsShown = 20;

    /// <summary>
    /// Both lists start empty, so until LoadAsync finishes the first render shows the "nothing yet"
    /// messages. ComponentBase renders once OnInitializedAsync yields at its first await.
    /// </summary>
    private IReadOnlyList<SyncQueueDiagnosticItem> _queueItems = [];
    private IReadOnlyList<SyncRunDiagnosticEntry> _runs = [];
    /// <summary>
    /// Holds what the user typed in the override input, written by the change binder. It is emptied
    /// after a successful save or clear so the input falls back to its placeholder.
    /// </summary>
    private string _overrideText = string.Empty;
    /// <summary>
    /// Shown in the alert only when it is not blank; each action resets it first so an older
    /// message does not linger.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// Set before the sync await, so the re-render the event handler triggers while the task is
    /// pending shows a disabled "Syncing..." button; this stops a second click from starting
    /// another cycle from this page.
    /// </summary>
    private bool _syncRunning;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read fresh on each render, which is why OnSyncStatusChanged only needs to call
        // StateHasChanged to show new values.
        var status = SyncStatusStore.CurrentStatus;

        // Sequence numbers are fixed literals tied to source position, and the renderer diffs by
        // them. A new element needs its own unused literal, never a computed value.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-wrap justify-content-between align-items-end gap-2 mb-3");
        builder.AddMarkupContent(4, "<div><h4 class=\"mb-1\">Sync Diagnostics</h4>\n            <div class=\"desktop-muted\">Sync status, queue problems, recent runs and the server address.</div></div>\n        ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn btn-primary btn-sm");
        // A false value for a boolean attribute makes the renderer leave disabled out of the
        // markup entirely.
        builder.AddAttribute(8, "disabled", _syncRunning);
        // Passing this as the receiver makes the component re-render after the handler finishes,
        // which shows the updated message and lists.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunSyncAsync));
        builder.AddMarkupContent(10, "<i class=\"bi bi-arrow-repeat me-1\"></i>");
        builder.AddContent(11, _syncRunning ? "Syncing..." : "Sync now");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-info py-2");
            builder.AddContent(14, _message);
            builder.CloseElement();
        }

        // Sync status, as the last cycle published it.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card mb-3");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card-body");
        builder.AddMarkupContent(19, "<h5 class=\"card-title\">Sync Status</h5>\n            ");
        // The value table is emitted inside a region at sequence 20, so its own numbers 0 to 8
        // cannot clash with the numbers used in this method.
        BuildValueTable(builder, 20,
        [
            ("Status", status.StatusText + (status.IsSyncing ? " (syncing)" : string.Empty)),
            ("Pending", status.PendingCount.ToString()),
            ("Failed", status.FailedCount.ToString()),
            ("Conflicts", status.ConflictCount.ToString()),
            ("Last success", FormatTime(status.LastSuccessUtc)),
            ("Last attempt", FormatTime(status.LastAttemptUtc)),
            ("Next retry", FormatTime(status.NextRetryUtc)),
            ("Last pull", status.LastPullResult ?? "-"),
            ("Last error", status.LastError ?? "-")
        ]);
        builder.CloseElement();
        builder.CloseElement();

        // Server address: the default, the one in use, and the override form.
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "card mb-3");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "card-body");
        builder.AddMarkupContent(25, "<h5 class=\"card-title\">Server Address</h5>\n            ");
        // Read from the configuration service on each render, so after a save or clear the
        // "Address in use" row shows the new effective address.
        BuildValueTable(builder, 26,
        [
            ("Default address", RuntimeConfiguration.DefaultApiBaseUrl),
            ("Address in use", RuntimeConfiguration.EffectiveApiBaseUrl),
            ("Local database", RuntimeConfiguration.SqlitePath + (RuntimeConfiguration.SqliteExists ? string.Empty : " (not created yet)"))
        ]);
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row g-2 align-items-end mt-2");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-md-8");
        builder.AddMarkupContent(31, "<label class=\"form-label\">Server address override</label>\n                ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "form-control");
        // An empty input therefore shows the default address as grey hint text.
        builder.AddAttribute(34, "placeholder", RuntimeConfiguration.DefaultApiBaseUrl);
        // Value, change binder and SetUpdatesAttributeName together form a two-way binding. The
        // field updates only on the DOM change event, when the input loses focus or Enter is
        // pressed, not on every keystroke.
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_overrideText));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => _overrideText = value, _overrideText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-md-4 d-flex gap-2");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "btn btn-primary");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOverrideAsync));
        builder.AddContent(43, "Save");
        builder.CloseElement();
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "btn btn-outline-secondary");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearOverrideAsync));
        builder.AddContent(48, "Clear");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The queue: only failed and conflicting operations are listed by the inspector.
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "card mb-3");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "card-body");
        builder.AddMarkupContent(53, "<h5 class=\"card-title\">Queue</h5>\n            ");
        // An empty result shows a one-line note instead of an empty table.
        if (_queueItems.Count == 0)
        {
            builder.AddMarkupContent(57, "<div class=\"text-muted\">No failed or conflicting operations.</div>");
        }
        else
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "table-responsive");
            builder.OpenElement(60, "table");
            builder.AddAttribute(61, "class", "table table-striped table-hover mb-0 align-middle");
            builder.AddMarkupContent(62, "<thead class=\"table-light\"><tr><th>Operation</th><th>Status</th><th>Attempts</th><th>Next attempt</th><th>Last error</th><th>Updated</th></tr></thead>");
            builder.OpenElement(63, "tbody");
            // Rows have no key, so the renderer matches them by position when the list is
            // reloaded.
            foreach (var item in _queueItems)
            {
                builder.OpenElement(64, "tr");
                builder.OpenElement(65, "td");
                // Joins the three fields with slashes; for example, module Orders, entity Order
                // and operation Create show as "Orders/Order/Create".
                builder.AddContent(66, $"{item.Module}/{item.EntityType}/{item.OperationType}");
                builder.CloseElement();
                builder.OpenElement(67, "td");
                builder.AddContent(68, item.Status.ToString());
                builder.CloseElement();
                builder.OpenElement(69, "td");
                // The integer goes through AddContent's object overload and renders as its text.
                builder.AddContent(70, item.Attempts);
                builder.CloseElement();
                builder.OpenElement(71, "td");
                builder.AddContent(72, FormatTime(item.NextAttemptUtc));
                builder.CloseElement();
                builder.OpenElement(73, "td");
                builder.AddContent(74, item.LastError ?? "-");
                builder.CloseElement();
                builder.OpenElement(75, "td");
                builder.AddContent(76, FormatTime(item.UpdatedUtc));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Run history, newest first as the store returns it.
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "card");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "card-body");
        builder.AddMarkupContent(81, "<h5 class=\"card-title\">Recent Sync Runs</h5>\n            ");
        if (_runs.Count == 0)
        {
            builder.AddMarkupContent(82, "<div class=\"text-muted\">No sync runs recorded yet.</div>");
        }
        else
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "table-responsive");
            builder.OpenElement(85, "table");
            builder.AddAttribute(86, "class", "table table-striped table-hover mb-0 align-middle");
            builder.AddMarkupContent(87, "<thead class=\"table-light\"><tr><th>Started</th><th>Status</th><th>Online</th><th>Signed in</th><th>Pushed</th><th>Pull</th><th>Pending</th><th>Failed</th><th>Conflicts</th><th>Error</th></tr></thead>");
            builder.OpenElement(88, "tbody");
            foreach (var run in _runs)
            {
                builder.OpenElement(89, "tr");
                builder.OpenElement(90, "td");
                builder.AddContent(91, FormatTime(run.StartedUtc));
                builder.CloseElement();
                builder.OpenElement(92, "td");
                builder.AddContent(93, run.StatusText);
                builder.CloseElement();
                builder.OpenElement(94, "td");
                builder.AddContent(95, run.IsOnline ? "Yes" : "No");
                builder.CloseElement();
                builder.OpenElement(96, "td");
                builder.AddContent(97, run.IsAuthenticated ? "Yes" : "No");
                builder.CloseElement();
                builder.OpenElement(98, "td");
                // For example, 3 accepted, 1 duplicate, 0 conflicts and 1 failed out of 5
                // attempted reads "3 accepted, 1 duplicate, 0 conflict, 1 failed of 5 attempted".
                builder.AddContent(99, $"{run.PushAcceptedCount} accepted, {run.PushDuplicateCount} duplicate, {run.PushConflictCount} conflict, {run.PushFailedCount} failed of {run.PushAttemptedCount}");
                builder.CloseElement();
                builder.OpenElement(100, "td");
                // A run with no pull status shows "-". Otherwise the status is followed by counts,
                // with the message in brackets only when it is not blank. For example, status
                // "Succeeded" with 4 changed, 1 deleted and no message reads "Succeeded: 4
                // changed, 1 deleted".
                builder.AddContent(101, run.PullStatus is null
                    ? "-"
                    : $"{run.PullStatus}: {run.PullTotalChangedCount} changed, {run.PullTotalDeletedCount} deleted" + (string.IsNullOrWhiteSpace(run.PullMessage) ? string.Empty : $" ({run.PullMessage})"));
                builder.CloseElement();
                builder.OpenElement(102, "td");
                builder.AddContent(103, run.PendingCount);
                builder.CloseElement();
                builder.OpenElement(104, "td");
                builder.AddContent(105, run.FailedCount);
                builder.CloseElement();
                builder.OpenElement(106, "td");
                builder.AddContent(107, run.ConflictCount);
                builder.CloseElement();
                builder.OpenElement(108, "td");
                builder.AddContent(109, run.LastError ?? "-");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the load means a status change during loading already re-renders the
        // page. Dispose removes this same handler, so the two lines must change together.
        SyncStatusStore.SyncStatusChanged += OnSyncStatusChanged;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The two queries run one after the other with no cancellation. Leaving the page does not
        // stop them, and the assignments still happen afterwards.
        _queueItems = await QueueInspector.GetQueueDiagnosticsAsync(RowsShown, CancellationToken.None);
        _runs = await DiagnosticsStore.GetRecentRunsAsync(RowsShown, CancellationToken.None);
    }

    /// <summary>
    /// Runs one cycle as a user-started sync and shows the status it published, or the error it
    /// threw.
    /// </summary>
    private async Task RunSyncAsync()
    {
        _message = string.Empty;
        _syncRunning = true;
        try
        {
            // The cycle is flagged as user-started. Any exception becomes the alert text instead
            // of reaching the renderer.
            await SyncOrchestrator.RunSyncCycleAsync(CancellationToken.None, isManualTrigger: true);
            // The status is read after the cycle returns, so the message shows what that cycle
            // published.
            _message = $"Sync finished: {SyncStatusStore.CurrentStatus.StatusText}.";
        }
        catch (Exception ex)
        {
            _message = $"Sync failed: {ex.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the button is always enabled again once the
            // cycle ends.
            _syncRunning = false;
        }

        // The lists reload after both outcomes, since a cycle that threw may still have changed
        // which operations are failed or conflicting.
        await LoadAsync();
    }

    private async Task SaveOverrideAsync()
    {
        _message = string.Empty;
        // A blank address would clear the override in the service; clearing has its own button.
        if (string.IsNullOrWhiteSpace(_overrideText))
        {
            _message = "Enter a server address to save.";
            return;
        }

        try
        {
            // If the service throws, the typed text is kept so the user can correct it, and the
            // exception message replaces the alert.
            await RuntimeConfiguration.SetApiBaseUrlOverrideAsync(_overrideText, CancellationToken.None);
            _overrideText = string.Empty;
            // The server clients are created per request, so the next request uses the new address.
            _message = $"Server address saved. Requests to the server now go to {RuntimeConfiguration.EffectiveApiBaseUrl}.";
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
    }

    private async Task ClearOverrideAsync()
    {
        _message = string.Empty;
        try
        {
            // An empty string is how this page asks the service to remove the override.
            await RuntimeConfiguration.SetApiBaseUrlOverrideAsync(string.Empty, CancellationToken.None);
            _overrideText = string.Empty;
            // The effective address is read after the await, so it reflects the cleared override.
            _message = $"Server address override cleared. Requests to the server now go to {RuntimeConfiguration.EffectiveApiBaseUrl}.";
        }
        catch (Exception ex)
        {
            _message = ex.Message;
        }
    }

    /// <summary>
    /// A two-column table of labels and values. The loop reuses the same sequence numbers for each
    /// row, which the renderer diffs in order.
    /// </summary>
    private static void BuildValueTable(RenderTreeBuilder builder, int sequence, IEnumerable<(string Label, string Value)> rows)
    {
        // OpenRegion starts a fresh sequence space, which lets the callers pass any free number as
        // the region's own sequence.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table table-sm mb-0");
        builder.OpenElement(2, "tbody");
        // With an empty rows collection the table is still emitted, with an empty tbody.
        foreach (var (label, value) in rows)
        {
            builder.OpenElement(3, "tr");
            builder.OpenElement(4, "th");
            builder.AddAttribute(5, "class", "w-25");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.OpenElement(7, "td");
            builder.AddContent(8, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns "-" for null. Otherwise the value is shown in the machine's local time zone, and the
    /// month abbreviation follows the current culture.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) =>
        value is null ? "-" : value.Value.LocalDateTime.ToString("dd MMM yyyy, HH:mm:ss");

    private void OnSyncStatusChanged()
    {
        // Cycles run on other threads too (the background worker), so the render is marshalled.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        SyncStatusStore.SyncStatusChanged -= OnSyncStatusChanged;
    }
}
