using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Services;

/// <summary>
/// Creates the local store's schema from the model when the database is new. There are no
/// migrations, so an existing file is left as it is.
/// </summary>
public sealed class DbInitializer
{
    private readonly DesktopDbContext _db;

    public DbInitializer(DesktopDbContext db)
    {
        _db = db;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _db.Database.EnsureCreatedAsync(cancellationToken);
    }
}
