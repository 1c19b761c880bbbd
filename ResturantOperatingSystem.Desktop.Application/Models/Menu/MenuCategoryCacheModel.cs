/*
 * Cached menu category entry holding its identity, display name, sort position and active flag.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Menu;

public sealed record MenuCategoryCacheModel(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive);
