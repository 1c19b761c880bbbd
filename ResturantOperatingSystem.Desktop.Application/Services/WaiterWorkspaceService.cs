/*
 * Builds a waiter's personal workspace and a manager's waiter board from the branch order index
 * and waiter list, and carries out the waiter actions of claiming, serving and assigning orders.
 * Each read starts from the local session snapshot and returns an empty model carrying only a
 * timestamp when there is no authenticated branch session; each write goes through
 * RequireUpdateSessionAsync, which throws instead. Both views keep only active orders (neither
 * cancelled nor paid), map them to cards and sort them newest first. Actions run local checks
 * against freshly fetched orders and waiters, then delegate the change to the tables service.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Application.Services;

public sealed class WaiterWorkspaceService : IWaiterWorkspaceService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOrdersReadService _ordersReadService;
    private readonly IOrdersTablesService _ordersTablesService;
    private readonly IDesktopAuthorizationService _authorizationService;
    /// <summary>
    /// Any of these roles counts as both the manager role and the mutate-permission alias check on
    /// the management board, though the authorization service must still allow reading and mutating
    /// orders.
    /// </summary>
    private static readonly string[] WaiterBoardFullAccessRoles = { "Owner", "PlatformAdmin", "Platform Admin" };
    /// <summary>
    /// Matching is exact apart from case and surrounding whitespace, so each spelling has to be
    /// listed separately.
    /// </summary>
    private static readonly string[] WaiterBoardManagerRoles = { "BranchManager", "Branch Manager" };
    /// <summary>
    /// Holding any one of these session permissions satisfies the mutate check; the list is
    /// consulted only by GetManagementAsync.
    /// </summary>
    private static readonly string[] OrdersMutateAliases =
    {
        "Orders.Create",
        "Crud.Orders.Create",
        "orders.create",
        "Orders.Update",
        "Crud.Orders.Update",
        "orders.update",
        "Orders.Delete",
        "Crud.Orders.Delete",
        "orders.delete",
        "Orders.Manage",
        "Orders.TablesManage"
    };

    public WaiterWorkspaceService(
        ILocalSessionStore sessionStore,
        IOrdersReadService ordersReadService,
        IOrdersTablesService ordersTablesService,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _ordersReadService = ordersReadService;
        _ordersTablesService = ordersTablesService;
        _authorizationService = authorizationService;
    }

    public async Task<DesktopWaiterWorkspace> GetWorkspaceAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            return new DesktopWaiterWorkspace
            {
                LastUpdatedUtc = DateTimeOffset.UtcNow
            };
        }

        // The mutate right is resolved before the read check so that the denied-read result can
        // still report CanUpdate.
        var canRead = await _authorizationService.CanReadAsync(DesktopPermissionArea.Orders, cancellationToken);
        var canUpdate = await _authorizationService.CanMutateAsync(DesktopPermissionArea.Orders, cancellationToken);
        if (!canRead)
        {
            return new DesktopWaiterWorkspace
            {
                CanRead = false,
                CanUpdate = canUpdate,
                LastUpdatedUtc = DateTimeOffset.UtcNow
            };
        }

        // Orders and waiters are fetched only after reading is allowed.
        var orders = await _ordersReadService.GetOrdersIndexAsync(cancellationToken);
        var waiters = await _ordersReadService.GetWaitersAsync(cancellationToken);
        var activeOrders = orders
            .Where(IsActiveOrder)
            .Select(MapCard)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();
        // Without a UserId every personal list stays empty, because readyOrders and recentlyServed
        // are both derived from myOrders.
        var myOrders = session.UserId.HasValue
            ? activeOrders.Where(x => x.WaiterId == session.UserId.Value).ToList()
            : new List<DesktopWaiterOrderCard>();
        // Completed orders remain in myOrders, since IsActiveOrder drops only cancelled and paid
        // ones, so they are excluded here explicitly.
        var readyOrders = myOrders.Where(x => x.IsReadyToServe && !string.Equals(x.Status, "Completed", StringComparison.OrdinalIgnoreCase)).ToList();
        // This pool is not filtered by the current user, so every waiter sees the same unassigned
        // ready orders that ClaimReadyAsync accepts.
        var unassignedReadyOrders = activeOrders.Where(x => x.WaiterId is null && x.IsReadyToServe).ToList();
        // myOrders is already sorted newest first, so Take(25) keeps the 25 most recently created
        // served orders rather than the most recently served ones.
        // Serving stores the Completed status, so served orders are the Completed ones.
        var recentlyServed = myOrders.Where(x => string.Equals(x.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            .Take(25)
            .ToList();

        return new DesktopWaiterWorkspace
        {
            CanRead = true,
            CanUpdate = canUpdate,
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Waiters = waiters,
            MyActiveOrders = myOrders,
            MyReadyOrders = readyOrders,
            UnassignedReadyOrders = unassignedReadyOrders,
            RecentlyServedOrders = recentlyServed
        };
    }

    public async Task<DesktopWaiterManagementBoard> GetManagementAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            return new DesktopWaiterManagementBoard
            {
                LastUpdatedUtc = DateTimeOffset.UtcNow
            };
        }

        // Normalizing gives case-insensitive sets, so role and permission lookups ignore case and
        // surrounding spaces.
        var roleSet = Normalize(session.Roles);
        var permissionSet = Normalize(session.Permissions);
        var hasFullAccessRole = HasAnyRole(roleSet, WaiterBoardFullAccessRoles);
        var hasManagerRole = hasFullAccessRole || HasAnyRole(roleSet, WaiterBoardManagerRoles);
        var hasMutatePermission = hasFullAccessRole || HasAnyPermission(permissionSet, OrdersMutateAliases);
        var canRead = await _authorizationService.CanReadAsync(DesktopPermissionArea.Orders, cancellationToken);
        var canManagePermission = await _authorizationService.CanMutateAsync(DesktopPermissionArea.Orders, cancellationToken);
        // Both parts are required: a BranchManager whose session permissions contain none of the
        // aliases gets canManage false.
        var canManage = hasManagerRole && hasMutatePermission;
        // On denial each flag is ANDed with canManage, so a user the authorization service lets
        // read orders still gets CanRead false without a manager role.
        if (!canManage || !canRead || !canManagePermission)
        {
            return new DesktopWaiterManagementBoard
            {
                CanRead = canRead && canManage,
                CanManage = canManagePermission && canManage,
                LastUpdatedUtc = DateTimeOffset.UtcNow
            };
        }

        var orders = await _ordersReadService.GetOrdersIndexAsync(cancellationToken);
        // Waiters are sorted by name once, so the buckets built from them come out in the same
        // order.
        var waiters = (await _ordersReadService.GetWaitersAsync(cancellationToken))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var cards = orders
            .Where(IsActiveOrder)
            .Select(MapCard)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();
        var unassigned = cards.Where(x => x.WaiterId is null).ToList();
        // An active card whose WaiterId matches no listed waiter appears neither in a bucket nor
        // in UnassignedOrders.
        var buckets = waiters.Select(waiter =>
        {
            // Every bucket scans the full card list, so the work grows with waiters times cards.
            var assigned = cards.Where(x => x.WaiterId == waiter.Id).ToList();
            return new DesktopWaiterBucket
            {
                WaiterId = waiter.Id,
                WaiterName = waiter.Name,
                ActiveOrderCount = assigned.Count,
                ActiveOrderTotal = assigned.Sum(x => x.TotalAmount),
                Orders = assigned
            };
        }).ToList();

        return new DesktopWaiterManagementBoard
        {
            CanRead = true,
            CanManage = true,
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Waiters = waiters,
            UnassignedOrders = unassigned,
            WaiterBuckets = buckets
        };
    }

    /// <summary>
    /// A null set yields an empty set; blank entries are dropped, the rest trimmed, and entries
    /// differing only by case collapse into one.
    /// </summary>
    private static HashSet<string> Normalize(IReadOnlySet<string>? values)
    {
        return values?
                   .Where(x => !string.IsNullOrWhiteSpace(x))
                   .Select(x => x.Trim())
                   .ToHashSet(StringComparer.OrdinalIgnoreCase)
               ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static bool HasAnyRole(IReadOnlySet<string> roles, IReadOnlyList<string> required)
    {
        // Contains uses the set's own comparer, which Normalize makes case-insensitive.
        return required.Any(roles.Contains);
    }

    private static bool HasAnyPermission(IReadOnlySet<string> permissions, IReadOnlyList<string> required)
    {
        return required.Any(permissions.Contains);
    }

    /// <summary>
    /// The checks run in order (session and mutate right, user id, order exists, active,
    /// unassigned, ready to serve, user is a listed waiter), and the first failure throws before
    /// any change is made.
    /// </summary>
    public async Task ClaimReadyAsync(Guid orderId, CancellationToken cancellationToken)
    {
        var session = await RequireUpdateSessionAsync(cancellationToken);
        if (session.UserId is null)
        {
            throw new InvalidOperationException("Current waiter identity is not available.");
        }

        var orders = await _ordersReadService.GetOrdersIndexAsync(cancellationToken);
        // An id absent from the current index is reported as not found.
        var order = orders.FirstOrDefault(x => x.Id == orderId);
        if (order is null)
        {
            throw new InvalidOperationException("Order not found.");
        }

        if (!IsActiveOrder(order))
        {
            throw new InvalidOperationException("Only active orders can be claimed.");
        }

        if (order.WaiterId is not null)
        {
            throw new InvalidOperationException("Order is already assigned to a waiter.");
        }

        if (!IsReadyToServe(order))
        {
            throw new InvalidOperationException("Only ready-to-serve orders can be claimed.");
        }

        var waiters = await _ordersReadService.GetWaitersAsync(cancellationToken);
        var waiterIds = waiters.Select(x => x.Id).ToHashSet();
        // Only a user who appears in the waiter list may claim, which keeps non-waiters from
        // self-assigning.
        if (!waiterIds.Contains(session.UserId.Value))
        {
            throw new InvalidOperationException("Your waiter account is not active for this branch.");
        }

        await _ordersTablesService.AssignWaiterAsync(orderId, session.UserId, cancellationToken);
    }

    /// <summary>
    /// Apart from the session and permission check, no order state is verified here; the tables
    /// service receives the id directly.
    /// </summary>
    public async Task MarkServedAsync(Guid orderId, CancellationToken cancellationToken)
    {
        await RequireUpdateSessionAsync(cancellationToken);
        await _ordersTablesService.MarkCompletedAsync(orderId, cancellationToken);
    }

    /// <summary>
    /// A null waiterId skips the waiter check and is passed through to the tables service; a
    /// non-null one must appear in the waiter list. The order itself is not looked up.
    /// </summary>
    public async Task AssignWaiterAsync(Guid orderId, Guid? waiterId, CancellationToken cancellationToken)
    {
        await RequireUpdateSessionAsync(cancellationToken);
        if (waiterId is not null)
        {
            var waiters = await _ordersReadService.GetWaitersAsync(cancellationToken);
            var activeWaiterIds = waiters.Select(x => x.Id).ToHashSet();
            if (!activeWaiterIds.Contains(waiterId.Value))
            {
                throw new InvalidOperationException("Selected waiter is not active for this branch.");
            }
        }

        await _ordersTablesService.AssignWaiterAsync(orderId, waiterId, cancellationToken);
    }

    /// <summary>
    /// Unlike the read methods, a missing session throws. The session is returned so
    /// ClaimReadyAsync can use its UserId.
    /// </summary>
    private async Task<LocalSessionSnapshot> RequireUpdateSessionAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            throw new InvalidOperationException("No authenticated session.");
        }

        // The denial message is handed to EnsureMutateAsync.
        await _authorizationService.EnsureMutateAsync(
            DesktopPermissionArea.Orders,
            "You do not have permission to update waiter workspace.",
            cancellationToken);
        return session;
    }

    private static bool IsActiveOrder(DesktopOrderListItem order)
    {
        // A Completed order remains active until it is paid.
        return !string.Equals(order.Status, "Cancelled", StringComparison.OrdinalIgnoreCase) && !IsOrderPaid(order);
    }

    private static bool IsOrderPaid(DesktopOrderListItem order)
    {
        // For example, TotalAmount 40 and PaidAmount 40 count as paid whatever PaymentStatus says;
        // a zero-total order counts as paid only with the Paid status.
        return string.Equals(order.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase)
               || (order.TotalAmount > 0m && order.PaidAmount >= order.TotalAmount);
    }

    private static bool IsReadyToServe(DesktopOrderListItem order)
    {
        // For example, 0 pending, 0 in progress, 2 ready and 1 served give total 3 and ready plus
        // served 3, so the order is ready; an order with no lines is never ready.
        var total = order.PendingLineCount + order.InProgressLineCount + order.ReadyLineCount + order.ServedLineCount;
        return total > 0 && order.ReadyLineCount + order.ServedLineCount == total;
    }

    private static DesktopWaiterOrderCard MapCard(DesktopOrderListItem order)
    {
        return new DesktopWaiterOrderCard
        {
            OrderId = order.Id,
            OrderNumber = order.OrderNumber,
            KotNumber = order.KotNumber,
            ServiceLabel = order.ServiceLabel,
            TableName = order.TableName,
            CreatedUtc = order.CreatedUtc,
            Status = order.Status,
            StageLabel = IsReadyToServe(order) ? "Ready" : order.Status,
            ItemSummary = order.ItemSummary,
            ItemCount = order.ItemCount,
            ItemQuantity = order.ItemQuantity,
            TotalAmount = order.TotalAmount,
            DueAmount = order.DueAmount,
            WaiterId = order.WaiterId,
            WaiterName = order.WaiterName,
            IsReadyToServe = IsReadyToServe(order)
        };
    }
}
