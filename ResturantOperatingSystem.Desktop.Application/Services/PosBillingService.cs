/*
 * Records a payment against an order of the signed-in branch and keeps the order's payment status
 * and the outbound sync queue in step with it. RecordPaymentAsync checks permission, session and
 * amount, and caps the payment at the outstanding balance. It writes the payment and any status
 * changes through the operational repository and enqueues a sync item after each local write.
 * Every queue item is built by SyncQueueFactory and carries the session's branch.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class PosBillingService : IPosBillingService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _repo;
    private readonly ISyncQueueService _queue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public PosBillingService(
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
    /// Permission is checked before the session is read, so an unauthorised caller fails without
    /// touching the repository. It throws InvalidOperationException for a missing session or
    /// branch, a non-positive amount, an unknown order, or an order with no balance left.
    /// </summary>
    public async Task<Guid> RecordPaymentAsync(Guid orderId, decimal amount, OrderPaymentMethod method, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureMutateAsync(DesktopPermissionArea.Pos, "You do not have permission to record payments.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            throw new InvalidOperationException("No authenticated session.");
        }

        if (amount <= 0)
        {
            throw new InvalidOperationException("Payment amount must be greater than zero.");
        }

        var branchId = session.BranchId.Value;
        var order = await _repo.GetOrderDetailsAsync(branchId, orderId, cancellationToken);
        if (order is null)
        {
            throw new InvalidOperationException("Order not found for the selected branch.");
        }

        // Math.Max clamps an overpaid order to zero, so the order is rejected below instead of
        // producing a negative balance.
        var balanceBefore = Math.Max(0, order.TotalAmount - order.PaidAmount);
        if (balanceBefore <= 0)
        {
            throw new InvalidOperationException("Order already fully paid.");
        }

        // An overpayment is trimmed rather than refused. Example: total 100, paid 30 and amount 90
        // give a balance of 70, so 70 is recorded.
        var amountToRecord = Math.Min(amount, balanceBefore);
        var currentPaymentStatus = ParsePaymentStatus(order.PaymentStatus);
        // An order already partly paid, paid or refunded keeps its status here. Any other status,
        // or one that doesn't parse, is first moved to PartiallyPaid locally and in the queue. So
        // a payment that settles the order in one go yields two status items: PartiallyPaid, then
        // Paid.
        if (currentPaymentStatus is not PaymentStatus.PartiallyPaid and not PaymentStatus.Paid and not PaymentStatus.Refunded)
        {
            await _repo.UpdatePaymentStatusAsync(branchId, orderId, PaymentStatus.PartiallyPaid, cancellationToken);
            await EnqueuePaymentStatusUpdateAsync(branchId, orderId, PaymentStatus.PartiallyPaid, cancellationToken);
            currentPaymentStatus = PaymentStatus.PartiallyPaid;
        }

        // This time goes only into the queued payload; the repository call does not receive it.
        var paidAtUtc = DateTimeOffset.UtcNow;
        // The status change above is stored before this write, so if AddPaymentAsync throws, the
        // order stays PartiallyPaid with no payment row.
        var paymentId = await _repo.AddPaymentAsync(branchId, orderId, amountToRecord, method, cancellationToken);
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            orderId,
            amount = amountToRecord,
            method = method.ToString(),
            paymentId,
            paidAtUtc
        });

        // The item is queued after the local write so that it carries the paymentId the repository
        // assigned.
        await _queue.EnqueueAsync(SyncQueueFactory.Create(branchId, "pos", "payment", paymentId, "add", payload), cancellationToken);
        // The 0.0001 tolerance treats a sum within a ten-thousandth of the total as settled.
        // Example: total 100, paid 30 and 70 recorded give 100.0001 >= 100, so the order becomes
        // Paid. Recording 20 instead gives 50.0001, and the status stays PartiallyPaid.
        if (order.PaidAmount + amountToRecord + 0.0001m >= order.TotalAmount && currentPaymentStatus != PaymentStatus.Paid)
        {
            await _repo.UpdatePaymentStatusAsync(branchId, orderId, PaymentStatus.Paid, cancellationToken);
            await EnqueuePaymentStatusUpdateAsync(branchId, orderId, PaymentStatus.Paid, cancellationToken);
        }

        return paymentId;
    }

    /// <summary>
    /// Queues an order-level status change under the orders module. updatedUtc is stamped at
    /// enqueue time, not when the repository was updated.
    /// </summary>
    private async Task EnqueuePaymentStatusUpdateAsync(Guid branchId, Guid orderId, PaymentStatus status, CancellationToken cancellationToken)
    {
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            orderId,
            paymentStatus = status.ToString(),
            updatedUtc = DateTimeOffset.UtcNow
        });
        await _queue.EnqueueAsync(SyncQueueFactory.Create(branchId, "orders", "order", orderId, "update_payment_status", payload), cancellationToken);
    }

    /// <summary>
    /// Parsing ignores case. Null, empty or unknown text falls back to Unpaid, which
    /// RecordPaymentAsync then treats as needing the PartiallyPaid step.
    /// </summary>
    private static PaymentStatus ParsePaymentStatus(string status)
    {
        return Enum.TryParse<PaymentStatus>(status, ignoreCase: true, out var parsed)
            ? parsed
            : PaymentStatus.Unpaid;
    }
}
