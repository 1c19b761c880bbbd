using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ResturantOperatingSystem.Desktop.Application;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Infrastructure;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Services;

namespace ResturantOperatingSystem.Tests;

/// <summary>
/// Builds the services the way the program does (AddDesktopApplication + AddDesktopInfrastructure)
/// on a SQLite file in a fresh temp folder, created by DbInitializer. LocalApplicationData points
/// into a temp folder for the whole test run (XDG_DATA_HOME), and each instance gets its own
/// database file through the DbContext options, so tests can run in parallel.
/// </summary>
public sealed class TestServices : IAsyncDisposable
{
    static TestServices()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "ros-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    private readonly AsyncServiceScope _scope;

    private TestServices(ServiceProvider provider, string folder)
    {
        Provider = provider;
        Folder = folder;
        _scope = provider.CreateAsyncScope();
    }

    public ServiceProvider Provider { get; }

    /// <summary>The temp folder that holds this instance's database file.</summary>
    public string Folder { get; }

    /// <summary>Resolves from one scope that lives as long as this instance.</summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <param name="apiBaseUrl">Where the "desktop-api" client points (e.g. a stub server); the configured default when null.</param>
    /// <param name="hostedServices">Also registers the hosted services (sync worker, bootstrapper), not started.</param>
    public static async Task<TestServices> CreateAsync(string? apiBaseUrl = null, bool hostedServices = false)
    {
        var folder = Path.Combine(Path.GetTempPath(), "ros-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDesktopApplication();
        services.AddDesktopInfrastructure();
        if (hostedServices)
        {
            services.AddDesktopClientHostedServices();
        }

        services.ConfigureDbContext<DesktopDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(folder, "restaurantos-desktop.db")}"));
        if (apiBaseUrl is not null)
        {
            services.AddHttpClient("desktop-api", client => client.BaseAddress = new Uri(apiBaseUrl));
        }

        var provider = services.BuildServiceProvider();
        await using (var scope = provider.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<DbInitializer>().InitializeAsync(CancellationToken.None);
        }

        return new TestServices(provider, folder);
    }

    /// <summary>Stores a signed-in session for the branch, as a successful online login leaves it.</summary>
    public async Task SignInAsync(Guid branchId, IEnumerable<string>? roles = null, IEnumerable<string>? permissions = null)
    {
        await Get<ILocalSessionStore>().SaveSessionAsync(
            new LocalSessionSnapshot(
                true,
                Guid.NewGuid(),
                "Test User",
                branchId,
                "test-device",
                "access-token",
                "refresh-token",
                DateTimeOffset.UtcNow.AddHours(1),
                DateTimeOffset.UtcNow,
                new HashSet<string>(permissions ?? [], StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(roles ?? ["Owner"], StringComparer.OrdinalIgnoreCase)),
            CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        await _scope.DisposeAsync();
        await Provider.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>stubs/DesktopApi started in-process on 127.0.0.1 with a free port.</summary>
internal sealed class StubServer(WebApplication app) : IAsyncDisposable
{
    public string BaseUrl { get; } = app.Urls.First().TrimEnd('/') + "/";

    public static async Task<StubServer> StartAsync()
    {
        var app = DesktopApi.DesktopApiServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StubServer(app);
    }

    /// <summary>A closed loopback port, so the server cannot be reached.</summary>
    public static string UnreachableServerUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
