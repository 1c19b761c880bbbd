/*
 * Drives shift closing and its reports. Start returns a Guid, and save, finalize, print and CSV
 * all work from a shift close id. The daily closing and receipts reads are filtered by optional
 * date and shift code instead.
 */
using ResturantOperatingSystem.Desktop.Application.Models.Pos;

namespace ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;

public interface IDailyClosingService
{
    /// <summary>
    /// Date, shift code and shift close id are all nullable here, and the all flag is passed beside
    /// them.
    /// </summary>
    Task<DesktopDailyClosingWorkspace> GetDailyClosingAsync(DateOnly? dateUtc, string? shiftCode, Guid? shiftCloseId, bool all, CancellationToken cancellationToken);

    Task<DesktopPosReceiptsWorkspace> GetReceiptsAsync(DateOnly? dateUtc, string? shiftCode, CancellationToken cancellationToken);

    Task<DesktopDailyClosingWorkspace> GetPrintWorkspaceAsync(Guid shiftCloseId, CancellationToken cancellationToken);

    Task<DesktopDailyClosingCsvExport> GenerateCsvAsync(Guid shiftCloseId, CancellationToken cancellationToken);

    /// <summary>
    /// The Guid returned here is the shift close id that the print, CSV and finalize calls take.
    /// </summary>
    Task<Guid> StartShiftCloseAsync(DesktopStartShiftCloseRequest request, CancellationToken cancellationToken);

    Task SaveShiftCloseAsync(DesktopSaveShiftCloseRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only the id, so everything finalized must already be stored through start and save.
    /// </summary>
    Task FinalizeShiftCloseAsync(Guid shiftCloseId, CancellationToken cancellationToken);
}
