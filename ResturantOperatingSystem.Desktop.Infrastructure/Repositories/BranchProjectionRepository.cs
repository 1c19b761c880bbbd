/*
 * Applies one pulled branch snapshot to the local store. ApplySnapshotAsync is the only entry
 * point: on a full snapshot it first gathers the entity ids still waiting in the sync queue, then
 * runs the generic ApplyAsync once per cached table, in a fixed order. After orders and payments
 * are applied it recomputes each pulled order's payment status. It then replaces shift method
 * totals and upserts the branch settings row before the single save. Every step adds its changes
 * to the same DbContext change tracker, which is why later steps can read rows written by earlier
 * ones through the Local views.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Sync;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;
using ResturantOperatingSystem.Domain.Enums;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

/// <summary>
/// Writes a pulled branch snapshot into the local store: each record is upserted by Id, the
/// Deleted*Ids lists are removed, and a full snapshot also removes the branch rows the server no
/// longer has, except rows whose changes still wait in the local queue. Everything is saved in one
/// SaveChanges, so a failure leaves the store as it was.
/// </summary>
internal sealed class BranchProjectionRepository : IBranchProjectionRepository
{
    /// <summary>
    /// One context holds every tracked change of a snapshot until the final SaveChangesAsync.
    /// </summary>
    private readonly DesktopDbContext _db;

    public BranchProjectionRepository(DesktopDbContext db)
    {
        _db = db;
    }

    public async Task ApplySnapshotAsync(DesktopBranchSnapshot snapshot, CancellationToken cancellationToken)
    {
        var branchId = snapshot.BranchId;
        // An incremental snapshot only upserts records and applies its explicit delete lists; only
        // a full snapshot removes rows it does not mention.
        var full = snapshot.IsFullSnapshot;

        // Entity ids of local changes not yet accepted by the server; a full snapshot must not
        // remove them, or unsent work would be lost.
        var unsent = full
            ? (await _db.SyncQueueItems
                .AsNoTracking()
                .Where(x => x.Status == (int)SyncQueueStatus.Pending || x.Status == (int)SyncQueueStatus.Syncing || x.Status == (int)SyncQueueStatus.Failed)
                .Select(x => x.EntityId)
                .ToListAsync(cancellationToken)).ToHashSet()
            : [];

        // Each call passes the table, the records with their key, the deleted ids, the entity key,
        // a branch filter (an expression run as a database query, so it must be translatable), an
        // in-memory keep test and a copy action.
        await ApplyAsync(_db.MenuCategoriesCache, snapshot.MenuCategories, x => x.Id, snapshot.DeletedMenuCategoryIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                // Copy sets the Id as well, because new entities start empty and are filled by
                // this same action.
                e.Id = x.Id;
                // Menu categories, menu items and waiters take the branch from the snapshot; the
                // other tables copy the BranchId carried by each record.
                e.BranchId = branchId;
                e.Name = x.Name;
                e.SortOrder = x.SortOrder;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        await ApplyAsync(_db.MenuItemsCache, snapshot.MenuItems, x => x.Id, snapshot.DeletedMenuItemIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = branchId;
                e.CategoryId = x.CategoryId;
                e.Name = x.Name;
                e.Code = x.Code;
                e.Price = x.Price;
                e.EstimatedCost = x.EstimatedCost;
                e.IsTaxable = x.IsTaxable;
                e.IsServiceChargeApplicable = x.IsServiceChargeApplicable;
                e.IsActive = x.IsActive;
                e.ImageUrl = x.ImageUrl;
            }, cancellationToken);

        await ApplyAsync(_db.DiningTablesCache, snapshot.DiningTables, x => x.Id, snapshot.DeletedDiningTableIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.Name = x.Name;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        // Orders do not copy PaymentStatus; it is recomputed from payments further down.
        await ApplyAsync(_db.Orders, snapshot.Orders, x => x.Id, snapshot.DeletedOrderIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.OrderNumber = x.OrderNumber;
                e.KotNumber = x.KotNumber;
                e.CustomerName = x.CustomerName;
                e.CustomerContact = x.CustomerContact;
                e.ServiceMode = x.ServiceMode;
                e.TableId = x.TableId;
                e.TableName = x.TableName;
                e.WaiterId = x.WaiterId;
                e.WaiterName = x.WaiterName;
                e.Notes = x.Notes;
                e.Status = x.Status;
                e.SubtotalAmount = x.SubtotalAmount;
                e.DiscountAmount = x.DiscountAmount;
                e.TaxAmount = x.TaxAmount;
                e.ServiceChargeAmount = x.ServiceChargeAmount;
                e.TotalAmount = x.TotalAmount;
                e.CreatedUtc = x.CreatedUtc;
            }, cancellationToken);

        // Order lines hold no branch, so they belong to the branch through their order; lines of an
        // order still waiting in the queue are kept with it.
        await ApplyAsync(_db.OrderLines, snapshot.OrderLines, x => x.Id, snapshot.DeletedOrderLineIds, e => e.Id,
            x => _db.Orders.Any(o => o.Id == x.OrderId && o.BranchId == branchId), e => unsent.Contains(e.Id) || unsent.Contains(e.OrderId), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.OrderId = x.OrderId;
                e.MenuItemId = x.MenuItemId;
                e.MenuItemName = x.MenuItemName;
                e.Quantity = x.Quantity;
                e.UnitPrice = x.UnitPrice;
                e.LineTotal = x.LineTotal;
                e.Status = x.Status;
            }, cancellationToken);

        // Payments are applied before the payment status pass, so that pass sees the payments this
        // snapshot adds or removes.
        await ApplyAsync(_db.OrderPayments, snapshot.OrderPayments, x => x.Id, snapshot.DeletedOrderPaymentIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.OrderId = x.OrderId;
                e.Amount = x.Amount;
                e.Method = x.Method;
                e.PaidAtUtc = x.PaidAtUtc;
            }, cancellationToken);

        // The order snapshot carries no payment status: each pulled order takes it from its
        // payments in the local store, as they stand once the snapshot's payments are applied.
        var pulledOrderIds = snapshot.Orders.Select(x => x.Id).ToHashSet();
        // Loads the stored payments of every pulled order into the tracker, so Local holds them
        // next to the payments added in this call, while removed ones drop out of the Local view.
        await _db.OrderPayments.Where(x => pulledOrderIds.Contains(x.OrderId)).LoadAsync(cancellationToken);
        // Sums are grouped over all tracked payments, including those of orders that were not
        // pulled; only pulled orders read them below.
        var paidByOrder = _db.OrderPayments.Local.GroupBy(x => x.OrderId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Orders listed in DeletedOrderIds were skipped or removed, so they are not among the
        // tracked orders updated here.
        foreach (var order in _db.Orders.Local.Where(x => pulledOrderIds.Contains(x.Id)))
        {
            var paid = paidByOrder.GetValueOrDefault(order.Id);
            // Example: with a total of 100, payments of 60 give PartiallyPaid, payments of 60 and
            // 40 give Paid, and no payments give Unpaid. A total of 0 with no payments stays
            // Unpaid, because paid must be above zero. The result is stored as the enum name.
            order.PaymentStatus = (paid > 0 && paid >= order.TotalAmount
                ? PaymentStatus.Paid
                : paid > 0 ? PaymentStatus.PartiallyPaid : PaymentStatus.Unpaid).ToString();
        }

        // A ticket is kept when it or its order is still queued, so tickets of unsent orders
        // survive a full snapshot.
        await ApplyAsync(_db.KdsTickets, snapshot.KdsTickets, x => x.Id, snapshot.DeletedKdsTicketIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id) || unsent.Contains(e.OrderId), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.OrderId = x.OrderId;
                e.TicketStatus = x.TicketStatus;
                e.CreatedUtc = x.CreatedUtc;
            }, cancellationToken);

        await ApplyAsync(_db.StockItemsCache, snapshot.StockItems, x => x.Id, snapshot.DeletedStockItemIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.Name = x.Name;
                e.Code = x.Code;
                e.Uom = x.Uom;
                e.ReorderLevel = x.ReorderLevel;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        await ApplyAsync(_db.RecipeLinesCache, snapshot.RecipeLines, x => x.Id, snapshot.DeletedRecipeLineIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.MenuItemId = x.MenuItemId;
                e.StockItemId = x.StockItemId;
                e.Quantity = x.Quantity;
                e.Notes = x.Notes;
            }, cancellationToken);

        // An adjustment is kept when it is queued itself or when its SourceId names a queued
        // entity.
        await ApplyAsync(_db.InventoryAdjustments, snapshot.InventoryAdjustments, x => x.Id, snapshot.DeletedInventoryAdjustmentIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id) || (e.SourceId is Guid sourceId && unsent.Contains(sourceId)), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.StockItemId = x.StockItemId;
                e.Quantity = x.Quantity;
                e.Type = x.Type;
                e.UnitCost = x.UnitCost;
                e.SourceType = x.SourceType;
                e.SourceId = x.SourceId;
                e.Notes = x.Notes;
                // The local CreatedUtc takes the record's OccurredAtUtc.
                e.CreatedUtc = x.OccurredAtUtc;
            }, cancellationToken);

        // Expense categories, like waiters, pass no delete list, so only a full snapshot can
        // remove their rows.
        await ApplyAsync(_db.ExpenseCategoriesCache, snapshot.ExpenseCategories, x => x.Id, [], e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.Name = x.Name;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        await ApplyAsync(_db.BranchExpenses, snapshot.Expenses, x => x.Id, snapshot.DeletedExpenseIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                // A null category name is stored as an empty string.
                e.CategoryName = x.CategoryName ?? string.Empty;
                e.Amount = x.Amount;
                e.Notes = x.Notes;
                e.ExpenseDateUtc = x.ExpenseDateUtc;
            }, cancellationToken);

        await ApplyAsync(_db.PosShiftDrafts, snapshot.PosShiftDrafts, x => x.Id, snapshot.DeletedPosShiftDraftIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.CloseDateUtc = x.CloseDateUtc;
                e.ShiftCode = x.ShiftCode;
                e.ShiftName = x.ShiftName;
                e.ShiftStartUtc = x.ShiftStartUtc;
                e.ShiftEndUtc = x.ShiftEndUtc;
                e.OpenedAtUtc = x.OpenedAtUtc;
                e.OpenedByUserId = x.OpenedByUserId;
                e.OpenedByUserName = x.OpenedByUserName;
                e.ClosedAtUtc = x.ClosedAtUtc;
                e.ClosedByUserId = x.ClosedByUserId;
                e.ClosedByUserName = x.ClosedByUserName;
                e.OpeningFloat = x.OpeningFloat;
                e.ExpectedCash = x.ExpectedCash;
                e.CountedCash = x.CountedCash;
                e.CashOverShort = x.CashOverShort;
                e.TotalTransactions = x.TotalTransactions;
                e.TotalPayments = x.TotalPayments;
                e.Notes = x.Notes;
                e.IsFinalized = x.IsFinalized;
                e.UpdatedUtc = x.UpdatedUtc;
            }, cancellationToken);

        // Runs after the shift drafts and uses the same unsent set to decide which shifts' totals
        // a full snapshot keeps.
        await ApplyPosShiftMethodTotalsAsync(snapshot, unsent, cancellationToken);

        await ApplyAsync(_db.WaitersCache, snapshot.Waiters, x => x.Id, [], e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = branchId;
                e.Name = x.Name;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        await ApplyAsync(_db.SuppliersCache, snapshot.Suppliers, x => x.Id, snapshot.DeletedSupplierIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.Name = x.Name;
                e.Phone = x.Phone;
                e.Email = x.Email;
                e.Address = x.Address;
                e.TaxRegistrationNo = x.TaxRegistrationNo;
                e.IsActive = x.IsActive;
            }, cancellationToken);

        await ApplyAsync(_db.PurchaseOrdersCache, snapshot.PurchaseOrders, x => x.Id, snapshot.DeletedPurchaseOrderIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.PoNumber = x.PoNumber;
                e.SupplierId = x.SupplierId;
                e.SupplierName = x.SupplierName;
                e.OrderDateUtc = x.OrderDateUtc;
                e.Status = x.Status;
                e.Notes = x.Notes;
            }, cancellationToken);

        // Purchase order lines are kept only through their parent order's id, not their own.
        await ApplyAsync(_db.PurchaseOrderLinesCache, snapshot.PurchaseOrderLines, x => x.Id, snapshot.DeletedPurchaseOrderLineIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.PurchaseOrderId), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.PurchaseOrderId = x.PurchaseOrderId;
                e.StockItemId = x.StockItemId;
                e.StockItemName = x.StockItemName;
                e.Quantity = x.Quantity;
                e.UnitPrice = x.UnitPrice;
                e.QuantityReceived = x.QuantityReceived;
            }, cancellationToken);

        await ApplyAsync(_db.GoodsReceivedNotesCache, snapshot.GoodsReceivedNotes, x => x.Id, snapshot.DeletedGoodsReceivedNoteIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.Id), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.GrnNumber = x.GrnNumber;
                e.SupplierId = x.SupplierId;
                e.SupplierName = x.SupplierName;
                e.PurchaseOrderId = x.PurchaseOrderId;
                e.ReceivedAtUtc = x.ReceivedAtUtc;
                e.Notes = x.Notes;
            }, cancellationToken);

        // Goods received note lines are likewise kept only through their parent note's id.
        await ApplyAsync(_db.GoodsReceivedNoteLinesCache, snapshot.GoodsReceivedNoteLines, x => x.Id, snapshot.DeletedGoodsReceivedNoteLineIds, e => e.Id,
            x => x.BranchId == branchId, e => unsent.Contains(e.GoodsReceivedNoteId), full,
            (x, e) =>
            {
                e.Id = x.Id;
                e.BranchId = x.BranchId;
                e.GoodsReceivedNoteId = x.GoodsReceivedNoteId;
                e.StockItemId = x.StockItemId;
                e.StockItemName = x.StockItemName;
                e.Quantity = x.Quantity;
                e.UnitCost = x.UnitCost;
            }, cancellationToken);

        // One settings row per branch, overwritten on every snapshot, incremental or full, and
        // created on first use.
        var settings = snapshot.Settings;
        var entity = await _db.BranchSettingsCache.FirstOrDefaultAsync(x => x.BranchId == branchId, cancellationToken);
        if (entity is null)
        {
            entity = new BranchSettingsCacheEntity { BranchId = branchId };
            _db.BranchSettingsCache.Add(entity);
        }

        entity.CurrencyCode = settings.CurrencyCode;
        entity.IsTaxEnabled = settings.IsTaxEnabled;
        entity.TaxPercent = settings.TaxPercent;
        entity.IsServiceChargeEnabled = settings.IsServiceChargeEnabled;
        entity.ServiceChargePercent = settings.ServiceChargePercent;
        entity.UpdatedAtUtc = settings.UpdatedAtUtc;

        // The only save: nothing from the steps above reaches the database before this call.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Upserts the records by key, removes the deleted keys (a delete wins over a record with the
    /// same key) and, on a full snapshot, removes the branch rows not in the records unless kept.
    /// </summary>
    private async Task ApplyAsync<TRecord, TEntity, TKey>(
        DbSet<TEntity> set,
        IReadOnlyList<TRecord> records,
        Func<TRecord, TKey> recordKey,
        IReadOnlyList<TKey> deletedIds,
        Func<TEntity, TKey> entityKey,
        Expression<Func<TEntity, bool>> inBranch,
        Func<TEntity, bool> keep,
        bool full,
        Action<TRecord, TEntity> copy,
        CancellationToken cancellationToken)
        where TEntity : class, new()
        where TKey : notnull
    {
        // Sets give constant-time lookups in the loops below.
        var deleted = deletedIds.ToHashSet();
        var recordIds = records.Select(recordKey).ToHashSet();
        // Record ids and deleted ids are fetched together in one query.
        var ids = recordIds.Concat(deleted).Distinct().ToList();

        // The query is skipped when there are no ids. Rows are matched through a property
        // literally named "Id", not through the entityKey selector, so every table passed here
        // needs that property.
        var existing = ids.Count == 0
            ? []
            : await set.Where(x => ids.Contains(EF.Property<TKey>(x, "Id"))).ToListAsync(cancellationToken);
        var byId = existing.ToDictionary(entityKey);

        foreach (var record in records)
        {
            var id = recordKey(record);
            // A deleted id gets no entity at all, not even a new one.
            if (deleted.Contains(id))
            {
                continue;
            }

            if (!byId.TryGetValue(id, out var entity))
            {
                entity = new TEntity();
                copy(record, entity);
                set.Add(entity);
                // Registering the new entity means a second record with the same id in this list
                // updates it instead of adding a duplicate.
                byId[id] = entity;
                continue;
            }

            // Existing rows are tracked, so changing them here is enough for the save to write the
            // update.
            copy(record, entity);
        }

        // Only deleted ids that exist locally are removed; unknown ids are ignored.
        set.RemoveRange(existing.Where(x => deleted.Contains(entityKey(x))));

        if (full)
        {
            // This query reads the database, so entities added in this call are not in branchRows.
            // Example: records {A}, stored branch rows {A, B, C}, with C queued: B is removed, A
            // is updated and C is kept.
            var branchRows = await set.Where(inBranch).ToListAsync(cancellationToken);
            set.RemoveRange(branchRows.Where(x => !recordIds.Contains(entityKey(x)) && !deleted.Contains(entityKey(x)) && !keep(x)));
        }
    }

    /// <summary>
    /// Method totals are replaced per shift present in the list and inserted under local keys, since
    /// rows written locally and rows from the server share one long key space. A full snapshot also
    /// removes the totals of shifts it does not list, unless that shift still waits in the queue.
    /// </summary>
    private async Task ApplyPosShiftMethodTotalsAsync(DesktopBranchSnapshot snapshot, HashSet<Guid> unsent, CancellationToken cancellationToken)
    {
        // The set holds only shifts that have at least one total in this snapshot.
        var totals = snapshot.PosShiftMethodTotals;
        var shiftIds = totals.Select(x => x.ShiftCloseId).ToHashSet();
        // All of the branch's stored totals are loaded from the database, whatever shift they
        // belong to.
        var branchRows = await _db.PosShiftMethodTotals
            .Where(x => x.BranchId == snapshot.BranchId)
            .ToListAsync(cancellationToken);
        // Example: a full snapshot lists totals for shift S1, and local rows exist for S1, S2
        // (queued) and S3. S1 and S3 are removed, S2 is kept and S1 is then added again. An
        // incremental snapshot removes only S1.
        _db.PosShiftMethodTotals.RemoveRange(branchRows.Where(x =>
            shiftIds.Contains(x.ShiftCloseId) || (snapshot.IsFullSnapshot && !unsent.Contains(x.ShiftCloseId))));
        // Each new row takes its BranchId from the record and gets no Id here.
        _db.PosShiftMethodTotals.AddRange(totals.Select(x => new PosShiftMethodTotalEntity
        {
            BranchId = x.BranchId,
            ShiftCloseId = x.ShiftCloseId,
            Method = x.Method,
            PaymentsCount = x.PaymentsCount,
            Amount = x.Amount
        }));
    }
}
