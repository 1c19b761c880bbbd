/*
 * Pairs a module name with its last-pull timestamp; ILocalMetadataStore returns a list of these
 * for prefix lookups.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;

public sealed record LocalPullCheckpoint(
    string Module,
    DateTimeOffset LastPulledUtc);
