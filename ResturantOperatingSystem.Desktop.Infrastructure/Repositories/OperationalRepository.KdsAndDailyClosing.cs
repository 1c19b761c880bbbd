/*
 * Kitchen-display inventory status, KDS order stage changes, branch payment ledger reads and POS
 * shift draft persistence, all on the repository's shared `_db` context. Every read filters by
 * branch id and uses `AsNoTracking`. Writes go through tracked entities and a single
 * `SaveChangesAsync` call per method. Payment time filtering and the earliest-payment minimum run
 * in memory after loading all of a branch's payments. A shift row is created whole and later
 * overwritten whole, so callers pass the complete shift state each time.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Desktop.Application.Models.Pos;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    /// <summary>
    /// Builds one row per active stock item, ordered by name. On-hand stock is the sum of every
    /// inventory adjustment for that item, and status is judged against the branch's cached recipe
    /// lines. For example, with on-hand 3, reorder level 5 and a recipe line needing 4, the item is
    /// Short with the danger tone. With on-hand 6 and the same values, it is OK.
    /// </summary>
    public async Task<IReadOnlyList<DesktopKdsInventoryRow>> GetKdsInventoryRowsAsync(Guid branchId, CancellationToken cancellationToken)
    {
        var stockItems = await _db.StockItemsCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);

        var stockIds = stockItems.Select(x => x.Id).ToList();
        // Skips the adjustment query when the branch has no active items. Otherwise the
        // adjustments are loaded, grouped and summed in memory per stock item.
        var onHandLookup = stockIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.InventoryAdjustments
                .AsNoTracking()
                .Where(x => x.BranchId == branchId && stockIds.Contains(x.StockItemId))
                .ToListAsync(cancellationToken))
                .GroupBy(x => x.StockItemId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var lines = await _db.RecipeLinesCache
            .AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .ToListAsync(cancellationToken);

        var result = new List<DesktopKdsInventoryRow>(stockItems.Count);
        foreach (var item in stockItems)
        {
            // An item with no adjustments gets 0, which makes it Out.
            var onHand = onHandLookup.GetValueOrDefault(item.Id);
            var availableLines = lines.Where(x => x.StockItemId == item.Id).ToList();
            var isOut = onHand <= 0m;
            // Without a reorder level, Low means exactly the same as Out.
            var isLow = item.ReorderLevel.HasValue ? onHand <= item.ReorderLevel.Value : isOut;
            // Short when any recipe line that uses a positive quantity needs more than is on hand.
            // Lines with zero or negative quantities never count.
            var isShort = availableLines.Any(x => x.Quantity > 0m && onHand < x.Quantity);
            // Precedence is Out, then Short, then Low, then OK. So an item that is both short and
            // low shows Short.
            var status = isOut ? "Out" : isShort ? "Short" : isLow ? "Low" : "OK";
            var tone = isOut || isShort ? "bg-danger text-white" : isLow ? "bg-warning text-dark" : "bg-success text-white";
            result.Add(new DesktopKdsInventoryRow
            {
                StockItemId = item.Id,
                ItemName = item.Name,
                Uom = ParseUom(item.Uom),
                OnHandQuantity = onHand,
                ReorderLevel = item.ReorderLevel,
                StatusLabel = status,
                StatusTone = tone,
                IsLowOrOut = isLow || isShort,
                ReasonLabel = BuildReasonLabel(item.ReorderLevel, onHand, isShort)
            });
        }

        return result;
    }

    /// <summary>
    /// Returns false when no order with this id exists in the branch. It throws when the target
    /// stage is not one the KDS may set, or when `IsValidOrderTransition` rejects the move from the
    /// stored status.
    /// </summary>
    public async Task<bool> UpdateKdsOrderStageAsync(Guid branchId, Guid orderId, OrderStatus status, CancellationToken cancellationToken)
    {
        var order = await _db.Orders.FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        if (order is null)
        {
            return false;
        }

        // Reloads the tracked entity so the transition check uses the database's current status
        // rather than a value cached earlier in this context.
        await _db.Entry(order).ReloadAsync(cancellationToken);

        // This check runs after the lookup. A missing order therefore returns false even when the
        // requested status is not allowed.
        if (status is not OrderStatus.InProgress and not OrderStatus.Ready and not OrderStatus.PartiallyFulfilled and not OrderStatus.Completed)
        {
            throw new InvalidOperationException("KDS can only set InProgress, Ready, PartiallyFulfilled, or Completed.");
        }

        var current = ParseOrderStatus(order.Status);
        if (!IsValidOrderTransition(current, status))
        {
            throw new InvalidOperationException($"Invalid order transition: {order.Status} -> {status}");
        }

        // The status is stored as the enum member name.
        order.Status = status.ToString();
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public Task<int> GetOrderCountAsync(Guid branchId, CancellationToken cancellationToken)
        => _db.Orders.AsNoTracking().CountAsync(x => x.BranchId == branchId, cancellationToken);

    public Task<DateTimeOffset?> GetEarliestPaymentUtcAsync(Guid branchId, CancellationToken cancellationToken)
        => GetEarliestPaymentUtcCoreAsync(branchId, cancellationToken);

    /// <summary>
    /// Returns payments paid within the half-open window from `startUtc` (inclusive) to `endUtc`
    /// (exclusive), newest first.
    /// </summary>
    public async Task<IReadOnlyList<DesktopOrderPaymentLedgerRow>> GetOrderPaymentsInWindowAsync(Guid branchId, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken cancellationToken)
    {
        // Loads every payment for the branch. The time window is applied in memory below, not in
        // the database query.
        var rows = await _db.OrderPayments.AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .Select(x => new DesktopOrderPaymentLedgerRow
            {
                PaymentId = x.Id,
                OrderId = x.OrderId,
                Amount = x.Amount,
                Method = x.Method,
                PaidAtUtc = x.PaidAtUtc
            })
            .ToListAsync(cancellationToken);

        return rows
            .Where(x => x.PaidAtUtc >= startUtc && x.PaidAtUtc < endUtc)
            .OrderByDescending(x => x.PaidAtUtc)
            .ToList();
    }

    /// <summary>
    /// Loads all payment times for the branch and takes the minimum in memory. Returns null when
    /// the branch has no payments, so `Min` is never called on an empty list.
    /// </summary>
    private async Task<DateTimeOffset?> GetEarliestPaymentUtcCoreAsync(Guid branchId, CancellationToken cancellationToken)
    {
        var values = await _db.OrderPayments.AsNoTracking()
            .Where(x => x.BranchId == branchId)
            .Select(x => x.PaidAtUtc)
            .ToListAsync(cancellationToken);
        return values.Count == 0 ? null : values.Min();
    }

    /// <summary>
    /// Maps order id to number and customer name for the requested ids that exist in the branch.
    /// Ids not found are simply absent from the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, DesktopOrderLookupRow>> GetOrderLookupAsync(Guid branchId, IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken)
    {
        // An empty id set returns an empty dictionary without querying.
        if (orderIds.Count == 0)
        {
            return new Dictionary<Guid, DesktopOrderLookupRow>();
        }

        return await _db.Orders.AsNoTracking()
            .Where(x => x.BranchId == branchId && orderIds.Contains(x.Id))
            .Select(x => new DesktopOrderLookupRow
            {
                OrderId = x.Id,
                OrderNumber = x.OrderNumber,
                CustomerName = x.CustomerName
            })
            .ToDictionaryAsync(x => x.OrderId, x => x, cancellationToken);
    }

    /// <summary>
    /// Returns null when the shift is not found in this branch. Otherwise the row is converted with
    /// `MapPosShift`.
    /// </summary>
    public async Task<DesktopPosShiftDraft?> GetPosShiftByIdAsync(Guid branchId, Guid shiftCloseId, CancellationToken cancellationToken)
    {
        var row = await _db.PosShiftDrafts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == shiftCloseId, cancellationToken);
        return row is null ? null : MapPosShift(row);
    }

    /// <summary>
    /// Finds a shift by branch, close date and shift code. `FirstOrDefaultAsync` returns one match
    /// whether or not that shift is finalized.
    /// </summary>
    public async Task<DesktopPosShiftDraft?> GetPosShiftByDateShiftAsync(Guid branchId, DateOnly closeDateUtc, string shiftCode, CancellationToken cancellationToken)
    {
        var row = await _db.PosShiftDrafts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.BranchId == branchId && x.CloseDateUtc == closeDateUtc && x.ShiftCode == shiftCode, cancellationToken);
        return row is null ? null : MapPosShift(row);
    }

    /// <summary>
    /// A shift counts as active only while it is not finalized for that branch, date and shift
    /// code.
    /// </summary>
    public Task<bool> HasActivePosShiftAsync(Guid branchId, DateOnly closeDateUtc, string shiftCode, CancellationToken cancellationToken)
        => _db.PosShiftDrafts.AsNoTracking().AnyAsync(
            x => x.BranchId == branchId && x.CloseDateUtc == closeDateUtc && x.ShiftCode == shiftCode && !x.IsFinalized,
            cancellationToken);

    /// <summary>
    /// Inserts a new row copied field by field from the draft, including the caller's `Id`. No
    /// lookup for an existing row is made here.
    /// </summary>
    public async Task CreatePosShiftAsync(DesktopPosShiftDraft shift, CancellationToken cancellationToken)
    {
        _db.PosShiftDrafts.Add(new PosShiftDraftEntity
        {
            Id = shift.Id,
            BranchId = shift.BranchId,
            CloseDateUtc = shift.CloseDateUtc,
            ShiftCode = shift.ShiftCode,
            ShiftName = shift.ShiftName,
            ShiftStartUtc = shift.ShiftStartUtc,
            ShiftEndUtc = shift.ShiftEndUtc,
            OpenedAtUtc = shift.OpenedAtUtc,
            OpenedByUserId = shift.OpenedByUserId,
            OpenedByUserName = shift.OpenedByUserName,
            ClosedAtUtc = shift.ClosedAtUtc,
            ClosedByUserId = shift.ClosedByUserId,
            ClosedByUserName = shift.ClosedByUserName,
            OpeningFloat = shift.OpeningFloat,
            ExpectedCash = shift.ExpectedCash,
            CountedCash = shift.CountedCash,
            CashOverShort = shift.CashOverShort,
            TotalTransactions = shift.TotalTransactions,
            TotalPayments = shift.TotalPayments,
            Notes = shift.Notes,
            IsFinalized = shift.IsFinalized,
            UpdatedUtc = shift.UpdatedUtc
        });

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Throws when the shift is not found within its own branch. Otherwise it overwrites every
    /// field except `Id` and `BranchId`, so any field left unset in the draft replaces the stored
    /// value.
    /// </summary>
    public async Task UpdatePosShiftAsync(DesktopPosShiftDraft shift, CancellationToken cancellationToken)
    {
        var row = await _db.PosShiftDrafts.FirstOrDefaultAsync(x => x.BranchId == shift.BranchId && x.Id == shift.Id, cancellationToken);
        if (row is null)
        {
            throw new InvalidOperationException("Shift close not found.");
        }

        row.CloseDateUtc = shift.CloseDateUtc;
        row.ShiftCode = shift.ShiftCode;
        row.ShiftName = shift.ShiftName;
        row.ShiftStartUtc = shift.ShiftStartUtc;
        row.ShiftEndUtc = shift.ShiftEndUtc;
        row.OpenedAtUtc = shift.OpenedAtUtc;
        row.OpenedByUserId = shift.OpenedByUserId;
        row.OpenedByUserName = shift.OpenedByUserName;
        row.ClosedAtUtc = shift.ClosedAtUtc;
        row.ClosedByUserId = shift.ClosedByUserId;
        row.ClosedByUserName = shift.ClosedByUserName;
        row.OpeningFloat = shift.OpeningFloat;
        row.ExpectedCash = shift.ExpectedCash;
        row.CountedCash = shift.CountedCash;
        row.CashOverShort = shift.CashOverShort;
        row.TotalTransactions = shift.TotalTransactions;
        row.TotalPayments = shift.TotalPayments;
        row.Notes = shift.Notes;
        row.IsFinalized = shift.IsFinalized;
        row.UpdatedUtc = shift.UpdatedUtc;

        await _db.SaveChangesAsync(cancellationToken);
    }
}
