using System.Text.Json;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Services;

/// <summary>
/// The default server address comes from the DESKTOP_API_BASE_URL setting, else the local server.
/// An override saved through SetApiBaseUrlOverrideAsync is kept in a small file beside the
/// database (this service is a singleton and cannot use the scoped DbContext) and wins over the
/// default. Addresses always end with "/", because the clients use relative paths.
/// </summary>
internal sealed class DesktopRuntimeConfigurationService : IDesktopRuntimeConfigurationService
{
    private const string FallbackApiBaseUrl = "http://localhost:5080/";

    private readonly string _overridePath;
    private volatile string? _apiBaseUrlOverride;

    public DesktopRuntimeConfigurationService()
    {
        // Same folder and file name as the DbContext registration in DependencyInjection.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RestaurantOS");
        SqlitePath = Path.Combine(folder, "restaurantos-desktop.db");
        _overridePath = Path.Combine(folder, "desktop-settings.json");
        DefaultApiBaseUrl = Normalize(Environment.GetEnvironmentVariable("DESKTOP_API_BASE_URL")) ?? FallbackApiBaseUrl;
        _apiBaseUrlOverride = ReadOverride();
    }

    public string DefaultApiBaseUrl { get; }

    public string EffectiveApiBaseUrl => _apiBaseUrlOverride ?? DefaultApiBaseUrl;

    public string SqlitePath { get; }

    public bool SqliteExists => File.Exists(SqlitePath);

    /// <summary>
    /// A blank address removes the override; anything else must be an absolute http or https
    /// address.
    /// </summary>
    public async Task SetApiBaseUrlOverrideAsync(string baseUrl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            if (File.Exists(_overridePath))
            {
                File.Delete(_overridePath);
            }

            _apiBaseUrlOverride = null;
            return;
        }

        var normalized = Normalize(baseUrl)
            ?? throw new ArgumentException("The server address must be an absolute http or https URL.", nameof(baseUrl));

        Directory.CreateDirectory(Path.GetDirectoryName(_overridePath)!);
        await File.WriteAllTextAsync(
            _overridePath,
            JsonSerializer.Serialize(new RuntimeSettingsFile(normalized)),
            cancellationToken);
        _apiBaseUrlOverride = normalized;
    }

    private string? ReadOverride()
    {
        if (!File.Exists(_overridePath))
        {
            return null;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<RuntimeSettingsFile>(File.ReadAllText(_overridePath));
            return Normalize(settings?.ApiBaseUrlOverride);
        }
        catch (JsonException)
        {
            // An unreadable file leaves the default in force.
            return null;
        }
    }

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        var text = uri.ToString();
        return text.EndsWith('/') ? text : text + "/";
    }

    private sealed record RuntimeSettingsFile(string? ApiBaseUrlOverride);
}
