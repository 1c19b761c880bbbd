/*
 * Exposes default and effective API base URLs, the SQLite path and whether it exists, and sets a
 * base URL override.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Configuration;

public interface IDesktopRuntimeConfigurationService
{
    string DefaultApiBaseUrl { get; }

    string EffectiveApiBaseUrl { get; }

    string SqlitePath { get; }

    bool SqliteExists { get; }

    Task SetApiBaseUrlOverrideAsync(string baseUrl, CancellationToken cancellationToken);
}
