/*
 * Writes and reads branch-scoped restaurant records through one DesktopDbContext: orders with
 * their lines and kitchen ticket, waiter and status changes, payments, stock adjustments and
 * expenses, plus a count of kitchen-active orders. Each method that changes data stages its
 * entities on the shared context and commits them with one SaveChangesAsync call, so a call's rows
 * are stored together. Order lookups filter by both branch and order id, so an order that belongs
 * to another branch is treated as not found. Order and payment status changes reload the row from
 * the database before they check the requested transition.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

internal sealed partial class OperationalRepository : IOperationalRepository
{
    /// <summary>
    /// The same context instance serves every method of this partial class, so entities tracked by
    /// one call stay attached for later calls on this repository.
    /// </summary>
    private readonly DesktopDbContext _db;

    public OperationalRepository(DesktopDbContext db)
    {
        _db = db;
    }

    public Task<bool> OrderExistsAsync(Guid branchId, Guid orderId, CancellationToken cancellationToken)
    {
        // This is a read-only, untracked query that returns true only when the order exists under
        // this branch.
        return _db.Orders.AsNoTracking().AnyAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
    }

    public async Task<Guid> CreateOrderAsync(Guid branchId, DesktopCreateOrderRequest request, CancellationToken cancellationToken)
    {
        // The id is generated before saving, so the order lines and the kitchen ticket can
        // reference it in the same save.
        var orderId = Guid.NewGuid();
        // One timestamp feeds CreatedUtc, the order number, the KOT number and the ticket time.
        // The KOT number keeps only hour, minute and second, so 14:05:09.123 UTC gives KOT-140509.
        var createdUtc = DateTimeOffset.UtcNow;

        // A blank ServiceMode becomes "dinein", and any other value is trimmed and lowercased, so
        // " TakeAway " is stored as "takeaway". The amounts are copied from the request as given
        // and are not recomputed from the lines. A new order starts as Placed and Unpaid.
        _db.Orders.Add(new OrderEntity
        {
            Id = orderId,
            BranchId = branchId,
            CustomerName = request.CustomerName,
            CustomerContact = request.CustomerContact,
            ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "dinein" : request.ServiceMode.Trim().ToLowerInvariant(),
            TableId = request.TableId,
            TableName = request.TableName,
            WaiterId = request.WaiterId,
            WaiterName = request.WaiterName,
            Notes = request.Notes,
            OrderNumber = $"ORD-{createdUtc:yyyyMMddHHmmssfff}",
            KotNumber = $"KOT-{createdUtc:HHmmss}",
            Status = Domain.Enums.OrderStatus.Placed.ToString(),
            PaymentStatus = Domain.Enums.PaymentStatus.Unpaid.ToString(),
            SubtotalAmount = request.SubtotalAmount,
            DiscountAmount = request.DiscountAmount,
            TaxAmount = request.TaxAmount,
            ServiceChargeAmount = request.ServiceChargeAmount,
            TotalAmount = request.TotalAmount,
            CreatedUtc = createdUtc
        });

        // Lines with a quantity of zero or less are skipped, so an order can be saved with no
        // lines at all.
        if (request.Lines.Count > 0)
        {
            foreach (var line in request.Lines.Where(x => x.Quantity > 0))
            {
                // Math.Round uses banker's rounding by default, so 3 × 1.115 = 3.345 is stored as
                // 3.34.
                _db.OrderLines.Add(new OrderLineEntity
                {
                    Id = Guid.NewGuid(),
                    OrderId = orderId,
                    MenuItemId = line.MenuItemId,
                    MenuItemName = line.MenuItemName,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    LineTotal = Math.Round(line.Quantity * line.UnitPrice, 2),
                    Status = "Pending"
                });
            }
        }

        // Every new order gets one Pending kitchen ticket, even when it has no lines.
        _db.KdsTickets.Add(new KdsTicketEntity
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OrderId = orderId,
            TicketStatus = "Pending",
            CreatedUtc = createdUtc
        });

        // The order, its lines and its ticket are committed by this single save.
        await _db.SaveChangesAsync(cancellationToken);
        return orderId;
    }

    public async Task AssignWaiterAsync(Guid branchId, Guid orderId, Guid? waiterId, string waiterName, CancellationToken cancellationToken)
    {
        // The query is tracked because the entity is changed and saved below.
        var order = await _db.Orders.FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        if (order is null)
        {
            throw new InvalidOperationException("Order not found for the selected branch.");
        }

        // A null waiterId clears the waiter id, and the name is written exactly as passed.
        order.WaiterId = waiterId;
        order.WaiterName = waiterName;
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateOrderStatusAsync(Guid branchId, Guid orderId, Domain.Enums.OrderStatus status, CancellationToken cancellationToken)
    {
        var order = await _db.Orders.FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken)
            ?? throw new InvalidOperationException("Order not found for the selected branch.");
        // Reloading overwrites the tracked copy with the stored values, so an earlier copy on this
        // context cannot drive the transition check. Any unsaved edits on that entity are
        // discarded.
        await _db.Entry(order).ReloadAsync(cancellationToken);

        var current = ParseOrderStatus(order.Status);
        // Sending to the kitchen is checked on its own first, which gives it a distinct error
        // before the general transition check runs.
        if (status == Domain.Enums.OrderStatus.SentToKitchen && !CanSendToKitchen(current))
        {
            throw new InvalidOperationException("Order cannot be sent to kitchen from current status.");
        }

        if (!IsValidOrderTransition(current, status))
        {
            throw new InvalidOperationException($"Invalid order transition: {current} -> {status}");
        }

        order.Status = status.ToString();

        // A KOT number is set only when none exists, so the number assigned at creation is kept.
        if (status == Domain.Enums.OrderStatus.SentToKitchen && string.IsNullOrWhiteSpace(order.KotNumber))
        {
            order.KotNumber = $"KOT-{DateTimeOffset.UtcNow:HHmmss}";
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdatePaymentStatusAsync(Guid branchId, Guid orderId, Domain.Enums.PaymentStatus paymentStatus, CancellationToken cancellationToken)
    {
        var order = await _db.Orders.FirstOrDefaultAsync(x => x.BranchId == branchId && x.Id == orderId, cancellationToken);
        if (order is null)
        {
            throw new InvalidOperationException("Order not found for the selected branch.");
        }

        // The row is reloaded here for the same reason as in the order status update.
        await _db.Entry(order).ReloadAsync(cancellationToken);

        var current = ParsePaymentStatus(order.PaymentStatus);
        if (!IsValidPaymentTransition(current, paymentStatus))
        {
            throw new InvalidOperationException($"Invalid payment transition: {current} -> {paymentStatus}");
        }

        order.PaymentStatus = paymentStatus.ToString();
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only a payment row is added, with the amount stored as given. The order's PaymentStatus is
    /// not changed here.
    /// </summary>
    public async Task<Guid> AddPaymentAsync(Guid branchId, Guid orderId, decimal amount, Domain.Enums.OrderPaymentMethod method, CancellationToken cancellationToken)
    {
        var paymentId = Guid.NewGuid();
        _db.OrderPayments.Add(new OrderPaymentEntity
        {
            Id = paymentId,
            BranchId = branchId,
            OrderId = orderId,
            Amount = amount,
            Method = method.ToString(),
            PaidAtUtc = DateTimeOffset.UtcNow
        });

        await _db.SaveChangesAsync(cancellationToken);
        return paymentId;
    }

    public async Task<Guid> AddInventoryAdjustmentAsync(Guid branchId, Guid stockItemId, decimal quantity, string notes, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        // The adjustment's own id is reused as SourceId under source type "ADJ", so the record
        // references itself. Its UnitCost is left null.
        _db.InventoryAdjustments.Add(new InventoryAdjustmentEntity
        {
            Id = id,
            BranchId = branchId,
            StockItemId = stockItemId,
            Quantity = quantity,
            Type = Domain.Enums.StockTransactionType.Adjustment.ToString(),
            UnitCost = null,
            SourceType = "ADJ",
            SourceId = id,
            Notes = notes,
            CreatedUtc = DateTimeOffset.UtcNow
        });

        await _db.SaveChangesAsync(cancellationToken);
        return id;
    }

    public async Task<Guid> AddExpenseAsync(Guid branchId, string categoryName, decimal amount, string notes, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        // The expense is dated at the moment it is recorded, in UTC.
        _db.BranchExpenses.Add(new BranchExpenseEntity
        {
            Id = id,
            BranchId = branchId,
            CategoryName = categoryName,
            Amount = amount,
            Notes = notes,
            ExpenseDateUtc = DateTimeOffset.UtcNow
        });

        await _db.SaveChangesAsync(cancellationToken);
        return id;
    }

    public Task<int> GetOpenKdsTicketCountAsync(Guid branchId, CancellationToken cancellationToken)
    {
        // This counts orders, not ticket rows, whose stored status string matches one of four
        // kitchen-active names. The strings must match the enum names that the writes store
        // through ToString, and Placed orders are not counted.
        return _db.Orders.AsNoTracking().CountAsync(x => x.BranchId == branchId && (
            x.Status == "SentToKitchen" ||
            x.Status == "InProgress" ||
            x.Status == "Ready" ||
            x.Status == "PartiallyFulfilled"), cancellationToken);
    }
}
