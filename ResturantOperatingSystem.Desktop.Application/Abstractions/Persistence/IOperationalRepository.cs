/*
 * Reads and writes the local operational data for a branch: orders, waiters, payments, stock
 * adjustments, expenses, kitchen tickets and POS shift closes. Every method except the two that
 * write a POS shift draft takes the branch id first, so each query and change is scoped to one
 * branch. Shift drafts go through create or update calls, and their per-method totals are read and
 * replaced as a set.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Menu;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Desktop.Application.Models.Pos;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public interface IOperationalRepository
{
    Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersIndexAsync(Guid branchId, CancellationToken cancellationToken);

    Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(Guid branchId, int maxMenuItems, CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopWaiterOption>> GetWaitersAsync(Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns null when the order is not found in the branch.
    /// </summary>
    Task<DesktopOrderDetailsItem?> GetOrderDetailsAsync(Guid branchId, Guid orderId, CancellationToken cancellationToken);

    /// <summary>
    /// A bool existence check, cheaper for callers than loading full details just to test presence.
    /// </summary>
    Task<bool> OrderExistsAsync(Guid branchId, Guid orderId, CancellationToken cancellationToken);

    Task<Guid> CreateOrderAsync(Guid branchId, DesktopCreateOrderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Takes both a waiter id and a waiter name, both nullable, so the name is supplied by the
    /// caller rather than looked up here.
    /// </summary>
    Task AssignWaiterAsync(Guid branchId, Guid orderId, Guid? waiterId, string? waiterName, CancellationToken cancellationToken);

    Task UpdateOrderStatusAsync(Guid branchId, Guid orderId, OrderStatus status, CancellationToken cancellationToken);

    Task UpdatePaymentStatusAsync(Guid branchId, Guid orderId, PaymentStatus paymentStatus, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a Guid for the new payment; the payment status is changed separately through
    /// UpdatePaymentStatusAsync.
    /// </summary>
    Task<Guid> AddPaymentAsync(Guid branchId, Guid orderId, decimal amount, OrderPaymentMethod method, CancellationToken cancellationToken);

    Task<Guid> AddInventoryAdjustmentAsync(Guid branchId, Guid stockItemId, decimal quantity, string? notes, CancellationToken cancellationToken);

    Task<Guid> AddExpenseAsync(Guid branchId, string categoryName, decimal amount, string? notes, CancellationToken cancellationToken);

    Task<int> GetOpenKdsTicketCountAsync(Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// showAllDates is passed beside a nullable orderDate, so the date filter can be set or left
    /// empty.
    /// </summary>
    Task<IReadOnlyList<DesktopKdsTicket>> GetKdsTicketsAsync(Guid branchId, bool showAllDates, DateOnly? orderDate, CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopKdsInventoryRow>> GetKdsInventoryRowsAsync(Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a bool, unlike UpdateOrderStatusAsync, so callers can tell whether the stage change
    /// was applied.
    /// </summary>
    Task<bool> UpdateKdsOrderStageAsync(Guid branchId, Guid orderId, OrderStatus status, CancellationToken cancellationToken);

    Task<int> GetOrderCountAsync(Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Nullable, so a branch with no payments yields no earliest time.
    /// </summary>
    Task<DateTimeOffset?> GetEarliestPaymentUtcAsync(Guid branchId, CancellationToken cancellationToken);

    /// <summary>
    /// Payments are read for a start and end time window; the earliest-payment query above gives a
    /// point to start such windows from.
    /// </summary>
    Task<IReadOnlyList<DesktopOrderPaymentLedgerRow>> GetOrderPaymentsInWindowAsync(Guid branchId, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken cancellationToken);

    /// <summary>
    /// Both lookups take a set of order ids and return dictionaries keyed by order id, for
    /// enriching payment rows in bulk.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, DesktopOrderLookupRow>> GetOrderLookupAsync(Guid branchId, IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<Guid, string>> GetOrderItemSummaryLookupAsync(Guid branchId, IReadOnlyCollection<Guid> orderIds, CancellationToken cancellationToken);

    /// <summary>
    /// Shift drafts can be found by id or by close date plus shift code; both return null-capable
    /// results.
    /// </summary>
    Task<DesktopPosShiftDraft?> GetPosShiftByIdAsync(Guid branchId, Guid shiftCloseId, CancellationToken cancellationToken);

    Task<DesktopPosShiftDraft?> GetPosShiftByDateShiftAsync(Guid branchId, DateOnly closeDateUtc, string shiftCode, CancellationToken cancellationToken);

    /// <summary>
    /// A bool check for an active shift on that date and shift code.
    /// </summary>
    Task<bool> HasActivePosShiftAsync(Guid branchId, DateOnly closeDateUtc, string shiftCode, CancellationToken cancellationToken);

    /// <summary>
    /// Create and update take the draft alone with no separate branch id.
    /// </summary>
    Task CreatePosShiftAsync(DesktopPosShiftDraft shift, CancellationToken cancellationToken);

    Task UpdatePosShiftAsync(DesktopPosShiftDraft shift, CancellationToken cancellationToken);

    Task<IReadOnlyList<DesktopDailyClosingMethodRow>> GetPosShiftMethodTotalsAsync(Guid branchId, Guid shiftCloseId, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the whole set of method totals for a shift close rather than adding rows one by
    /// one.
    /// </summary>
    Task ReplacePosShiftMethodTotalsAsync(Guid branchId, Guid shiftCloseId, IReadOnlyList<DesktopDailyClosingMethodRow> rows, CancellationToken cancellationToken);
}
