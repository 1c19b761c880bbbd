/*
 * Provides read-only queries over orders for the current branch. Each method first asks the
 * authorization service for read access to the Orders area, with a message naming the action. It
 * then loads the session and passes the branch id to the operational repository. When the session
 * is unauthenticated or has no branch, the methods return an empty result instead of throwing.
 * Nothing is cached, so every call goes to the session store and the repository again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class OrdersReadService : IOrdersReadService
{
    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _operationalRepository;
    private readonly IDesktopAuthorizationService _authorizationService;

    public OrdersReadService(
        ILocalSessionStore sessionStore,
        IOperationalRepository operationalRepository,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _operationalRepository = operationalRepository;
        _authorizationService = authorizationService;
    }

    public async Task<IReadOnlyList<DesktopOrderListItem>> GetOrdersIndexAsync(CancellationToken cancellationToken)
    {
        // The permission check comes before the session read, so it runs even when no one is
        // signed in.
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Orders, "You do not have permission to view orders.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            // An empty array is returned rather than null, so callers can enumerate the result
            // without a null check.
            return Array.Empty<DesktopOrderListItem>();
        }

        return await _operationalRepository.GetOrdersIndexAsync(session.BranchId.Value, cancellationToken);
    }

    public async Task<DesktopOrderDetailsItem?> GetOrderDetailsAsync(Guid orderId, CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Orders, "You do not have permission to view order details.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            // Callers get null both here and whenever the repository returns null for the order,
            // so the two cases look the same to them.
            return null;
        }

        return await _operationalRepository.GetOrderDetailsAsync(session.BranchId.Value, orderId, cancellationToken);
    }

    public async Task<DesktopCreateOrderContext> GetCreateOrderContextAsync(int maxMenuItems, CancellationToken cancellationToken)
    {
        // This uses the create-orders message but asks only for read access. Creating the order
        // itself goes through the mutate check in OrdersTablesService.CreateOrderAsync.
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Orders, "You do not have permission to create orders.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            // A blank context in constructor order: four empty option lists, both flags false and
            // both amounts 0m.
            return new DesktopCreateOrderContext(
                Array.Empty<DesktopTableOption>(),
                Array.Empty<DesktopWaiterOption>(),
                Array.Empty<DesktopMenuItemOption>(),
                Array.Empty<DesktopOutOfStockMenuItemOption>(),
                false,
                0m,
                false,
                0m);
        }

        // maxMenuItems is passed through unchanged, and any limit on menu items is applied by the
        // repository.
        return await _operationalRepository.GetCreateOrderContextAsync(session.BranchId.Value, maxMenuItems, cancellationToken);
    }

    public async Task<IReadOnlyList<DesktopWaiterOption>> GetWaitersAsync(CancellationToken cancellationToken)
    {
        await _authorizationService.EnsureReadAsync(DesktopPermissionArea.Orders, "You do not have permission to view waiters.", cancellationToken);
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || !session.BranchId.HasValue)
        {
            return Array.Empty<DesktopWaiterOption>();
        }

        return await _operationalRepository.GetWaitersAsync(session.BranchId.Value, cancellationToken);
    }
}
