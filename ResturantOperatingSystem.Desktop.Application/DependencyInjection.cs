/*
 * Registers the desktop application's services in the dependency injection container through one
 * extension method that returns the same collection, so calls can be chained. Most services are
 * scoped, while the sync status store and the automation trigger are singletons that every scope
 * shares.
 */
using Microsoft.Extensions.DependencyInjection;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Services;

namespace ResturantOperatingSystem.Desktop.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddDesktopApplication(this IServiceCollection services)
    {
        services.AddScoped<IDesktopAuthService, DesktopAuthService>();
        services.AddScoped<IDesktopAuthorizationService, DesktopAuthorizationService>();
        services.AddScoped<IMenuCacheService, MenuCacheService>();
        services.AddScoped<IOrdersReadService, OrdersReadService>();
        services.AddScoped<IOrdersTablesService, OrdersTablesService>();
        services.AddScoped<IWaiterWorkspaceService, WaiterWorkspaceService>();
        services.AddScoped<IPosBillingService, PosBillingService>();
        services.AddScoped<IDailyClosingService, DailyClosingService>();
        services.AddScoped<IKdsService, KdsService>();
        services.AddScoped<IInventoryOpsService, InventoryOpsService>();
        services.AddScoped<IExpensesCashService, ExpensesCashService>();
        services.AddSingleton<ISyncStatusStore, InMemorySyncStatusStore>();
        services.AddScoped<ISyncDiagnosticsStore, SyncDiagnosticsStore>();
        services.AddSingleton<ISyncAutomationTrigger, NoOpSyncAutomationTrigger>();
        services.AddScoped<ISyncOrchestrator, SyncOrchestrator>();
        services.AddScoped<ISyncQueueService, SyncQueueService>();
        // Resolves the scoped ISyncQueueService and casts it, so both interfaces get the same
        // SyncQueueService instance within a scope. The cast throws InvalidCastException if
        // ISyncQueueService is mapped to another type.
        services.AddScoped<ISyncQueueInspector>(sp =>
            (SyncQueueService)sp.GetRequiredService<ISyncQueueService>());
        return services;
    }
}
