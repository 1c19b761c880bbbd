/*
 * Tests the inventory pages: stock list, adjustment, transfer, wastage, ledger, stock items and
 * goods received. Each test seeds cache and adjustment entities through UiHarness.SeedAsync,
 * renders one page and submits it first with a missing or invalid value to see the validation
 * message. It then submits valid input and checks the page, the database and the sync queue.
 * On-hand stock is read back as the sum of adjustment quantities for a branch and item, so the
 * seeded Stock rows set the starting level that each reduction is checked against.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

public class UiInventoryTests
{
    /// <summary>
    /// The reorder level of 2 is what makes an on-hand quantity of 1 show as Low on the inventory
    /// list.
    /// </summary>
    private static StockItemCacheEntity Flour(Guid branchId) =>
        new() { Id = Guid.NewGuid(), BranchId = branchId, Name = "Flour", Uom = "Kilogram", ReorderLevel = 2, IsActive = true };

    /// <summary>
    /// One signed adjustment row; at lets the ledger test place rows in the past, and it defaults
    /// to now.
    /// </summary>
    private static InventoryAdjustmentEntity Stock(Guid branchId, Guid itemId, decimal quantity, DateTimeOffset? at = null) =>
        new() { Id = Guid.NewGuid(), BranchId = branchId, StockItemId = itemId, Quantity = quantity, Type = "Adjustment", CreatedUtc = at ?? DateTimeOffset.UtcNow };

    /// <summary>
    /// Reads the stored rows without tracking and adds up their quantities, the same rule the tests
    /// use for on-hand stock.
    /// </summary>
    private static Task<decimal> OnHandAsync(UiHarness ui, Guid branchId, Guid itemId) =>
        ui.Db.InventoryAdjustments.AsNoTracking().Where(x => x.BranchId == branchId && x.StockItemId == itemId).SumAsync(x => x.Quantity);

    [Fact]
    public async Task Inventory_shows_on_hand_and_adds_a_stock_item()
    {
        await using var ui = await UiHarness.CreateAsync();
        var flour = Flour(ui.BranchId);
        await ui.SeedAsync(flour, Stock(ui.BranchId, flour.Id, 1));
        var page = ui.Render<MasterDataInventory>();
        Assert.Contains("Flour", page.Find("tbody").TextContent);
        // 1 on hand is under the reorder level of 2, so the row is flagged Low.
        Assert.Contains("Low", page.Find("tbody").TextContent);

        await page.ButtonOf("Add Stock Item").ClickAsync(new());
        await page.ButtonOf("Create").ClickAsync(new());
        Assert.Contains("Stock item name is required.", page.Alerts());

        await page.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Sugar" });
        await page.ButtonOf("Create").ClickAsync(new());

        Assert.Contains("Stock item created locally and queued for sync.", page.Alerts());
        Assert.Contains("Sugar", page.Find("tbody").TextContent);
        // No unit was chosen on this form, so the created item keeps the form's starting unit,
        // Piece.
        Assert.Equal("Piece", ui.Db.StockItemsCache.AsNoTracking().Single(x => x.Name == "Sugar").Uom);
        // Queued operations read as module/entity/operation.
        Assert.Contains("inventory/stock_item/stock_item_create", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Adjustment_reduces_stock_and_refuses_more_than_on_hand()
    {
        await using var ui = await UiHarness.CreateAsync();
        var flour = Flour(ui.BranchId);
        await ui.SeedAsync(flour, Stock(ui.BranchId, flour.Id, 10));
        var page = ui.Render<MasterDataInventoryAdjustment>();

        await page.ButtonOf("Apply").ClickAsync(new());
        Assert.Contains("Please select stock item.", page.Alerts());

        await page.Field("Stock Item").ChangeAsync(new ChangeEventArgs { Value = flour.Id.ToString() });
        // Removing 11 from 10 on hand would go below zero, so it is refused; the later -4 leaves
        // 10 - 4 = 6.
        await page.Field("Quantity").ChangeAsync(new ChangeEventArgs { Value = "-11" });
        await page.ButtonOf("Apply").ClickAsync(new());
        Assert.Contains("Insufficient stock for reduction.", page.Alerts());

        await page.Field("Quantity").ChangeAsync(new ChangeEventArgs { Value = "-4" });
        await page.ButtonOf("Apply").ClickAsync(new());

        // A successful adjustment navigates back to the inventory list.
        Assert.EndsWith("/master-data/inventory", ui.Navigation.Uri);
        Assert.Equal(6m, await OnHandAsync(ui, ui.BranchId, flour.Id));
        Assert.Contains("inventory/adjustment/adjust", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Transfer_moves_stock_to_another_branch()
    {
        await using var ui = await UiHarness.CreateAsync();
        var flour = Flour(ui.BranchId);
        var otherBranch = Guid.NewGuid();
        // The local user seeded for otherBranch gives the page a second branch, named Harbour, to
        // offer as the destination.
        await ui.SeedAsync(
            flour,
            Stock(ui.BranchId, flour.Id, 5),
            new LocalUserEntity { Id = Guid.NewGuid(), UserId = Guid.NewGuid(), Email = "b@x.test", UserName = "b", BranchId = otherBranch, BranchName = "Harbour" });
        var page = ui.Render<MasterDataInventoryTransfer>();

        await page.ButtonOf("Transfer").ClickAsync(new());
        Assert.Contains("Please select destination branch.", page.Alerts());

        await page.Field("To Branch").ChangeAsync(new ChangeEventArgs { Value = otherBranch.ToString() });
        await page.Field("Stock Item").ChangeAsync(new ChangeEventArgs { Value = flour.Id.ToString() });
        // 6 exceeds the 5 on hand and is refused; the later 2 leaves 5 - 2 = 3 here and adds 2 at
        // the other branch.
        await page.Field("Quantity").ChangeAsync(new ChangeEventArgs { Value = "6" });
        await page.ButtonOf("Transfer").ClickAsync(new());
        Assert.Contains("Insufficient stock for transfer.", page.Alerts());

        await page.Field("Quantity").ChangeAsync(new ChangeEventArgs { Value = "2" });
        await page.ButtonOf("Transfer").ClickAsync(new());

        Assert.EndsWith("/master-data/inventory", ui.Navigation.Uri);
        Assert.Equal(3m, await OnHandAsync(ui, ui.BranchId, flour.Id));
        Assert.Equal(2m, await OnHandAsync(ui, otherBranch, flour.Id));
        Assert.Contains("inventory/transfer/transfer", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Wastage_is_logged_against_stock()
    {
        await using var ui = await UiHarness.CreateAsync();
        var flour = Flour(ui.BranchId);
        await ui.SeedAsync(flour, Stock(ui.BranchId, flour.Id, 3));
        var page = ui.Render<MasterDataInventoryWastage>();

        await page.ButtonOf("Log Wastage").ClickAsync(new());
        Assert.Contains("Please select stock item.", page.Alerts());

        await page.Field("Stock Item").ChangeAsync(new ChangeEventArgs { Value = flour.Id.ToString() });
        await page.Field("Quantity").ChangeAsync(new ChangeEventArgs { Value = "1.5" });
        // A double click: the second click reaches the page before it has left.
        await page.ButtonOf("Log Wastage").ClickAsync(new());
        await page.ButtonOf("Log Wastage").ClickAsync(new());

        Assert.EndsWith("/master-data/inventory", ui.Navigation.Uri);
        // 3 - 1.5 = 1.5 shows that the two clicks logged only one wastage row.
        Assert.Equal(1.5m, await OnHandAsync(ui, ui.BranchId, flour.Id));
        Assert.Contains("inventory/wastage/wastage", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Ledger_filters_by_date()
    {
        await using var ui = await UiHarness.CreateAsync();
        var flour = Flour(ui.BranchId);
        var old = Stock(ui.BranchId, flour.Id, 7, DateTimeOffset.UtcNow.AddDays(-10));
        old.Notes = "old delivery";
        var recent = Stock(ui.BranchId, flour.Id, 2, DateTimeOffset.UtcNow.AddHours(-1));
        recent.Notes = "recent delivery";
        await ui.SeedAsync(flour, old, recent);
        var page = ui.Render<MasterDataInventoryLedger>();
        Assert.Contains("old delivery", page.Find("tbody").TextContent);

        // The cut is two days back, between the ten-day-old row and the one-hour-old row. That
        // margin keeps the filter result the same whether the field reads this local time as local
        // or as UTC.
        var from = DateTime.Now.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss");
        await page.Field("From (UTC)").ChangeAsync(new ChangeEventArgs { Value = from });
        await page.ButtonOf("Filter").ClickAsync(new());

        var rows = page.Find("tbody").TextContent;
        Assert.Contains("recent delivery", rows);
        Assert.DoesNotContain("old delivery", rows);
    }

    [Fact]
    public async Task Stock_items_create_with_validation()
    {
        await using var ui = await UiHarness.CreateAsync();
        await ui.SeedAsync(Flour(ui.BranchId));
        var page = ui.Render<MasterDataStockItems>();

        await page.ButtonOf("Create Stock Item").ClickAsync(new());
        // The lower-case name still matches the seeded Flour, so the duplicate check ignores case.
        await page.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "flour" });
        await page.ButtonOf("Create").ClickAsync(new());
        Assert.Contains("A stock item with this name already exists in the selected branch.", page.Alerts());

        await page.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Rice" });
        await page.ButtonOf("Create").ClickAsync(new());

        Assert.Contains("Stock item created locally and queued for sync.", page.Alerts());
        Assert.Contains("Rice", page.Find("tbody").TextContent);
        // This page starts new items at Kilogram, unlike the inventory page's Piece.
        Assert.Equal("Kilogram", ui.Db.StockItemsCache.AsNoTracking().Single(x => x.Name == "Rice").Uom);
        Assert.Contains("inventory/stock_item/stock_item_create", await ui.QueuedOperationsAsync());

        // Delete on the Rice row opens a confirmation modal, and nothing is deleted until its
        // danger button is clicked.
        await page.FindAll("tr").First(x => x.TextContent.Contains("Rice")).QuerySelectorAll("button").First(x => x.TextContent.Trim() == "Delete").ClickAsync(new());
        await page.Find(".desktop-confirmation-modal .btn-danger").ClickAsync(new());
        Assert.Contains("Stock item deleted locally and queued for sync.", page.Alerts());
        // Confirming also closes the modal.
        Assert.Empty(page.FindAll(".desktop-confirmation-modal"));
    }

    [Fact]
    public async Task Goods_received_lists_the_branch_notes()
    {
        await using var ui = await UiHarness.CreateAsync();
        // The second note belongs to a random branch, so only the signed-in branch's GRN-001
        // should be listed.
        await ui.SeedAsync(
            new GoodsReceivedNoteCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, SupplierId = Guid.NewGuid(), SupplierName = "Fresh Farms", GrnNumber = "GRN-001", ReceivedAtUtc = DateTimeOffset.UtcNow },
            new GoodsReceivedNoteCacheEntity { Id = Guid.NewGuid(), BranchId = Guid.NewGuid(), SupplierId = Guid.NewGuid(), SupplierName = "Elsewhere", GrnNumber = "GRN-999", ReceivedAtUtc = DateTimeOffset.UtcNow });
        var page = ui.Render<MasterDataGoodsReceived>();

        var rows = page.Find("tbody").TextContent;
        Assert.Contains("GRN-001", rows);
        Assert.Contains("Fresh Farms", rows);
        Assert.DoesNotContain("GRN-999", rows);
    }
}
