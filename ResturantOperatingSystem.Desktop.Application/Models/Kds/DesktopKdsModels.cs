/*
 * Mutable data holders for a kitchen display screen. The workspace holds filter state, paging,
 * tickets and their lines, ticket groups, summary cards, filter options, inventory rows and
 * permission flags. Every list starts as an empty array and most strings start non-null, so a new
 * instance can be read before anything fills it. These classes hold no logic except the two paging
 * flags.
 */
using ResturantOperatingSystem.Domain.Enums;
 
namespace ResturantOperatingSystem.Desktop.Application.Models.Kds;
 
public sealed class DesktopKdsWorkspace
{
    public DesktopKdsFilter Filters { get; set; } = new();
    public IReadOnlyList<DesktopKdsTicket> Tickets { get; set; } = Array.Empty<DesktopKdsTicket>();
    public IReadOnlyList<DesktopKdsTicketGroup> Groups { get; set; } = Array.Empty<DesktopKdsTicketGroup>();
    public IReadOnlyList<DesktopKdsSummaryCard> SummaryCards { get; set; } = Array.Empty<DesktopKdsSummaryCard>();
    public IReadOnlyList<DesktopKdsFilterOption> StatusOptions { get; set; } = Array.Empty<DesktopKdsFilterOption>();
    public IReadOnlyList<DesktopKdsFilterOption> QuickPresetOptions { get; set; } = Array.Empty<DesktopKdsFilterOption>();
    public IReadOnlyList<DesktopKdsInventoryRow> InventoryRows { get; set; } = Array.Empty<DesktopKdsInventoryRow>();
    /// <summary>
    /// Stays at the DateTimeOffset default until assigned.
    /// </summary>
    public DateTimeOffset LastUpdatedUtc { get; set; }
    /// <summary>
    /// These counts are plain stored values, not computed from Tickets or InventoryRows, so they
    /// must be kept in step with those lists by whoever fills them.
    /// </summary>
    public int LowOrOutCount { get; set; }
    public int TotalVisibleTickets { get; set; }
    public int TotalVisibleLines { get; set; }
    public DesktopKdsPaging Paging { get; set; } = new();
    /// <summary>
    /// All three flags default to false, so a new workspace allows nothing until they are set.
    /// </summary>
    public bool CanRead { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanViewInventory { get; set; }
}
 
public sealed class DesktopKdsFilter
{
    public string? Search { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Free-form strings with no validation here; view mode defaults to "kanban" and sort to
    /// "urgency".
    /// </summary>
    public string ViewMode { get; set; } = "kanban";
    public string? QuickPreset { get; set; }
    public string Sort { get; set; } = "urgency";
    public DateOnly? OrderDate { get; set; }
    public bool ShowAllDates { get; set; }
    /// <summary>
    /// Page is 1-based with 12 per page by default; nothing here clamps zero or negative values.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 12;
}
 
public sealed class DesktopKdsPaging
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 12;
    public int TotalCount { get; set; }
    /// <summary>
    /// TotalPages starts at 1, so defaults give HasPrevious and HasNext both false; with Page 2 and
    /// TotalPages 3 both are true.
    /// </summary>
    public int TotalPages { get; set; } = 1;
    public bool HasPrevious => Page > 1;
    public bool HasNext => Page < TotalPages;
}
 
public sealed class DesktopKdsFilterOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
 
public sealed class DesktopKdsSummaryCard
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Meta { get; set; } = string.Empty;
    public int TicketCount { get; set; }
    public int LineCount { get; set; }
}
 
public sealed class DesktopKdsTicketGroup
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public IReadOnlyList<DesktopKdsTicket> Tickets { get; set; } = Array.Empty<DesktopKdsTicket>();
}
 
public sealed class DesktopKdsTicket
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string KotNumber { get; set; } = string.Empty;
    public string? TableName { get; set; }
    public string? WaiterName { get; set; }
    /// <summary>
    /// Keeps "Takeaway" unless the filler assigns another label.
    /// </summary>
    public string ServiceLabel { get; set; } = "Takeaway";
    public DateTimeOffset OrderDateUtc { get; set; }
    public int TicketAgeMinutes { get; set; }
    public string TicketAgeLabel { get; set; } = string.Empty;
    public bool HasPayment { get; set; }
    public bool IsFresh { get; set; }
    public bool IsStale { get; set; }
    /// <summary>
    /// A new ticket starts at key "pending", label "Received" and a primary-style tone class.
    /// </summary>
    public string StageKey { get; set; } = "pending";
    public string StageLabel { get; set; } = "Received";
    public string StageTone { get; set; } = "text-bg-primary";
    /// <summary>
    /// Per-stage line counts and ProgressPercent are stored independently; nothing here derives one
    /// from another.
    /// </summary>
    public int PendingCount { get; set; }
    public int InProgressCount { get; set; }
    public int ReadyCount { get; set; }
    public int ServedCount { get; set; }
    public int CompletedLineCount { get; set; }
    public int ProgressPercent { get; set; }
    public int ActiveLineCount { get; set; }
    public decimal TotalQuantity { get; set; }
    public string ItemSummary { get; set; } = string.Empty;
    public string SearchBlob { get; set; } = string.Empty;
    /// <summary>
    /// A mutable List, unlike the read-only lists elsewhere, so lines can be added in place.
    /// </summary>
    public List<DesktopKdsLine> Lines { get; set; } = new();
}
 
public sealed class DesktopKdsLine
{
    public Guid LineId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public OrderLineStatus Status { get; set; }
    public string StatusLabel { get; set; } = string.Empty;
    public string StatusTone { get; set; } = string.Empty;
    /// <summary>
    /// These action flags are stored separately from Status; nothing here checks that they agree
    /// with it.
    /// </summary>
    public bool CanStart { get; set; }
    public bool CanMarkReady { get; set; }
    public bool CanMarkServed { get; set; }
}
 
public sealed class DesktopKdsInventoryRow
{
    public Guid StockItemId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public UnitOfMeasure Uom { get; set; }
    public decimal OnHandQuantity { get; set; }
    /// <summary>
    /// Nullable, unlike OnHandQuantity, so a row may carry no reorder level.
    /// </summary>
    public decimal? ReorderLevel { get; set; }
    /// <summary>
    /// Defaults to "OK", a success tone and not low or out, so a row that is never evaluated shows
    /// as fine.
    /// </summary>
    public string StatusLabel { get; set; } = "OK";
    public string StatusTone { get; set; } = "text-bg-success";
    public bool IsLowOrOut { get; set; }
    public string ReasonLabel { get; set; } = string.Empty;
}
