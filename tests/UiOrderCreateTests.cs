/*
 * Drives the new order page through bUnit against a seeded branch cache, then checks what reaches
 * the local database, the operations queue and the navigation manager. SeedMenuAsync gives each
 * test two dishes that share one stock item: stock covers Tea but not Shake. It also adds a table,
 * a waiter and 10% tax. Each test renders OrdersCreate, waits for the menu to appear, then changes
 * fields and clicks buttons as a user would. The refusal tests check both the alert text and that
 * no order row was written. The last test renders the Routes shell to see where a user with no
 * permissions lands.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

/// <summary>The new order screen (/orders/create) and the access-denied page.</summary>
public class UiOrderCreateTests
{
    /// <summary>Seeds a menu with one dish that stock allows (Tea) and one it does not (Shake), a table and a waiter.</summary>
    private static async Task<(MenuItemCacheEntity Tea, DiningTableCacheEntity Table, WaiterCacheEntity Waiter)> SeedMenuAsync(UiHarness ui)
    {
        // All rows share the harness branch id, the same id the tests pass when they sign a user
        // in.
        var branchId = ui.BranchId;
        var category = new MenuCategoryCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, Name = "Drinks", IsActive = true };
        var milk = new StockItemCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, Name = "Milk", Uom = "Liter", IsActive = true };
        // Only Tea is taxable; with TaxPercent 10 its price of 4 carries 0.40 tax per unit.
        var tea = new MenuItemCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, CategoryId = category.Id, Name = "Tea", Price = 4m, IsTaxable = true, IsActive = true };
        // Shake needs 1.5 L of milk per unit, but only 1 L is on hand, so it is the short dish.
        var shake = new MenuItemCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, CategoryId = category.Id, Name = "Shake", Price = 6m, IsActive = true };
        var table = new DiningTableCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, Name = "T4", IsActive = true };
        var waiter = new WaiterCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, Name = "Sam", IsActive = true };
        // Stock on hand comes only from the single 1 L inventory adjustment; Tea's 0.2 L per unit
        // fits within it.
        await ui.SeedAsync(
            category, milk, tea, shake, table, waiter,
            new RecipeLineCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, MenuItemId = tea.Id, StockItemId = milk.Id, Quantity = 0.2m },
            new RecipeLineCacheEntity { Id = Guid.NewGuid(), BranchId = branchId, MenuItemId = shake.Id, StockItemId = milk.Id, Quantity = 1.5m },
            new InventoryAdjustmentEntity { Id = Guid.NewGuid(), BranchId = branchId, StockItemId = milk.Id, Quantity = 1m, CreatedUtc = DateTimeOffset.UtcNow },
            new BranchSettingsCacheEntity { BranchId = branchId, IsTaxEnabled = true, TaxPercent = 10m });
        return (tea, table, waiter);
    }

    [Fact]
    public async Task New_order_with_table_waiter_customer_and_lines_opens_its_details()
    {
        await using var ui = await UiHarness.CreateAsync();
        var (tea, table, waiter) = await SeedMenuAsync(ui);
        var page = ui.Render<OrdersCreate>();
        // WaitForAssertion retries until the menu has loaded, so the checks that follow do not run
        // against an empty first render.
        page.WaitForAssertion(() => Assert.Contains("Tea", page.Markup));

        Assert.Contains("Shake", page.Markup);
        Assert.Contains("Short Ingredients", page.Markup);
        // The 1.5 L needed minus the 1 L on hand leaves 0.5, the shortfall listed for Shake.
        Assert.Contains("Milk 0.5 Liter", page.Markup);

        // The table and waiter dropdowns take the entity id in string form.
        await page.Field("Table").ChangeAsync(new ChangeEventArgs { Value = table.Id.ToString() });
        await page.Field("Waiter").ChangeAsync(new ChangeEventArgs { Value = waiter.Id.ToString() });
        await page.Field("Customer").ChangeAsync(new ChangeEventArgs { Value = "Dana" });
        // Two clicks on Add still leave a single order line (checked with Single below), so the
        // quantity input changed next belongs to that line.
        await page.ButtonOf("Add").ClickAsync(new());
        await page.ButtonOf("Add").ClickAsync(new());
        // Quantity 3 gives subtotal 3 × 4 = 12, tax 10% of 12 = 1.20 and total 13.20, the figure
        // checked in the markup and on the saved order.
        await page.Find("tbody input[type=number]").ChangeAsync(new ChangeEventArgs { Value = "3" });
        Assert.Contains("13.20", page.Markup);
        await page.ButtonOf("Create Order").ClickAsync(new());

        // An empty alert area means creation produced no error message.
        Assert.Equal("", page.Alerts());
        var order = ui.Db.Orders.AsNoTracking().Single();
        Assert.Equal((table.Id, "T4", waiter.Id, "Sam", "Dana"), (order.TableId, order.TableName, order.WaiterId, order.WaiterName, order.CustomerName));
        Assert.Equal((12m, 1.2m, 13.2m), (order.SubtotalAmount, order.TaxAmount, order.TotalAmount));
        var line = ui.Db.OrderLines.AsNoTracking().Single();
        Assert.Equal((tea.Id, 3m), (line.MenuItemId, line.Quantity));
        // Besides the local rows, creation adds an orders/order/create entry to the operations
        // queue.
        Assert.Contains("orders/order/create", await ui.QueuedOperationsAsync());
        // On success the page moves to the new order's details route, which ends in its id.
        Assert.EndsWith("/orders/" + order.Id, ui.Navigation.Uri);
    }

    [Fact]
    public async Task New_order_without_items_is_refused_with_a_message()
    {
        await using var ui = await UiHarness.CreateAsync();
        await SeedMenuAsync(ui);
        var page = ui.Render<OrdersCreate>();
        page.WaitForAssertion(() => Assert.Contains("Tea", page.Markup));

        await page.ButtonOf("Create Order").ClickAsync(new());

        // The refusal comes before anything is written, so the Orders table stays empty.
        Assert.Contains("Add at least one menu item.", page.Alerts());
        Assert.Empty(ui.Db.Orders.AsNoTracking());
    }

    [Fact]
    public async Task New_order_shows_the_refusal_for_a_user_who_may_only_read_orders()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        // The user has Orders.Read but no create permission.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Cashier"], permissions: ["Orders.Read"]);
        await SeedMenuAsync(ui);
        var page = ui.Render<OrdersCreate>();
        page.WaitForAssertion(() => Assert.Contains("Tea", page.Markup));

        // A line is added first so the refusal below comes from the permission check, not from the
        // empty-order check.
        await page.ButtonOf("Add").ClickAsync(new());
        await page.ButtonOf("Create Order").ClickAsync(new());

        Assert.Contains("You do not have permission to create orders.", page.Alerts());
        Assert.Empty(ui.Db.Orders.AsNoTracking());
    }

    [Fact]
    public async Task User_with_no_open_route_lands_on_access_denied()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        // The user has no permissions at all; in the shell tests, Orders.Read alone sends a user
        // to /orders instead, but here no route is open.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Waiter"], permissions: []);
        // Navigation comes before rendering so Routes resolves /orders on its first render.
        ui.Navigation.NavigateTo("/orders");
        var shell = ui.Render<Routes>();

        shell.WaitForAssertion(() => Assert.EndsWith("/access-denied", ui.Navigation.Uri));
        shell.WaitForAssertion(() => Assert.Contains("You do not have permission to open this page.", shell.Markup));
    }
}
