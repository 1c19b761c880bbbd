/*
 * Defines the desktop's local Entity Framework Core database, with one table for each set below.
 * The tables hold user and session data, branch-scoped caches of menu, seating, staff, settings,
 * stock and purchasing data, and locally recorded orders, payments, kitchen tickets, adjustments,
 * expenses and shift drafts. They also hold the sync queue, checkpoint, conflict and run records.
 * The constructor's options choose the database provider and connection. OnModelCreating adds the
 * keys and indexes that naming conventions alone do not supply.
 */
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Persistence;

public sealed class DesktopDbContext : DbContext
{
    /// <summary>
    /// Nothing in this class picks a provider or connection string; both come entirely from the
    /// options it is given.
    /// </summary>
    public DesktopDbContext(DbContextOptions<DesktopDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied property over Set&lt;T&gt;(), and listing the type here is
    /// enough to put it in the model with its own table.
    /// </summary>
    public DbSet<LocalUserEntity> LocalUsers => Set<LocalUserEntity>();

    public DbSet<LocalSessionEntity> LocalSessions => Set<LocalSessionEntity>();

    public DbSet<MenuCategoryCacheEntity> MenuCategoriesCache => Set<MenuCategoryCacheEntity>();

    public DbSet<MenuItemCacheEntity> MenuItemsCache => Set<MenuItemCacheEntity>();

    public DbSet<DiningTableCacheEntity> DiningTablesCache => Set<DiningTableCacheEntity>();

    public DbSet<WaiterCacheEntity> WaitersCache => Set<WaiterCacheEntity>();
    public DbSet<BranchSettingsCacheEntity> BranchSettingsCache => Set<BranchSettingsCacheEntity>();

    public DbSet<StockItemCacheEntity> StockItemsCache => Set<StockItemCacheEntity>();

    public DbSet<RecipeLineCacheEntity> RecipeLinesCache => Set<RecipeLineCacheEntity>();

    public DbSet<SupplierCacheEntity> SuppliersCache => Set<SupplierCacheEntity>();

    public DbSet<PurchaseOrderCacheEntity> PurchaseOrdersCache => Set<PurchaseOrderCacheEntity>();

    public DbSet<PurchaseOrderLineCacheEntity> PurchaseOrderLinesCache => Set<PurchaseOrderLineCacheEntity>();

    public DbSet<GoodsReceivedNoteCacheEntity> GoodsReceivedNotesCache => Set<GoodsReceivedNoteCacheEntity>();

    public DbSet<GoodsReceivedNoteLineCacheEntity> GoodsReceivedNoteLinesCache => Set<GoodsReceivedNoteLineCacheEntity>();

    public DbSet<OrderEntity> Orders => Set<OrderEntity>();

    public DbSet<OrderLineEntity> OrderLines => Set<OrderLineEntity>();

    public DbSet<OrderPaymentEntity> OrderPayments => Set<OrderPaymentEntity>();

    public DbSet<KdsTicketEntity> KdsTickets => Set<KdsTicketEntity>();

    public DbSet<InventoryAdjustmentEntity> InventoryAdjustments => Set<InventoryAdjustmentEntity>();

    public DbSet<BranchExpenseEntity> BranchExpenses => Set<BranchExpenseEntity>();

    public DbSet<ExpenseCategoryCacheEntity> ExpenseCategoriesCache => Set<ExpenseCategoryCacheEntity>();

    public DbSet<PosShiftDraftEntity> PosShiftDrafts => Set<PosShiftDraftEntity>();

    public DbSet<PosShiftMethodTotalEntity> PosShiftMethodTotals => Set<PosShiftMethodTotalEntity>();

    public DbSet<SyncQueueItemEntity> SyncQueueItems => Set<SyncQueueItemEntity>();

    public DbSet<SyncCheckpointEntity> SyncCheckpoints => Set<SyncCheckpointEntity>();

    public DbSet<SyncConflictEntity> SyncConflicts => Set<SyncConflictEntity>();

    public DbSet<SyncRunEntity> SyncRuns => Set<SyncRunEntity>();

    /// <summary>
    /// Most indexes lead with BranchId, so a query filtered by branch, or by branch plus the next
    /// column, can seek instead of scan. Only indexes marked IsUnique reject duplicate values; the
    /// rest just speed lookups.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Allows one local account per email within a branch. The same email may be provisioned in
        // several branches, but a second row with equal Email and BranchId makes SaveChanges
        // throw.
        modelBuilder.Entity<LocalUserEntity>()
            .HasIndex(x => new { x.Email, x.BranchId })
            .IsUnique();

        modelBuilder.Entity<MenuCategoryCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });

        modelBuilder.Entity<MenuItemCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });
        modelBuilder.Entity<MenuItemCacheEntity>()
            .HasIndex(x => x.BranchId);

        modelBuilder.Entity<WaiterCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });

        // Needed because this entity has no Id property, so EF Core's key convention finds nothing
        // to use. Keying on BranchId also limits the table to one settings row per branch.
        modelBuilder.Entity<BranchSettingsCacheEntity>()
            .HasKey(x => x.BranchId);

        modelBuilder.Entity<StockItemCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });

        modelBuilder.Entity<RecipeLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.MenuItemId });
        modelBuilder.Entity<RecipeLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.StockItemId });

        modelBuilder.Entity<SupplierCacheEntity>()
            .HasIndex(x => x.BranchId);
        modelBuilder.Entity<SupplierCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });

        // Three separate branch-led indexes cover listing purchase orders by date, filtering by
        // status and looking them up by supplier.
        modelBuilder.Entity<PurchaseOrderCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.OrderDateUtc });
        modelBuilder.Entity<PurchaseOrderCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Status });
        modelBuilder.Entity<PurchaseOrderCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.SupplierId });

        modelBuilder.Entity<PurchaseOrderLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.PurchaseOrderId });
        modelBuilder.Entity<PurchaseOrderLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.StockItemId });

        modelBuilder.Entity<GoodsReceivedNoteCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.ReceivedAtUtc });
        modelBuilder.Entity<GoodsReceivedNoteCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.PurchaseOrderId });

        modelBuilder.Entity<GoodsReceivedNoteLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.GoodsReceivedNoteId });
        modelBuilder.Entity<GoodsReceivedNoteLineCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.StockItemId });

        modelBuilder.Entity<OrderEntity>()
            .HasIndex(x => new { x.BranchId, x.CreatedUtc });

        modelBuilder.Entity<OrderPaymentEntity>()
            .HasIndex(x => new { x.BranchId, x.PaidAtUtc });

        modelBuilder.Entity<KdsTicketEntity>()
            .HasIndex(x => new { x.BranchId, x.CreatedUtc });

        modelBuilder.Entity<InventoryAdjustmentEntity>()
            .HasIndex(x => new { x.BranchId, x.CreatedUtc });

        modelBuilder.Entity<BranchExpenseEntity>()
            .HasIndex(x => new { x.BranchId, x.ExpenseDateUtc });

        modelBuilder.Entity<ExpenseCategoryCacheEntity>()
            .HasIndex(x => new { x.BranchId, x.Name });

        modelBuilder.Entity<PosShiftDraftEntity>()
            .HasIndex(x => new { x.BranchId, x.UpdatedUtc });
        // Finds a shift draft by branch, close date and shift code together. The index is not
        // unique, so it does not stop two drafts sharing that triple.
        modelBuilder.Entity<PosShiftDraftEntity>()
            .HasIndex(x => new { x.BranchId, x.CloseDateUtc, x.ShiftCode });

        modelBuilder.Entity<PosShiftMethodTotalEntity>()
            .HasIndex(x => new { x.BranchId, x.ShiftCloseId });

        // Indexed on OrderId alone, so loading an order's lines seeks directly by the parent id.
        modelBuilder.Entity<OrderLineEntity>()
            .HasIndex(x => x.OrderId);

        // A unique OperationId makes a second enqueue of the same operation fail at SaveChanges
        // with a DbUpdateException rather than add a duplicate queue row.
        modelBuilder.Entity<SyncQueueItemEntity>()
            .HasIndex(x => x.OperationId)
            .IsUnique();

        // Fits the query for items in a given status whose NextAttemptUtc has been reached, read
        // in due order.
        modelBuilder.Entity<SyncQueueItemEntity>()
            .HasIndex(x => new { x.Status, x.NextAttemptUtc });

        // Allows one checkpoint row per Module, so a checkpoint must be updated in place;
        // inserting a second row for the same module throws.
        modelBuilder.Entity<SyncCheckpointEntity>()
            .HasIndex(x => x.Module)
            .IsUnique();

        // Supports reading sync runs ordered by attempt time, such as fetching the latest
        // attempts.
        modelBuilder.Entity<SyncRunEntity>()
            .HasIndex(x => x.AttemptUtc);
    }
}
