/*
 * Registers the desktop client's infrastructure services with the dependency injection container:
 * a local SQLite database, scoped repositories and stores that share it, a named HTTP client for
 * the remote API, and the remote clients. Hosted background services are registered separately, so
 * the caller decides whether to start them.
 */
using System;
using System.IO;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Connectivity;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Remote;
using ResturantOperatingSystem.Desktop.Infrastructure.Repositories;
using ResturantOperatingSystem.Desktop.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ResturantOperatingSystem.Desktop.Infrastructure;

public static class DependencyInjection
{
	public static IServiceCollection AddDesktopInfrastructure(this IServiceCollection services)
	{
		services.AddSingleton<IDesktopRuntimeConfigurationService, DesktopRuntimeConfigurationService>();

		// The options lambda runs when the context options are built, not at registration, so the
		// folder is created then.
		services.AddDbContext<DesktopDbContext>(static options =>
		{
			var databasePath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"RestaurantOS",
				"restaurantos-desktop.db");
			var directory = Path.GetDirectoryName(databasePath);
			// GetDirectoryName can return null. CreateDirectory does nothing if the folder exists,
			// and SQLite cannot create a file in a missing folder.
			if (!string.IsNullOrWhiteSpace(directory))
			{
				Directory.CreateDirectory(directory);
			}

			options.UseSqlite($"Data Source={databasePath}");
		});

		// Scoped registrations share the scope's DbContext, so the repositories in one scope see
		// the same tracked state.
		services.AddScoped<DbInitializer>();
		services.AddScoped<ILocalSessionStore, LocalSessionStore>();
		services.AddScoped<ILocalMetadataStore, LocalMetadataStore>();
		services.AddScoped<IMenuCacheRepository, MenuCacheRepository>();
		services.AddScoped<IBranchProjectionRepository, BranchProjectionRepository>();
		services.AddScoped<IOperationalRepository, OperationalRepository>();
		services.AddScoped<ISyncQueueRepository, SyncQueueRepository>();
		services.AddScoped<ISyncRunRepository, SyncRunRepository>();

		// Configuration is resolved each time the client is built, so the base address follows the
		// current effective URL.
		services.AddHttpClient("desktop-api", (sp, client) =>
		{
			var config = sp.GetRequiredService<IDesktopRuntimeConfigurationService>();
			client.BaseAddress = new Uri(config.EffectiveApiBaseUrl);
			client.Timeout = TimeSpan.FromSeconds(30);
		});
		services.AddScoped<IRemoteAuthClient, RemoteAuthClient>();
		services.AddScoped<IRemoteMenuClient, RemoteMenuClient>();
		services.AddScoped<IRemoteSyncClient, RemoteSyncClient>();
		services.AddSingleton<ISyncAutomationTrigger, DesktopSyncAutomationTrigger>();
		services.AddSingleton<IConnectivityService, MauiConnectivityService>();

		return services;
	}

	public static IServiceCollection AddDesktopClientHostedServices(this IServiceCollection services)
	{
		// The generic host starts hosted services in registration order, so the sync worker starts
		// before the bootstrapper.
		services.AddHostedService<SyncBackgroundWorker>();
		services.AddHostedService<DesktopBootstrapperService>();
		return services;
	}
}
