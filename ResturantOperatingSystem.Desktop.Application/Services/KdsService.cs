/*
 * Builds the kitchen display workspace for the signed-in branch and records kitchen stage changes
 * for orders. A read first gets the local session and the permission checks, then loads the day's
 * tickets from the repository. It filters, sorts and pages them in memory, and splits the page
 * into stage groups and summary cards. A missing session or missing read permission returns an
 * empty workspace with normalized filters instead of throwing. A stage update validates the target
 * status, requires an authenticated session plus mutate permission, and writes through the
 * repository; only after a successful write does it enqueue a sync record with a JSON payload.
 */
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Kds;
using ResturantOperatingSystem.Domain.Enums;
using System.Text.Json;

namespace ResturantOperatingSystem.Desktop.Application.Services;

internal sealed class KdsService : IKdsService
{
    /// <summary>
    /// A ticket counts as new for the "new" quick preset up to this age in minutes: a pending
    /// ticket aged 7 matches, one aged 8 does not.
    /// </summary>
    private const int FreshThresholdMinutes = 7;
    /// <summary>
    /// Used only in the stale summary card's label text; which tickets are stale comes from each
    /// ticket's own IsStale flag.
    /// </summary>
    private const int StaleThresholdMinutes = 20;
    /// <summary>
    /// Used by NormalizeFilters when the caller passes a page size of zero or less.
    /// </summary>
    private const int DefaultPageSize = 12;
    /// <summary>
    /// Upper bound for page size; NormalizeFilters clamps a request for 100 down to 48.
    /// </summary>
    private const int MaxPageSize = 48;

    private readonly ILocalSessionStore _sessionStore;
    private readonly IOperationalRepository _repo;
    private readonly ISyncQueueService _syncQueue;
    private readonly IDesktopAuthorizationService _authorizationService;

    public KdsService(
        ILocalSessionStore sessionStore,
        IOperationalRepository repo,
        ISyncQueueService syncQueue,
        IDesktopAuthorizationService authorizationService)
    {
        _sessionStore = sessionStore;
        _repo = repo;
        _syncQueue = syncQueue;
        _authorizationService = authorizationService;
    }

    public async Task<int> GetOpenTicketCountAsync(CancellationToken cancellationToken)
    {
        // Returns 0 instead of throwing when read permission is missing. Unlike GetWorkspaceAsync,
        // the permission check here runs before the session lookup.
        if (!await _authorizationService.CanReadAsync(DesktopPermissionArea.Kds, cancellationToken))
        {
            return 0;
        }

        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            return 0;
        }

        return await _repo.GetOpenKdsTicketCountAsync(session.BranchId.Value, cancellationToken);
    }

    /// <summary>
    /// The filters object is changed in place (normalized, date defaulted, page pulled back) and
    /// returned as workspace Filters, so the caller sees the values actually applied.
    /// </summary>
    public async Task<DesktopKdsWorkspace> GetWorkspaceAsync(DesktopKdsFilter filters, CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            // Filters are normalized even on this empty path, and paging reports page 1 of 1 with
            // no results.
            NormalizeFilters(filters);
            return new DesktopKdsWorkspace
            {
                Filters = filters,
                CanRead = false,
                CanUpdate = false,
                CanViewInventory = false,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                StatusOptions = BuildStatusOptions(),
                QuickPresetOptions = BuildQuickPresetOptions(),
                Paging = new DesktopKdsPaging
                {
                    Page = 1,
                    PageSize = filters.PageSize,
                    TotalCount = 0,
                    TotalPages = 1
                }
            };
        }

        // All three checks run before read access is tested, so the update and inventory flags are
        // still reported when read is denied.
        var canRead = await _authorizationService.CanReadAsync(DesktopPermissionArea.Kds, cancellationToken);
        var canUpdate = await _authorizationService.CanMutateAsync(DesktopPermissionArea.Kds, cancellationToken);
        var canViewInventory = await _authorizationService.CanReadAsync(DesktopPermissionArea.Inventory, cancellationToken);
        if (!canRead)
        {
            NormalizeFilters(filters);
            return new DesktopKdsWorkspace
            {
                Filters = filters,
                CanRead = false,
                CanUpdate = canUpdate,
                CanViewInventory = canViewInventory,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                StatusOptions = BuildStatusOptions(),
                QuickPresetOptions = BuildQuickPresetOptions(),
                Paging = new DesktopKdsPaging
                {
                    Page = 1,
                    PageSize = filters.PageSize,
                    TotalCount = 0,
                    TotalPages = 1
                }
            };
        }

        NormalizeFilters(filters);
        // With no date chosen and ShowAllDates off, the view defaults to today's UTC date; the
        // repository query and the in-memory date filter then both use that day.
        if (!filters.ShowAllDates && filters.OrderDate is null)
        {
            filters.OrderDate = DateOnly.FromDateTime(DateTime.UtcNow);
        }

        var tickets = await _repo.GetKdsTicketsAsync(
            session.BranchId.Value,
            filters.ShowAllDates,
            filters.OrderDate,
            cancellationToken);
        // When inventory may not be viewed, an empty array is used so LowOrOutCount comes out as
        // 0.
        var inventoryRows = canViewInventory
            ? await _repo.GetKdsInventoryRowsAsync(session.BranchId.Value, cancellationToken)
            : Array.Empty<DesktopKdsInventoryRow>();

        // Filtering runs before sorting, and the result is turned into a list because it is
        // enumerated several times below: count, paging, summary cards and the line sum.
        var filteredTickets = ApplySort(ApplyFilters(tickets, filters), filters.Sort).ToList();
        var totalCount = filteredTickets.Count;
        // Example: 25 tickets with page size 12 gives ceiling(2.08) = 3 pages; zero tickets still
        // reports 1 page.
        var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)filters.PageSize));
        // A page past the end is pulled back to the last page, so page 5 of 3 shows page 3, and
        // the corrected page is written back into the filters.
        if (filters.Page > totalPages)
        {
            filters.Page = totalPages;
        }

        // Page 3 with size 12 skips 24 tickets and takes up to 12.
        var paginated = filteredTickets
            .Skip((filters.Page - 1) * filters.PageSize)
            .Take(filters.PageSize)
            .ToList();

        // Groups come from the current page only, while summary cards and totals use the whole
        // filtered list. Card counts can therefore exceed what is on screen.
        return new DesktopKdsWorkspace
        {
            Filters = filters,
            Tickets = paginated,
            Groups = BuildGroups(paginated),
            SummaryCards = BuildSummaryCards(filteredTickets),
            StatusOptions = BuildStatusOptions(),
            QuickPresetOptions = BuildQuickPresetOptions(),
            InventoryRows = inventoryRows,
            LowOrOutCount = inventoryRows.Count(x => x.IsLowOrOut),
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            TotalVisibleTickets = totalCount,
            TotalVisibleLines = filteredTickets.Sum(x => x.ActiveLineCount),
            Paging = new DesktopKdsPaging
            {
                Page = filters.Page,
                PageSize = filters.PageSize,
                TotalCount = totalCount,
                TotalPages = totalPages
            },
            CanRead = canRead,
            CanUpdate = canUpdate,
            CanViewInventory = canViewInventory
        };
    }

    public async Task UpdateOrderStageAsync(Guid orderId, OrderStatus status, CancellationToken cancellationToken)
    {
        // Status is checked before any I/O, so an invalid status fails without touching the
        // session or the repository.
        EnsureKitchenStageStatus(status);
        var session = await RequireUpdateSessionAsync(cancellationToken);
        // BranchId is non-null here because RequireUpdateSessionAsync throws otherwise.
        var updated = await _repo.UpdateKdsOrderStageAsync(session.BranchId!.Value, orderId, status, cancellationToken);
        // When the repository reports no update, the method throws and no sync record is queued.
        if (!updated)
        {
            throw new InvalidOperationException("Kitchen ticket not found.");
        }

        // The status is sent as its enum name, and the property names follow the anonymous type
        // members.
        var payload = JsonSerializer.Serialize(new
        {
            orderId,
            status = status.ToString(),
            changedAtUtc = DateTimeOffset.UtcNow
        });
        // Queued under the session's branch with the order id as entity key and
        // "update_order_stage" as the action.
        await _syncQueue.EnqueueAsync(
            SyncQueueFactory.Create(session.BranchId.Value, "kds", "order", orderId, "update_order_stage", payload),
            cancellationToken);
    }

    private static IEnumerable<DesktopKdsTicket> ApplyFilters(IEnumerable<DesktopKdsTicket> tickets, DesktopKdsFilter filters)
    {
        // Base rule: keep only tickets with at least one active line that are not yet fully
        // served. A ticket with 3 active lines and 3 served is dropped.
        var result = tickets.Where(x => x.ActiveLineCount > 0 && x.ServedCount < x.ActiveLineCount);

        if (!string.IsNullOrWhiteSpace(filters.Search))
        {
            // Search matches case-insensitively on KOT number, order number, table name (skipped
            // when blank) or the ticket's search blob.
            var search = filters.Search.Trim();
            result = result.Where(x =>
                x.KotNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(x.TableName) && x.TableName.Contains(search, StringComparison.OrdinalIgnoreCase))
                || x.SearchBlob.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(filters.Status))
        {
            // NormalizeFilters limits Status to the three known values, so the default arm is
            // reached only if the filters skipped normalization.
            result = filters.Status switch
            {
                "pending" => result.Where(x => x.StageKey == "pending"),
                "inprogress" => result.Where(x => x.StageKey == "inprogress"),
                "ready" => result.Where(x => x.StageKey == "ready"),
                _ => result.Where(x => x.StageKey == "pending")
            };
        }

        if (!string.IsNullOrWhiteSpace(filters.QuickPreset))
        {
            // Presets stack on top of the status filter. For example, status "ready" with preset
            // "working" keeps ready-stage tickets that are at the inprogress stage or still have
            // in-progress lines.
            result = filters.QuickPreset switch
            {
                "new" => result.Where(x => x.StageKey == "pending" && x.TicketAgeMinutes <= FreshThresholdMinutes),
                "working" => result.Where(x => x.InProgressCount > 0 || x.StageKey == "inprogress"),
                "ready" => result.Where(x => x.ReadyCount > 0),
                "stale" => result.Where(x => x.IsStale),
                _ => result
            };
        }

        // Compares the UTC calendar date of each order with the chosen date, applying the day
        // limit again in memory after the repository query.
        if (!filters.ShowAllDates && filters.OrderDate is not null)
        {
            result = result.Where(x => DateOnly.FromDateTime(x.OrderDateUtc.UtcDateTime) == filters.OrderDate.Value);
        }

        return result;
    }

    /// <summary>
    /// The default order, used for null or "urgency", is: stale first, then tickets with ready
    /// lines, then those with in-progress lines, then oldest first, with KOT number breaking ties.
    /// "table" sorts tickets without a table name as "Takeaway".
    /// </summary>
    private static IEnumerable<DesktopKdsTicket> ApplySort(IEnumerable<DesktopKdsTicket> tickets, string? sort)
        => sort?.Trim().ToLowerInvariant() switch
        {
            "oldest" => tickets.OrderByDescending(x => x.TicketAgeMinutes).ThenBy(x => x.KotNumber),
            "newest" => tickets.OrderBy(x => x.TicketAgeMinutes).ThenBy(x => x.KotNumber),
            "table" => tickets.OrderBy(x => x.TableName ?? "Takeaway").ThenByDescending(x => x.TicketAgeMinutes),
            _ => tickets.OrderByDescending(x => x.IsStale)
                .ThenByDescending(x => x.ReadyCount > 0)
                .ThenByDescending(x => x.InProgressCount > 0)
                .ThenByDescending(x => x.TicketAgeMinutes)
                .ThenBy(x => x.KotNumber)
        };

    /// <summary>
    /// Group keys match the StageKey values. A ticket with any other StageKey appears in no group
    /// but still counts in the totals and summary cards.
    /// </summary>
    private static IReadOnlyList<DesktopKdsTicketGroup> BuildGroups(IReadOnlyList<DesktopKdsTicket> tickets)
        => new[]
        {
            new DesktopKdsTicketGroup
            {
                Key = "pending",
                Label = "Received",
                Subtitle = "New tickets waiting to start",
                Tickets = tickets.Where(x => x.StageKey == "pending").ToList()
            },
            new DesktopKdsTicketGroup
            {
                Key = "inprogress",
                Label = "In Progress",
                Subtitle = "Tickets actively moving through prep",
                Tickets = tickets.Where(x => x.StageKey == "inprogress").ToList()
            },
            new DesktopKdsTicketGroup
            {
                Key = "ready",
                Label = "Ready",
                Subtitle = "Plated and waiting to be served",
                Tickets = tickets.Where(x => x.StageKey == "ready").ToList()
            }
        };

    /// <summary>
    /// Ticket counts include every ticket with at least one line in that stage, so a ticket with
    /// both pending and ready lines is counted on both cards. Line counts are sums of the per-stage
    /// counts.
    /// </summary>
    private static IReadOnlyList<DesktopKdsSummaryCard> BuildSummaryCards(IReadOnlyList<DesktopKdsTicket> tickets)
        => new[]
        {
            new DesktopKdsSummaryCard
            {
                Key = "visible",
                Label = "Active tickets",
                TicketCount = tickets.Count,
                LineCount = tickets.Sum(x => x.ActiveLineCount),
                Meta = "Visible in kitchen queue"
            },
            new DesktopKdsSummaryCard
            {
                Key = "pending",
                Label = "Received",
                TicketCount = tickets.Count(x => x.PendingCount > 0),
                LineCount = tickets.Sum(x => x.PendingCount),
                Meta = "Lines waiting to start"
            },
            new DesktopKdsSummaryCard
            {
                Key = "inprogress",
                Label = "In progress",
                TicketCount = tickets.Count(x => x.InProgressCount > 0),
                LineCount = tickets.Sum(x => x.InProgressCount),
                Meta = "Lines currently being prepared"
            },
            new DesktopKdsSummaryCard
            {
                Key = "ready",
                Label = "Ready",
                TicketCount = tickets.Count(x => x.ReadyCount > 0),
                LineCount = tickets.Sum(x => x.ReadyCount),
                Meta = "Lines ready to serve"
            },
            new DesktopKdsSummaryCard
            {
                Key = "stale",
                Label = "Stale",
                TicketCount = tickets.Count(x => x.IsStale),
                LineCount = tickets.Where(x => x.IsStale).Sum(x => x.ActiveLineCount),
                Meta = $">= {StaleThresholdMinutes} minutes old"
            }
        };

    /// <summary>
    /// The empty value means no stage filter, matching NormalizeFilters turning blank or unknown
    /// status into null.
    /// </summary>
    private static IReadOnlyList<DesktopKdsFilterOption> BuildStatusOptions()
        => new[]
        {
            new DesktopKdsFilterOption { Value = string.Empty, Label = "All stages" },
            new DesktopKdsFilterOption { Value = "pending", Label = "Received" },
            new DesktopKdsFilterOption { Value = "inprogress", Label = "In progress" },
            new DesktopKdsFilterOption { Value = "ready", Label = "Ready" }
        };

    private static IReadOnlyList<DesktopKdsFilterOption> BuildQuickPresetOptions()
        => new[]
        {
            new DesktopKdsFilterOption { Value = "new", Label = "New" },
            new DesktopKdsFilterOption { Value = "working", Label = "In Progress" },
            new DesktopKdsFilterOption { Value = "ready", Label = "Ready" },
            new DesktopKdsFilterOption { Value = "stale", Label = "Stale" }
        };

    /// <summary>
    /// Each field becomes a known lowercase value or a default. Unknown status or preset becomes
    /// null (no filter), unknown sort becomes "urgency", and any view mode other than "list"
    /// becomes "kanban". For example, sort " Newest " becomes "newest".
    /// </summary>
    private static void NormalizeFilters(DesktopKdsFilter filters)
    {
        filters.Search = string.IsNullOrWhiteSpace(filters.Search) ? null : filters.Search.Trim();
        filters.Status = filters.Status?.Trim().ToLowerInvariant() switch
        {
            "pending" => "pending",
            "inprogress" => "inprogress",
            "ready" => "ready",
            _ => null
        };
        filters.QuickPreset = filters.QuickPreset?.Trim().ToLowerInvariant() switch
        {
            "new" => "new",
            "working" => "working",
            "ready" => "ready",
            "stale" => "stale",
            _ => null
        };
        filters.Sort = filters.Sort?.Trim().ToLowerInvariant() switch
        {
            "oldest" => "oldest",
            "newest" => "newest",
            "table" => "table",
            _ => "urgency"
        };
        filters.ViewMode = string.Equals(filters.ViewMode, "list", StringComparison.OrdinalIgnoreCase) ? "list" : "kanban";
        // Page 0 or negative becomes page 1; a page that is too high is corrected later in
        // GetWorkspaceAsync, once the total is known.
        if (filters.Page <= 0)
        {
            filters.Page = 1;
        }

        if (filters.PageSize <= 0)
        {
            filters.PageSize = DefaultPageSize;
        }

        // After the default step, a page size of 0 becomes 12 and 100 becomes 48.
        filters.PageSize = Math.Clamp(filters.PageSize, 1, MaxPageSize);
        // Clearing the date when all dates are shown makes the later defaulting and date filter
        // skip.
        if (filters.ShowAllDates)
        {
            filters.OrderDate = null;
        }
    }

    private static void EnsureKitchenStageStatus(OrderStatus status)
    {
        // Pending and every status not listed are rejected, so the KDS can move an order forward
        // but never back to pending.
        if (status is not (OrderStatus.InProgress or OrderStatus.Ready or OrderStatus.PartiallyFulfilled or OrderStatus.Completed))
        {
            throw new InvalidOperationException("KDS can only set InProgress, Ready, PartiallyFulfilled, or Completed.");
        }
    }

    /// <summary>
    /// The session is checked before permission, so a caller with no session gets "No authenticated
    /// session." rather than the permission message.
    /// </summary>
    private async Task<LocalSessionSnapshot> RequireUpdateSessionAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStore.GetSessionAsync(cancellationToken);
        if (!session.IsAuthenticated || session.BranchId is null)
        {
            throw new InvalidOperationException("No authenticated session.");
        }

        await _authorizationService.EnsureMutateAsync(
            DesktopPermissionArea.Kds,
            "You do not have permission to update KDS.",
            cancellationToken);
        return session;
    }
}
