/*
 * Plain data shapes for the POS daily closing and receipts screens. The two workspace classes hold
 * the selected date and shift, cash and payment totals, and the row lists a screen shows. The two
 * request classes carry the input for starting and for saving a shift close. DesktopPosShiftDraft
 * mirrors a stored close record. The ledger and lookup rows hold payment and order fields
 * separately. Beyond defaults, the code holds only the CanEdit alias and one formatting extension.
 */
namespace ResturantOperatingSystem.Desktop.Application.Models.Pos;

/// <summary>
/// Read and update rights start as true and stay so until a caller sets them otherwise.
/// </summary>
public sealed class DesktopDailyClosingWorkspace
{
    public bool CanRead { get; set; } = true;
    public bool CanUpdate { get; set; } = true;
    public bool IsAllDataMode { get; set; }
    /// <summary>
    /// The default is worked out per instance when it is built, from the UTC date, so near midnight
    /// it can differ from the local calendar day.
    /// </summary>
    public DateOnly DateUtc { get; set; } = DateOnly.FromDateTime(DateTime.UtcNow);
    /// <summary>
    /// The empty code paired with the name "All shifts" is the default state, before any single
    /// shift is chosen.
    /// </summary>
    public string SelectedShiftCode { get; set; } = string.Empty;
    public string SelectedShiftName { get; set; } = "All shifts";
    public DateTimeOffset ShiftStartUtc { get; set; }
    public DateTimeOffset ShiftEndUtc { get; set; }
    public Guid? ShiftCloseId { get; set; }
    /// <summary>
    /// Status is kept as text, and its default matches the name of DesktopDailyClosingStatus.Open.
    /// </summary>
    public string Status { get; set; } = "Open";
    public decimal OpeningFloat { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// Nullable so that "not yet counted" (null) stays distinct from a count of zero, and likewise
    /// for the over/short figure.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal? CashOverShort { get; set; }
    public decimal TotalPayments { get; set; }
    public int TotalTransactions { get; set; }
    /// <summary>
    /// Each new workspace starts with a threshold of 100.
    /// </summary>
    public decimal VarianceThreshold { get; set; } = 100m;
    public string? Notes { get; set; }
    public DateTimeOffset? OpenedAtUtc { get; set; }
    public string? OpenedByDisplay { get; set; }
    public DateTimeOffset? ClosedAtUtc { get; set; }
    public string? ClosedByDisplay { get; set; }
    public bool CanStartShift { get; set; }
    public bool CanSaveDraft { get; set; }
    public bool CanFinalize { get; set; }
    /// <summary>
    /// CanEdit has no state of its own and just reads CanSaveDraft, so setting CanSaveDraft
    /// switches both.
    /// </summary>
    public bool CanEdit => CanSaveDraft;
    public List<DesktopDailyClosingShiftOption> Shifts { get; set; } = [];
    public List<DesktopDailyClosingMethodRow> ByMethod { get; set; } = [];
    public List<DesktopDailyClosingTransactionRow> Transactions { get; set; } = [];
}

/// <summary>
/// Unlike the closing workspace, this one defaults to the "MORNING" shift rather than to all
/// shifts. It reuses the same shift option and transaction row types.
/// </summary>
public sealed class DesktopPosReceiptsWorkspace
{
    public DateOnly DateUtc { get; set; } = DateOnly.FromDateTime(DateTime.UtcNow);
    public string SelectedShiftCode { get; set; } = "MORNING";
    public string SelectedShiftName { get; set; } = "Morning";
    public DateTimeOffset ShiftStartUtc { get; set; }
    public DateTimeOffset ShiftEndUtc { get; set; }
    public decimal TotalAmount { get; set; }
    public int TotalTransactions { get; set; }
    public List<DesktopDailyClosingShiftOption> Shifts { get; set; } = [];
    public List<DesktopDailyClosingTransactionRow> Transactions { get; set; } = [];
}

public sealed class DesktopDailyClosingShiftOption
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string WindowLabel { get; set; } = string.Empty;
}

public sealed class DesktopDailyClosingMethodRow
{
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int PaymentsCount { get; set; }
}

public sealed class DesktopDailyClosingTransactionRow
{
    public Guid PaymentId { get; set; }
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
    public string ItemSummary { get; set; } = string.Empty;
    public DateTimeOffset PaidAtUtc { get; set; }
    public string Method { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public decimal Amount { get; set; }
    public string? CashierName { get; set; }
}

/// <summary>
/// Starting a close sends no id, only the shift, date, opening float and notes.
/// </summary>
public sealed class DesktopStartShiftCloseRequest
{
    public string ShiftCode { get; set; } = string.Empty;
    public DateOnly DateUtc { get; set; }
    public decimal OpeningFloat { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Saving names the existing close by ShiftCloseId and adds the optional counted cash.
/// </summary>
public sealed class DesktopSaveShiftCloseRequest
{
    public Guid ShiftCloseId { get; set; }
    public string ShiftCode { get; set; } = string.Empty;
    public DateOnly DateUtc { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal? CountedCash { get; set; }
    public string? Notes { get; set; }
}

public sealed class DesktopDailyClosingCsvExport
{
    /// <summary>
    /// This file name is used unless the caller sets another one.
    /// </summary>
    public string FileName { get; set; } = "daily-closing.csv";
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// A stored shift close keeps user ids alongside names, and a finalized flag in place of the
/// workspace's Status text.
/// </summary>
public sealed class DesktopPosShiftDraft
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string ShiftCode { get; set; } = string.Empty;
    public string ShiftName { get; set; } = string.Empty;
    public DateOnly CloseDateUtc { get; set; }
    public DateTimeOffset ShiftStartUtc { get; set; }
    public DateTimeOffset ShiftEndUtc { get; set; }
    public DateTimeOffset OpenedAtUtc { get; set; }
    public Guid? OpenedByUserId { get; set; }
    public string? OpenedByUserName { get; set; }
    public DateTimeOffset? ClosedAtUtc { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public string? ClosedByUserName { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal? CountedCash { get; set; }
    public decimal? CashOverShort { get; set; }
    public int TotalTransactions { get; set; }
    public decimal TotalPayments { get; set; }
    public string? Notes { get; set; }
    public bool IsFinalized { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// A payment without order details; OrderId links it to a DesktopOrderLookupRow carrying the order
/// number and customer.
/// </summary>
public sealed class DesktopOrderPaymentLedgerRow
{
    public Guid PaymentId { get; set; }
    public Guid OrderId { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset PaidAtUtc { get; set; }
    public string Method { get; set; } = string.Empty;
}

public sealed class DesktopOrderLookupRow
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
}

public static class DesktopDailyClosingFormatting
{
    /// <summary>
    /// The invariant culture always writes "." as the decimal separator with no grouping, whatever
    /// the machine's culture, and keeps the decimal's scale. For example, 1234.50m becomes
    /// "1234.50" even on a machine set to a comma-decimal culture.
    /// </summary>
    public static string ToInvariantNumber(this decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// States of a shift close, stored in the workspace Status by name: Open before a close exists,
/// Draft once counted cash is saved, Finalized once the totals are frozen.
/// </summary>
public enum DesktopDailyClosingStatus
{
    Open,
    Draft,
    Finalized
}
