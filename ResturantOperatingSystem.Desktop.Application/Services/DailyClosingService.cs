/*
 * Serves a point-of-sale daily-closing screen for the session's branch. It builds read-only
 * workspaces for one UTC day, one fixed eight-hour shift, or everything since the earliest
 * payment. It also lists receipts, exports a shift close as CSV, and moves a shift close through
 * start, save and finalize. Every call is scoped to the local session's branch and gated by POS
 * read or mutate permission. Money totals come from CalculateTotalsAsync, which regroups raw
 * payments in a time window on each call. Only finalize stores per-method totals, which later
 * reads and exports of a finalized close prefer; each state change is written to the repository
 * first and then queued for sync.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Pos;

namespace ResturantOperatingSystem.Desktop.Application.Services;

/// <summary>
/// Holds no per-call state beyond its injected services, so each method reads the session and
/// repository afresh.
/// </summary>
public sealed class DailyClosingService : IDailyClosingService
{
    /// <summary>
    /// A shift's window as whole UTC hours from midnight, with EndHour exclusive; an EndHour of 24
    /// means midnight of the following day.
    /// </summary>
    private sealed record ShiftDefinition(string Code, string Name, int StartHour, int EndHour);

    /// <summary>
    /// A shift definition pinned to a concrete UTC day, produced by ResolveShift.
    /// </summary>
    private sealed record ResolvedShift(string Code, string Name, DateTimeOffset StartUtc, DateTimeOffset EndUtc);

    /// <summary>
    /// Serves both as the variance limit shown to the UI and as the limit that save and finalize
    /// enforce before demanding a note; the comparison is strict, so a variance of exactly 100
    /// needs no note.
    /// </summary>
    private const decimal DefaultVarianceThreshold = 100m;
    /// <summary>
    /// Three contiguous windows covering hours 0 to 24 with no gap, so every UTC hour maps to
    /// exactly one shift. Index 0, MORNING, is the fallback code wherever no shift can be picked.
    /// </summary>
    private static readonly IReadOnlyList<ShiftDefinition> ShiftDefinitions =
    [
        new("MORNING", "Morning", 0, 8),
        new("AFTERNOON", "Afternoon", 8, 16),
        new("NIGHT", "Night", 16, 24)
    ];

    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _repo;
    private readonly ISyncQueueService _queue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public DailyClosingService(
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

    public async Task<DesktopDailyClosingWorkspace> GetDailyClosingAsync(
        DateOnly? dateUtc,
        string? shiftCode,
        Guid? shiftCloseId,
        bool all,
        CancellationToken cancellationToken)
    {
        // Unlike the other read paths, a missing session or branch yields a flagged empty
        // workspace instead of an exception.
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            return new DesktopDailyClosingWorkspace
            {
                CanRead = false,
                CanUpdate = false,
                VarianceThreshold = DefaultVarianceThreshold
            };
        }

        // Both permissions are read up front so that a denied reader still learns whether it could
        // update.
        var canRead = await _authorizationService.CanReadAsync(DesktopPermissionArea.Pos, cancellationToken);
        var canUpdate = await _authorizationService.CanMutateAsync(DesktopPermissionArea.Pos, cancellationToken);
        if (!canRead)
            return new DesktopDailyClosingWorkspace
            {
                CanRead = false,
                CanUpdate = canUpdate,
                VarianceThreshold = DefaultVarianceThreshold
            };
        var nowUtc = DateTimeOffset.UtcNow;
        // A null or default date becomes today's UTC date.
        var date = NormalizeDate(dateUtc, nowUtc);
        var isAllMode = all;
        // The call picks one of three modes. All mode wins whenever all is true. Specific mode
        // needs a shift code or a non-empty close id. Otherwise the whole UTC day is shown with no
        // shift selected.
        var isSpecificMode = !isAllMode && (!string.IsNullOrWhiteSpace(shiftCode) || (shiftCloseId.HasValue && shiftCloseId.Value != Guid.Empty));
        // An invalid or missing code falls back to the current shift when the date is today, or to
        // MORNING for any other date.
        var requestedShiftCode = isSpecificMode ? ResolveShiftCodeForDate(date, shiftCode, nowUtc) : string.Empty;
        var branchId = session.BranchId.Value;

        DesktopPosShiftDraft? close = null;
        // A close id takes precedence over the date and code. A found close overrides both the
        // date and the shift. An id that finds nothing leaves close null and does not fall back to
        // a date-shift lookup.
        if (isSpecificMode && shiftCloseId.HasValue && shiftCloseId.Value != Guid.Empty)
        {
            close = await _repo.GetPosShiftByIdAsync(branchId, shiftCloseId.Value, cancellationToken);
            if (close is not null)
            {
                date = close.CloseDateUtc;
                requestedShiftCode = close.ShiftCode;
            }
        }
        else if (isSpecificMode)
        {
            close = await _repo.GetPosShiftByDateShiftAsync(branchId, date, requestedShiftCode, cancellationToken);
        }

        if (isSpecificMode)
        {
            // Re-resolving normalizes a code taken from a stored close to upper case and swaps in
            // a valid code if the stored one is unknown. ResolveShift would otherwise throw.
            requestedShiftCode = ResolveShiftCodeForDate(date, requestedShiftCode, nowUtc);
        }

        // ResolveShift always needs a valid code. Outside specific mode, this code keeps the call
        // valid even though the shift's window and name are not used there.
        var allShiftsCode = ResolveShiftCodeForDate(date, null, nowUtc);
        var selectedShift = ResolveShift(date, isSpecificMode ? requestedShiftCode : allShiftsCode);
        // This is midnight UTC of the chosen date. The day window is [dayStart, dayStart + 1 day).
        var dayStartUtc = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), TimeSpan.Zero);
        var dayEndUtc = dayStartUtc.AddDays(1);
        var windowStartUtc = dayStartUtc;
        if (isAllMode)
        {
            // All mode widens the window back to the branch's earliest payment. With no payments,
            // it stays at the chosen day's midnight.
            var earliestPaymentUtc = await _repo.GetEarliestPaymentUtcAsync(branchId, cancellationToken);
            if (earliestPaymentUtc is { } p)
                windowStartUtc = p;
        }

        var shiftStartUtc = isAllMode
            ? windowStartUtc
            : isSpecificMode ? selectedShift.StartUtc : dayStartUtc;
        var shiftEndUtc = isAllMode
            ? nowUtc
            : isSpecificMode ? selectedShift.EndUtc : dayEndUtc;

        // This keeps the window non-empty. For example, all mode with no payments and a future
        // date starts at that day's midnight, which is after now. The end then becomes start plus
        // one minute.
        if (shiftEndUtc <= shiftStartUtc)
            shiftEndUtc = shiftStartUtc.AddMinutes(1);

        // Live totals are always computed for the window, even when a finalized close will replace
        // them below.
        var (byMethod, expectedNow, totalPaymentsNow, totalTransactionsNow) = await CalculateTotalsAsync(branchId, shiftStartUtc, shiftEndUtc, cancellationToken);

        // If close exists in date-shift mode, use the historical close aggregates from repo
        // This ensures finalized shifts show actual payments even if no payments exist in the repo for that window
        var shiftHasSaved = isSpecificMode && close is not null;
        // A finalized close shows the per-method rows stored at finalize time. A draft or missing
        // close shows the live regrouping.
        var normalizedByMethod = shiftHasSaved && close!.IsFinalized
            ? (await _repo.GetPosShiftMethodTotalsAsync(branchId, close.Id, cancellationToken)).ToList()
            : byMethod;
        var normalizedExpectedCash = shiftHasSaved && close!.IsFinalized
            ? close.ExpectedCash
            : expectedNow;

        // Counted cash and the stored over/short exist only for a specific shift with a saved
        // close. The day and all views never show them.
        var normalizedCountedCash = isSpecificMode
            ? close?.CountedCash
            : null;
        // When counted cash is known, over/short is recomputed against the expected figure chosen
        // above. For example, counted 950 against expected 1000 gives -50. Without counted cash,
        // the stored value is used in specific mode.
        var normalizedOverShort = normalizedCountedCash is null
            ? isSpecificMode ? close?.CashOverShort : null
            : normalizedCountedCash - normalizedExpectedCash;

        // Finalized closes report their stored totals. Anything else reports the live window
        // totals.
        var totals = isSpecificMode && close is not null && close.IsFinalized
            ? (close.TotalPayments, close.TotalTransactions)
            : (totalPaymentsNow, totalTransactionsNow);

        // The transaction list always comes from live payments in the window, including for a
        // finalized close.
        var transactions = await GetTransactionsAsync(branchId, shiftStartUtc, shiftEndUtc, cancellationToken);
        var shiftName = isAllMode ? "All shifts" : isSpecificMode ? selectedShift.Name : "All shifts";

        return new DesktopDailyClosingWorkspace
        {
            CanRead = true,
            CanUpdate = canUpdate,
            IsAllDataMode = isAllMode,
            DateUtc = date,
            SelectedShiftCode = isSpecificMode ? selectedShift.Code : string.Empty,
            SelectedShiftName = shiftName,
            ShiftStartUtc = shiftStartUtc,
            ShiftEndUtc = shiftEndUtc,
            ShiftCloseId = isSpecificMode ? close?.Id : null,
            Status = !isSpecificMode
                ? nameof(DesktopDailyClosingStatus.Open)
                : close is null
                    ? nameof(DesktopDailyClosingStatus.Open)
                    : close.IsFinalized
                        ? nameof(DesktopDailyClosingStatus.Finalized)
                        : nameof(DesktopDailyClosingStatus.Draft),
            OpeningFloat = isSpecificMode ? close?.OpeningFloat ?? 0 : 0,
            ExpectedCash = normalizedExpectedCash,
            CountedCash = normalizedCountedCash,
            CashOverShort = normalizedOverShort,
            VarianceThreshold = DefaultVarianceThreshold,
            TotalPayments = totals.Item1,
            TotalTransactions = totals.Item2,
            Notes = isSpecificMode ? close?.Notes : null,
            OpenedAtUtc = isSpecificMode ? close?.OpenedAtUtc : null,
            OpenedByDisplay = isSpecificMode ? close?.OpenedByUserName : null,
            ClosedAtUtc = isSpecificMode ? close?.ClosedAtUtc : null,
            ClosedByDisplay = isSpecificMode ? close?.ClosedByUserName : null,
            CanStartShift = canUpdate && isSpecificMode && close is null,
            CanSaveDraft = canUpdate && isSpecificMode && close is not null && !close.IsFinalized,
            CanFinalize = canUpdate && isSpecificMode && close is not null && !close.IsFinalized,
            Shifts = ShiftDefinitions
                .Select(x => new DesktopDailyClosingShiftOption
                {
                    Code = x.Code,
                    Name = x.Name,
                    WindowLabel = $"{x.Name} ({x.StartHour:00}:00-{(x.EndHour == 24 ? "24:00" : $"{x.EndHour:00}:00")} UTC)"
                })
                .ToList(),
            ByMethod = normalizedByMethod,
            Transactions = transactions
        };
    }

    public async Task<DesktopPosReceiptsWorkspace> GetReceiptsAsync(
        DateOnly? dateUtc,
        string? shiftCode,
        CancellationToken cancellationToken)
    {
        // The permission check runs before the session is read. A missing session or branch then
        // yields an empty workspace.
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Pos, "You do not have permission to view POS receipts.", cancellationToken);

        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            return new DesktopPosReceiptsWorkspace();
        }

        var nowUtc = DateTimeOffset.UtcNow;
        var date = NormalizeDate(dateUtc, nowUtc);
        // Receipts are always scoped to one shift. With no valid code, that is the current shift
        // for today or MORNING for another date.
        var resolvedShiftCode = ResolveShiftCodeForDate(date, shiftCode, nowUtc);
        var shift = ResolveShift(date, resolvedShiftCode);
        var transactions = await GetTransactionsAsync(session.BranchId.Value, shift.StartUtc, shift.EndUtc, cancellationToken);

        return new DesktopPosReceiptsWorkspace
        {
            DateUtc = date,
            SelectedShiftCode = shift.Code,
            SelectedShiftName = shift.Name,
            ShiftStartUtc = shift.StartUtc,
            ShiftEndUtc = shift.EndUtc,
            TotalAmount = transactions.Sum(x => x.Amount),
            TotalTransactions = transactions.Count,
            Shifts = ShiftDefinitions.Select(x => new DesktopDailyClosingShiftOption
            {
                Code = x.Code,
                Name = x.Name,
                WindowLabel = $"{x.Name} ({x.StartHour:00}:00-{(x.EndHour == 24 ? "24:00" : $"{x.EndHour:00}:00")} UTC)"
            }).ToList(),
            Transactions = transactions
        };
    }

    public Task<DesktopDailyClosingWorkspace> GetPrintWorkspaceAsync(Guid shiftCloseId, CancellationToken cancellationToken)
        => GetDailyClosingAsync(null, null, shiftCloseId, false, cancellationToken);

    public async Task<DesktopDailyClosingCsvExport> GenerateCsvAsync(Guid shiftCloseId, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Pos, "You do not have permission to export POS data.", cancellationToken);
        // The read check runs first, then RequireSessionAsync throws when there is no
        // authenticated branch session.
        var session = await RequireSessionAsync(cancellationToken);
        var close = await _repo.GetPosShiftByIdAsync(session.BranchId!.Value, shiftCloseId, cancellationToken)
                    ?? throw new InvalidOperationException("Shift close not found.");
        // A finalized close exports the method rows stored at finalize time. A draft exports rows
        // regrouped from live payments in its saved window.
        var byMethod = close.IsFinalized
            ? (await _repo.GetPosShiftMethodTotalsAsync(session.BranchId.Value, close.Id, cancellationToken)).ToList()
            : (await CalculateTotalsAsync(session.BranchId.Value, close.ShiftStartUtc, close.ShiftEndUtc, cancellationToken)).ByMethod;

        var builder = new StringBuilder();
        builder.AppendLine("Shift,DateUtc,Status,TotalPayments,TotalTransactions,ExpectedCash,CountedCash,CashOverShort");
        // The summary row always uses the stored close fields, so for a draft they are the figures
        // from its last start or save. Missing counted cash and over/short become empty cells.
        builder.AppendLine($"{close.ShiftName},{close.CloseDateUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)},{(close.IsFinalized ? "Finalized" : "Draft")},{close.TotalPayments.ToInvariantNumber()},{close.TotalTransactions},{close.ExpectedCash.ToInvariantNumber()},{(close.CountedCash is null ? string.Empty : close.CountedCash.Value.ToInvariantNumber())},{(close.CashOverShort is null ? string.Empty : close.CashOverShort.Value.ToInvariantNumber())}");
        // A blank line separates the summary block from the per-method block in one file.
        builder.AppendLine();
        builder.AppendLine("Method,PaymentsCount,Amount");
        foreach (var row in byMethod)
            builder.AppendLine($"{row.Method},{row.PaymentsCount},{row.Amount.ToInvariantNumber()}");

        return new DesktopDailyClosingCsvExport
        {
            FileName = $"pos-daily-close-{close.CloseDateUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}-{close.ShiftCode}.csv",
            Content = builder.ToString()
        };
    }

    public async Task<Guid> StartShiftCloseAsync(DesktopStartShiftCloseRequest request, CancellationToken cancellationToken)
    {
        var session = await RequireUpdateSessionAsync(cancellationToken);
        var branchId = session.BranchId!.Value;
        // The code is matched case-insensitively. One matching no definition makes First throw.
        // The stored code and name come from the definition, not from the request.
        var shift = ResolveShift(request.DateUtc, request.ShiftCode);

        // This allows only one active close per branch, date and shift.
        if (await _repo.HasActivePosShiftAsync(branchId, request.DateUtc, shift.Code, cancellationToken))
            throw new InvalidOperationException("An active close already exists for this branch/date/shift.");

        // Expected cash and totals are snapshotted at start. Save and finalize recompute them from
        // live payments.
        var (_, expectedCash, totalPayments, totalTransactions) = await CalculateTotalsAsync(branchId, shift.StartUtc, shift.EndUtc, cancellationToken);

        var now = DateTimeOffset.UtcNow;
        var close = new DesktopPosShiftDraft
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            CloseDateUtc = request.DateUtc,
            ShiftCode = shift.Code,
            ShiftName = shift.Name,
            ShiftStartUtc = shift.StartUtc,
            ShiftEndUtc = shift.EndUtc,
            OpenedAtUtc = now,
            OpenedByUserId = session.UserId,
            OpenedByUserName = string.IsNullOrWhiteSpace(session.UserName) ? null : session.UserName.Trim(),
            OpeningFloat = request.OpeningFloat,
            ExpectedCash = expectedCash,
            CountedCash = null,
            CashOverShort = null,
            TotalTransactions = totalTransactions,
            TotalPayments = totalPayments,
            Notes = NormalizeNote(request.Notes),
            IsFinalized = false,
            UpdatedUtc = now
        };

        // The repository write comes before the sync enqueue. If the create throws, nothing is
        // queued.
        await _repo.CreatePosShiftAsync(close, cancellationToken);
        // The start payload carries identity, window, opener and opening float, but none of the
        // computed totals.
        await _queue.EnqueueAsync(SyncQueueFactory.Create(branchId, "pos", "shift_close", close.Id, "shift_start", JsonSerializer.Serialize(new
        {
            close.Id,
            close.CloseDateUtc,
            close.ShiftCode,
            close.ShiftName,
            close.ShiftStartUtc,
            close.ShiftEndUtc,
            close.OpenedAtUtc,
            close.OpenedByUserId,
            close.OpenedByUserName,
            close.OpeningFloat,
            close.Notes
        })), cancellationToken);
        return close.Id;
    }

    public async Task SaveShiftCloseAsync(DesktopSaveShiftCloseRequest request, CancellationToken cancellationToken)
    {
        var session = await RequireUpdateSessionAsync(cancellationToken);
        var close = await _repo.GetPosShiftByIdAsync(session.BranchId!.Value, request.ShiftCloseId, cancellationToken)
                    ?? throw new InvalidOperationException("Shift close not found.");

        if (close.IsFinalized)
            throw new InvalidOperationException("Finalized closes cannot be edited.");

        // Expected cash is recomputed from live payments on every save, so payments recorded since
        // start are included.
        var (_, expectedCash, totalPayments, totalTransactions) = await CalculateTotalsAsync(session.BranchId.Value, close.ShiftStartUtc, close.ShiftEndUtc, cancellationToken);
        // Clearing counted cash also clears the variance and skips the note requirement.
        var variance = request.CountedCash is null ? (decimal?)null : request.CountedCash.Value - expectedCash;
        var normalizedNote = NormalizeNote(request.Notes);
        // A variance over 100 in either direction, e.g. counted 880 against expected 1000,
        // requires a non-blank note.
        if (variance is not null && Math.Abs(variance.Value) > DefaultVarianceThreshold && string.IsNullOrWhiteSpace(normalizedNote))
            throw new InvalidOperationException("Notes are required when cash variance exceeds threshold.");

        // Each editable field is overwritten, so a null note in the request erases a previously
        // saved note.
        close.OpeningFloat = request.OpeningFloat;
        close.ExpectedCash = expectedCash;
        close.CountedCash = request.CountedCash;
        close.CashOverShort = variance;
        close.TotalPayments = totalPayments;
        close.TotalTransactions = totalTransactions;
        close.Notes = normalizedNote;
        close.UpdatedUtc = DateTimeOffset.UtcNow;

        await _repo.UpdatePosShiftAsync(close, cancellationToken);
        // The save payload carries only the user-entered fields; derived totals and variance are
        // not sent.
        await _queue.EnqueueAsync(SyncQueueFactory.Create(session.BranchId.Value, "pos", "shift_close", close.Id, "shift_save", JsonSerializer.Serialize(new
        {
            close.Id,
            close.OpeningFloat,
            close.CountedCash,
            close.Notes
        })), cancellationToken);
    }

    public async Task FinalizeShiftCloseAsync(Guid shiftCloseId, CancellationToken cancellationToken)
    {
        var session = await RequireUpdateSessionAsync(cancellationToken);
        var close = await _repo.GetPosShiftByIdAsync(session.BranchId!.Value, shiftCloseId, cancellationToken)
                    ?? throw new InvalidOperationException("Shift close not found.");

        // Finalizing twice is a no-op. It neither rewrites the close nor queues a second sync
        // event.
        if (close.IsFinalized)
            return;

        // Counted cash must already have been stored by SaveShiftCloseAsync. Finalize takes no
        // amounts of its own.
        if (close.CountedCash is null)
            throw new InvalidOperationException("Counted cash is required before finalizing.");

        // The variance is recomputed against live payments rather than trusting the stored one.
        // The note test reads the stored notes, so a needed note must be saved before finalizing.
        var totals = await CalculateTotalsAsync(session.BranchId.Value, close.ShiftStartUtc, close.ShiftEndUtc, cancellationToken);
        var variance = close.CountedCash.Value - totals.ExpectedCash;
        if (Math.Abs(variance) > DefaultVarianceThreshold && string.IsNullOrWhiteSpace(close.Notes))
            throw new InvalidOperationException("Notes are required when cash variance exceeds threshold.");

        close.ExpectedCash = totals.ExpectedCash;
        close.CashOverShort = variance;
        close.TotalPayments = totals.TotalPayments;
        close.TotalTransactions = totals.TotalTransactions;
        close.ClosedAtUtc = DateTimeOffset.UtcNow;
        close.ClosedByUserId = session.UserId;
        close.ClosedByUserName = string.IsNullOrWhiteSpace(session.UserName) ? null : session.UserName.Trim();
        // Once set, SaveShiftCloseAsync refuses further edits, and reads switch to the stored
        // totals.
        close.IsFinalized = true;
        close.UpdatedUtc = DateTimeOffset.UtcNow;

        await _repo.UpdatePosShiftAsync(close, cancellationToken);
        // These stored method rows are what GetDailyClosingAsync and GenerateCsvAsync read for a
        // finalized close.
        await _repo.ReplacePosShiftMethodTotalsAsync(session.BranchId.Value, close.Id, totals.ByMethod, cancellationToken);
        await _queue.EnqueueAsync(SyncQueueFactory.Create(session.BranchId.Value, "pos", "shift_close", close.Id, "shift_finalize", JsonSerializer.Serialize(new
        {
            close.Id,
            close.CountedCash,
            close.Notes,
            close.ClosedAtUtc,
            close.ClosedByUserId,
            close.ClosedByUserName
        })), cancellationToken);
    }

    /// <summary>
    /// This is the single source of live money figures. It returns method rows, expected cash, the
    /// total amount and the payment count for one branch and window.
    /// </summary>
    private async Task<(List<DesktopDailyClosingMethodRow> ByMethod, decimal ExpectedCash, decimal TotalPayments, int TotalTransactions)> CalculateTotalsAsync(
        Guid branchId,
        DateTimeOffset shiftStartUtc,
        DateTimeOffset shiftEndUtc,
        CancellationToken ct)
    {
        var payments = await _repo.GetOrderPaymentsInWindowAsync(branchId, shiftStartUtc, shiftEndUtc, ct);

        // Blank methods are bucketed as Cash, and methods differing only by case merge into one
        // row. Each row keeps the first spelling seen as its key. For example, Cash 20, blank 30
        // and Card 50 give Card 50 with 1 payment and Cash 50 with 2 payments.
        var byMethod = payments
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Method) ? "Cash" : x.Method, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DesktopDailyClosingMethodRow
            {
                Method = g.Key,
                Amount = g.Sum(x => x.Amount),
                PaymentsCount = g.Count()
            })
            .OrderBy(x => x.Method, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Expected cash is the Cash row alone, 50 in that example. Because of the case-insensitive
        // grouping, there is at most one such row.
        var cash = byMethod.Where(x => string.Equals(x.Method, "Cash", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        // Totals are summed over the rows, giving 100 and 3 in that example. TotalTransactions
        // counts payments, not distinct orders.
        return (byMethod, cash, byMethod.Sum(x => x.Amount), byMethod.Sum(x => x.PaymentsCount));
    }

    private async Task<List<DesktopDailyClosingTransactionRow>> GetTransactionsAsync(
        Guid branchId,
        DateTimeOffset shiftStartUtc,
        DateTimeOffset shiftEndUtc,
        CancellationToken ct)
    {
        var payments = await _repo.GetOrderPaymentsInWindowAsync(branchId, shiftStartUtc, shiftEndUtc, ct);
        // No payments means both lookups are skipped.
        if (payments.Count == 0)
            return [];

        // Orders are looked up once each, even when paid in several parts. The result still has
        // one row per payment.
        var orderIds = payments.Select(x => x.OrderId).Distinct().ToList();
        var orderMap = await _repo.GetOrderLookupAsync(branchId, orderIds, ct);
        var summaryMap = await _repo.GetOrderItemSummaryLookupAsync(branchId, orderIds, ct);

        return payments.Select(p =>
        {
            // A payment whose order is missing from the lookup still appears, with "-" as its
            // number and no customer.
            var order = orderMap.GetValueOrDefault(p.OrderId);
            return new DesktopDailyClosingTransactionRow
            {
                PaymentId = p.PaymentId,
                OrderId = p.OrderId,
                OrderNumber = order?.OrderNumber ?? "-",
                PaidAtUtc = p.PaidAtUtc,
                CustomerName = order?.CustomerName,
                ItemSummary = summaryMap.GetValueOrDefault(p.OrderId, "No active items"),
                Method = p.Method,
                Reference = null,
                Amount = p.Amount,
                CashierName = null
            };
        }).ToList();
    }

    private static string ResolveShiftCodeForDate(DateOnly dateUtc, string? shiftCode, DateTimeOffset nowUtc)
    {
        if (!string.IsNullOrWhiteSpace(shiftCode))
        {
            // A valid code is returned trimmed and upper-cased. An unknown code falls through to
            // the defaults below, not to an error.
            var candidate = shiftCode.Trim().ToUpperInvariant();
            if (ShiftDefinitions.Any(x => x.Code.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }

        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        // Only today's date picks a shift by clock. Any other date defaults to MORNING.
        if (dateUtc != today)
            return ShiftDefinitions[0].Code;

        // For example, 13:00 UTC falls in [8, 16) and yields AFTERNOON. Because the windows cover
        // every hour, the MORNING fallback is not reached with the current table.
        var currentHourUtc = nowUtc.UtcDateTime.Hour;
        return ShiftDefinitions
            .FirstOrDefault(x => currentHourUtc >= x.StartHour && currentHourUtc < x.EndHour)?.Code
            ?? ShiftDefinitions[0].Code;
    }

    private static ResolvedShift ResolveShift(DateOnly dateUtc, string shiftCode)
    {
        // First throws when no definition matches, so callers must pass a known code. The resolver
        // above guarantees this wherever it is used.
        var definition = ShiftDefinitions.First(x => x.Code.Equals(shiftCode, StringComparison.OrdinalIgnoreCase));
        var dayStart = dateUtc.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var startUtc = new DateTimeOffset(dayStart.AddHours(definition.StartHour), TimeSpan.Zero);
        // AddHours(24) rolls over, so NIGHT ends at midnight of the next day. This keeps every
        // window eight hours long.
        var endUtc = new DateTimeOffset(dayStart.AddHours(definition.EndHour), TimeSpan.Zero);
        return new ResolvedShift(definition.Code, definition.Name, startUtc, endUtc);
    }

    private async Task<LocalSessionSnapshot> RequireSessionAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        // This throws rather than returning an empty result. It is used by the export and mutation
        // paths.
        if (!session.IsAuthenticated || session.BranchId is null)
            throw new InvalidOperationException("No authenticated session.");
        return session;
    }

    private async Task<LocalSessionSnapshot> RequireUpdateSessionAsync(CancellationToken cancellationToken)
    {
        var session = await RequireSessionAsync(cancellationToken);
        // The session check runs before the mutate permission check, so a missing session is
        // reported first.
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Pos, "You do not have permission to update POS daily closing.", cancellationToken);
        return session;
    }
    /// <summary>
    /// Whitespace-only notes become null. This makes the required-note checks and the stored value
    /// agree.
    /// </summary>
    private static string? NormalizeNote(string? notes) => string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

    private static DateOnly NormalizeDate(DateOnly? dateUtc, DateTimeOffset nowUtc)
    {
        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        // Both null and default(DateOnly) mean "today" in UTC.
        if (dateUtc is null || dateUtc.Value == default)
            return today;

        return dateUtc.Value;
    }
}
