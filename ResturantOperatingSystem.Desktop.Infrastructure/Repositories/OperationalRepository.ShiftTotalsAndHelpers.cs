/*
 * Reads and replaces per-payment-method totals stored for a shift close, and gathers static
 * helpers that the rest of the repository uses when it handles stored orders. The helpers check
 * order and payment status moves, parse stored status strings into enums with fallback defaults,
 * and map older order status words onto current enum names. They also build kitchen ticket labels,
 * CSS tone classes, stage keys and age text, and copy shift draft entities into application
 * models. NormalizeBranchOrderStatusesAsync writes the normalized order statuses back through the
 * shared _db context.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Pos;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;
using ResturantOperatingSystem.Desktop.Application.Services;
using System.Linq;
using System.Text.Json;
using OrderStatus = ResturantOperatingSystem.Domain.Enums.OrderStatus;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    /// <summary>
    /// Reads without change tracking and sorts by Method, so callers get a stable order. A shift
    /// close with no saved totals yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DesktopDailyClosingMethodRow>> GetPosShiftMethodTotalsAsync(
        Guid branchId,
        Guid shiftCloseId,
        CancellationToken cancellationToken)
    {
        return await _db.PosShiftMethodTotals
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.ShiftCloseId == shiftCloseId)
            .OrderBy(x => x.Method)
            .Select(x => new DesktopDailyClosingMethodRow
            {
                Method = x.Method,
                PaymentsCount = x.PaymentsCount,
                Amount = x.Amount
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces all totals for one branch and shift close. The removals and the inserts are
    /// committed by a single SaveChangesAsync call, and an empty rows list simply clears the stored
    /// totals.
    /// </summary>
    public async Task ReplacePosShiftMethodTotalsAsync(
        Guid branchId,
        Guid shiftCloseId,
        IReadOnlyList<DesktopDailyClosingMethodRow> rows,
        CancellationToken cancellationToken)
    {
        var existing = await _db.PosShiftMethodTotals
            .Where(x => x.BranchId == branchId && x.ShiftCloseId == shiftCloseId)
            .ToListAsync(cancellationToken);

        // Guards skip the range calls when there is nothing to remove or add. The save still runs
        // afterwards.
        if (existing.Count > 0)
            _db.PosShiftMethodTotals.RemoveRange(existing);

        if (rows.Count > 0)
        {
            _db.PosShiftMethodTotals.AddRange(rows.Select(row => new PosShiftMethodTotalEntity
            {
                BranchId = branchId,
                ShiftCloseId = shiftCloseId,
                Method = row.Method,
                PaymentsCount = row.PaymentsCount,
                Amount = row.Amount
            }));
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Completed can be reached only from Ready or PartiallyFulfilled. For example, (InProgress,
    /// Completed) and (Placed, InProgress) both return false.
    /// </summary>
    private static bool IsValidOrderTransition(OrderStatus current, OrderStatus target)
    {
        // Allowed order moves only. Ready and PartiallyFulfilled may alternate, while Cancelled
        // and Completed have no way out except to themselves. A same-status "transition" always
        // passes, so repeating an update is harmless.
        return (current, target) is
            (OrderStatus.Placed, OrderStatus.SentToKitchen) or
            (OrderStatus.Placed, OrderStatus.Cancelled) or
            (OrderStatus.SentToKitchen, OrderStatus.InProgress) or
            (OrderStatus.SentToKitchen, OrderStatus.Ready) or
            (OrderStatus.SentToKitchen, OrderStatus.Cancelled) or
            (OrderStatus.InProgress, OrderStatus.Ready) or
            (OrderStatus.InProgress, OrderStatus.PartiallyFulfilled) or
            (OrderStatus.InProgress, OrderStatus.Cancelled) or
            (OrderStatus.Ready, OrderStatus.Completed) or
            (OrderStatus.Ready, OrderStatus.PartiallyFulfilled) or
            (OrderStatus.PartiallyFulfilled, OrderStatus.Ready) or
            (OrderStatus.PartiallyFulfilled, OrderStatus.Completed)
            || current == target;
    }

    /// <summary>
    /// Paid can be left only for Refunded, so (Paid, Failed) returns false, and so does
    /// (Processing, Refunded).
    /// </summary>
    private static bool IsValidPaymentTransition(PaymentStatus current, PaymentStatus target)
    {
        // Failed may go back to Processing for a retry. Refunded is reachable only from Paid,
        // and a same-status update always passes. A first payment moves any open status to
        // PartiallyPaid, and the settling one moves PartiallyPaid to Paid.
        return (current, target) is
            (PaymentStatus.Unpaid, PaymentStatus.AwaitingPayment) or
            (PaymentStatus.Unpaid, PaymentStatus.Processing) or
            (PaymentStatus.Unpaid, PaymentStatus.PartiallyPaid) or
            (PaymentStatus.Unpaid, PaymentStatus.Paid) or
            (PaymentStatus.AwaitingPayment, PaymentStatus.Processing) or
            (PaymentStatus.AwaitingPayment, PaymentStatus.PartiallyPaid) or
            (PaymentStatus.AwaitingPayment, PaymentStatus.Paid) or
            (PaymentStatus.Processing, PaymentStatus.Paid) or
            (PaymentStatus.Processing, PaymentStatus.PartiallyPaid) or
            (PaymentStatus.Processing, PaymentStatus.Failed) or
            (PaymentStatus.Failed, PaymentStatus.Processing) or
            (PaymentStatus.Failed, PaymentStatus.PartiallyPaid) or
            (PaymentStatus.PartiallyPaid, PaymentStatus.Paid) or
            (PaymentStatus.Paid, PaymentStatus.Refunded)
            || current == target;
    }

    /// <summary>
    /// Legacy words are mapped before the case-insensitive parse. For example, " seated " becomes
    /// Placed and "paid" becomes Completed. Text that still fails to parse falls back to Placed.
    /// </summary>
    private static OrderStatus ParseOrderStatus(string value)
        => Enum.TryParse<OrderStatus>(NormalizeOrderStatusValue(value), true, out var status) ? status : OrderStatus.Placed;

    /// <summary>
    /// Unlike order status, there is no legacy mapping here. Any text that does not parse,
    /// including null, becomes Unpaid.
    /// </summary>
    private static PaymentStatus ParsePaymentStatus(string value)
        => Enum.TryParse<PaymentStatus>(value, true, out var status) ? status : PaymentStatus.Unpaid;

    /// <summary>
    /// Unparseable line status text becomes Pending.
    /// </summary>
    private static OrderLineStatus ParseLineStatus(string value)
        => Enum.TryParse<OrderLineStatus>(value, true, out var status) ? status : OrderLineStatus.Pending;

    /// <summary>
    /// Unparseable unit text becomes Piece.
    /// </summary>
    private static UnitOfMeasure ParseUom(string value)
        => Enum.TryParse<UnitOfMeasure>(value, true, out var uom) ? uom : UnitOfMeasure.Piece;

    /// <summary>
    /// Builds a comma-separated reason text. Stock equal to the reorder level counts as below it.
    /// Both conditions give "Below reorder, Short for recipes", and neither gives an empty string.
    /// </summary>
    private static string BuildReasonLabel(decimal? reorderLevel, decimal onHand, bool hasShortageRisk)
    {
        var reasons = new List<string>(2);
        if (reorderLevel is not null && onHand <= reorderLevel.Value)
            reasons.Add("Below reorder");
        if (hasShortageRisk)
            reasons.Add("Short for recipes");

        return string.Join(", ", reasons);
    }

    /// <summary>
    /// Kitchen-facing wording: Pending reads as "Received" and InProgress as "In Progress". Values not
    /// listed here show their enum name.
    /// </summary>
    private static string GetLineStatusLabel(OrderLineStatus status)
        => status switch
        {
            OrderLineStatus.Pending => "Received",
            OrderLineStatus.InProgress => "In Progress",
            OrderLineStatus.Ready => "Ready",
            OrderLineStatus.Served => "Served",
            OrderLineStatus.Cancelled => "Cancelled",
            _ => status.ToString()
        };

    /// <summary>
    /// Returns CSS class strings for each line status. Pending, InProgress and Ready share their
    /// classes with the matching ticket stage tones.
    /// </summary>
    private static string GetLineStatusTone(OrderLineStatus status)
        => status switch
        {
            OrderLineStatus.Pending => "text-bg-primary",
            OrderLineStatus.InProgress => "bg-warning text-dark",
            OrderLineStatus.Ready => "text-bg-success",
            OrderLineStatus.Served => "text-bg-secondary",
            OrderLineStatus.Cancelled => "text-bg-danger",
            _ => "text-bg-light"
        };

    /// <summary>
    /// Ready is tested before pending. For example, 3 lines with 1 ready and 2 served give "ready",
    /// 3 pending give "pending", and 1 pending with 2 ready give "inprogress". A ticket with no
    /// lines counts as "pending".
    /// </summary>
    private static string GetTicketStageKey(int pendingCount, int inProgressCount, int readyCount, int servedCount, int totalLines)
    {
        if (totalLines == 0)
            return "pending";

        if (readyCount + servedCount == totalLines)
            return "ready";

        if (pendingCount == totalLines)
            return "pending";

        return "inprogress";
    }

    /// <summary>
    /// Unknown stage keys read as In Progress.
    /// </summary>
    private static string GetTicketStageLabel(string stageKey)
        => stageKey switch
        {
            "pending" => "Received",
            "inprogress" => "In Progress",
            "ready" => "Ready",
            _ => "In Progress"
        };

    /// <summary>
    /// Unknown stage keys get the in-progress tone.
    /// </summary>
    private static string GetTicketStageTone(string stageKey)
        => stageKey switch
        {
            "pending" => "text-bg-primary",
            "inprogress" => "bg-warning text-dark",
            "ready" => "text-bg-success",
            _ => "bg-warning text-dark"
        };

    /// <summary>
    /// Minutes below 60 show as minutes alone. For example, 45 gives "45m", 120 gives "2h", and 135
    /// gives 2 hours and 15 minutes, shown as "2h 15m".
    /// </summary>
    private static string FormatAge(int ageMinutes)
    {
        if (ageMinutes < 60)
            return $"{ageMinutes}m";

        var hours = ageMinutes / 60;
        var mins = ageMinutes % 60;
        return mins == 0 ? $"{hours}h" : $"{hours}h {mins}m";
    }

    /// <summary>
    /// Only a Placed order can be sent to the kitchen.
    /// </summary>
    private static bool CanSendToKitchen(OrderStatus status)
        => status == OrderStatus.Placed;

    /// <summary>
    /// Null or blank text becomes "Placed". The listed legacy words are matched after trimming and
    /// lower-casing. Any other text is returned trimmed with its case kept, so "placed" stays
    /// "placed" and is still parsed case-insensitively later.
    /// </summary>
    private static string NormalizeOrderStatusValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return OrderStatus.Placed.ToString();

        return value.Trim().ToLowerInvariant() switch
        {
            "open" or "seated" or "ordering" => nameof(OrderStatus.Placed),
            "partlyserved" => nameof(OrderStatus.PartiallyFulfilled),
            "paid" or "served" or "billrequested" or "paymentinprogress" => nameof(OrderStatus.Completed),
            _ => value.Trim()
        };
    }

    /// <summary>
    /// Loads every order of the branch with tracking, so the edited Status values are written back.
    /// Later reads then see current enum names.
    /// </summary>
    private async Task NormalizeBranchOrderStatusesAsync(Guid branchId, CancellationToken cancellationToken)
    {
        var orders = await _db.Orders
            .Where(x => x.BranchId == branchId)
            .ToListAsync(cancellationToken);

        var changed = false;
        foreach (var order in orders)
        {
            // The ordinal comparison also rewrites values that differ only by surrounding
            // whitespace, such as " Placed ".
            var normalized = NormalizeOrderStatusValue(order.Status);
            if (!string.Equals(order.Status, normalized, StringComparison.Ordinal))
            {
                // The old Paid status becomes Completed with a Paid payment status, so the
                // payment state is kept.
                if (string.Equals(order.Status.Trim(), "paid", StringComparison.OrdinalIgnoreCase))
                {
                    order.PaymentStatus = nameof(PaymentStatus.Paid);
                }

                order.Status = normalized;
                changed = true;
            }
        }

        // The database is saved only when at least one order was rewritten.
        if (changed)
            await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Copies every field of the shift draft entity into the desktop model one to one, with no
    /// computation.
    /// </summary>
    private static DesktopPosShiftDraft MapPosShift(PosShiftDraftEntity entity)
        => new()
        {
            Id = entity.Id,
            BranchId = entity.BranchId,
            CloseDateUtc = entity.CloseDateUtc,
            ShiftCode = entity.ShiftCode,
            ShiftName = entity.ShiftName,
            ShiftStartUtc = entity.ShiftStartUtc,
            ShiftEndUtc = entity.ShiftEndUtc,
            OpenedAtUtc = entity.OpenedAtUtc,
            OpenedByUserId = entity.OpenedByUserId,
            OpenedByUserName = entity.OpenedByUserName,
            ClosedAtUtc = entity.ClosedAtUtc,
            ClosedByUserId = entity.ClosedByUserId,
            ClosedByUserName = entity.ClosedByUserName,
            OpeningFloat = entity.OpeningFloat,
            ExpectedCash = entity.ExpectedCash,
            CountedCash = entity.CountedCash,
            CashOverShort = entity.CashOverShort,
            TotalTransactions = entity.TotalTransactions,
            TotalPayments = entity.TotalPayments,
            Notes = entity.Notes,
            IsFinalized = entity.IsFinalized,
            UpdatedUtc = entity.UpdatedUtc
        };
}
