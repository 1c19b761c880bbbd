/*
 * Records an expense by category name, amount and optional notes, returning a Guid.
 */
namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IExpensesCashService
{
    Task<Guid> RecordExpenseAsync(
        string categoryName,
        decimal amount,
        string? notes,
        CancellationToken cancellationToken);
}
