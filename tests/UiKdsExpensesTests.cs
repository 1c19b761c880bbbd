/*
 * Runs the KDS and Expenses pages through UiHarness against real storage and checks both the
 * rendered markup and the stored rows. The KDS tests seed one kitchen order with
 * SeedKitchenOrderAsync, press stage buttons and read the stored status back with StatusOf. The
 * expense tests seed categories and fill the form through its labelled fields. Each accepted
 * change is also checked in the sync queue, which UiHarness reads back as module/entity/operation
 * strings.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

public class UiKdsExpensesTests
{
    /// <summary>
    /// Seeds one order already in SentToKitchen with a single line of 2 x Curry at 10, so the line
    /// total of 20 matches both order amounts. The KOT number also builds the order number, so
    /// "KOT-1" gives "ORD-KOT-1". The returned order supplies the Id that later checks query by.
    /// </summary>
    private static async Task<OrderEntity> SeedKitchenOrderAsync(UiHarness ui, string kot)
    {
        var order = new OrderEntity
        {
            Id = Guid.NewGuid(),
            BranchId = ui.BranchId,
            OrderNumber = "ORD-" + kot,
            KotNumber = kot,
            Status = "SentToKitchen",
            TableName = "T4",
            SubtotalAmount = 20,
            TotalAmount = 20,
            CreatedUtc = DateTimeOffset.UtcNow
        };
        await ui.SeedAsync(order, new OrderLineEntity { Id = Guid.NewGuid(), OrderId = order.Id, MenuItemId = Guid.NewGuid(), MenuItemName = "Curry", Quantity = 2, UnitPrice = 10, LineTotal = 20 });
        return order;
    }

    /// <summary>
    /// Reads with AsNoTracking so the status comes from the database and not from an entity the
    /// pages may still track in the shared DbContext.
    /// </summary>
    private static string StatusOf(UiHarness ui, Guid orderId) =>
        ui.Db.Orders.AsNoTracking().Single(x => x.Id == orderId).Status;

    [Fact]
    public async Task Kds_shows_the_ticket_by_stage_and_moves_the_order_through_the_kitchen()
    {
        await using var ui = await UiHarness.CreateAsync();
        var order = await SeedKitchenOrderAsync(ui, "KOT-1");
        var page = ui.Render<Kds>();

        // The first column is the Received (pending) stage.
        Assert.Contains("KOT-1", page.Find(".row.g-3 > .col-md-4").TextContent);
        Assert.Contains("2 x Curry", page.Find(".row.g-3 > .col-md-4").TextContent);

        // ButtonOf takes the first button whose trimmed text matches exactly. With a single
        // ticket, each press moves this order one stage: SentToKitchen, then InProgress, then
        // Ready, then Completed.
        await page.ButtonOf("Start").ClickAsync(new());
        Assert.Equal("InProgress", StatusOf(ui, order.Id));
        await page.ButtonOf("Ready").ClickAsync(new());
        Assert.Equal("Ready", StatusOf(ui, order.Id));
        await page.ButtonOf("Complete").ClickAsync(new());

        Assert.Equal("Completed", StatusOf(ui, order.Id));
        Assert.Contains("KOT-1: Complete saved.", page.Alerts());
        // A completed ticket leaves the board, so its item text no longer appears anywhere in the
        // markup.
        Assert.DoesNotContain("Curry", page.Markup);
        // Each accepted move queues one update_order_stage operation, so the three moves give
        // three.
        Assert.Equal(3, (await ui.QueuedOperationsAsync()).Count(x => x == "kds/order/update_order_stage"));
    }

    [Fact]
    public async Task Kds_shows_the_refusal_of_a_stage_the_order_cannot_reach()
    {
        await using var ui = await UiHarness.CreateAsync();
        var order = await SeedKitchenOrderAsync(ui, "KOT-2");
        var page = ui.Render<Kds>();

        // Skips Start and Ready, so the page has to refuse the jump.
        await page.ButtonOf("Complete").ClickAsync(new());

        Assert.Contains("Invalid order transition: SentToKitchen -> Completed", page.Alerts());
        // A refused move changes nothing: the status stays, nothing is queued and the ticket keeps
        // its place in the first column.
        Assert.Equal("SentToKitchen", StatusOf(ui, order.Id));
        Assert.Empty(await ui.QueuedOperationsAsync());
        Assert.Contains("KOT-2", page.Find(".row.g-3 > .col-md-4").TextContent);
    }

    [Fact]
    public async Task Kds_offers_no_stage_moves_to_a_reader_and_refuses_a_user_without_kds()
    {
        // Starts signed out so the next steps can sign in with a narrower permission set before
        // the page first renders.
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        await SeedKitchenOrderAsync(ui, "KOT-3");
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Cook"], permissions: ["Kds.Read"]);
        var page = ui.Render<Kds>();

        Assert.Contains("KOT-3", page.Markup);
        // With only Kds.Read the ticket is listed, but no stage buttons are offered.
        Assert.DoesNotContain(page.FindAll("button"), x => x.TextContent.Trim() == "Start");

        await ui.Services.SignInAsync(ui.BranchId, roles: ["Cashier"], permissions: ["Orders.Read"]);
        // Rendered afresh so the page reads the new Cashier session, which has no KDS permission
        // at all.
        page = ui.Render<Kds>();
        Assert.Contains("You do not have permission to access KDS.", page.Markup);
        Assert.DoesNotContain("KOT-3", page.Markup);
    }

    [Fact]
    public async Task Expenses_record_an_expense_in_an_active_category()
    {
        await using var ui = await UiHarness.CreateAsync();
        // Seeds one active and one inactive category; only the active one may be offered.
        await ui.SeedAsync(
            new ExpenseCategoryCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Utilities", IsActive = true },
            new ExpenseCategoryCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Retired", IsActive = false });
        var page = ui.Render<Expenses>();
        Assert.DoesNotContain("Retired", page.Find("select").TextContent);

        // The category select takes the category name as its value.
        await page.Field("Category").ChangeAsync(new ChangeEventArgs { Value = "Utilities" });
        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "42.5" });
        await page.Field("Notes").ChangeAsync(new ChangeEventArgs { Value = " power bill " });
        await page.ButtonOf("Record Expense").ClickAsync(new());

        Assert.Contains("Expense recorded locally and queued for sync.", page.Alerts());
        var stored = ui.Db.BranchExpenses.AsNoTracking().Single();
        // The notes were entered with surrounding spaces and are stored trimmed, and the text
        // "42.5" becomes the decimal 42.5.
        Assert.Equal(("Utilities", 42.5m, "power bill"), (stored.CategoryName, stored.Amount, stored.Notes));
        Assert.Contains("power bill", page.Find("tbody").TextContent);
        Assert.Contains("expenses/expense/expense_create", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Expenses_show_the_messages_for_a_missing_amount_category_or_a_zero_amount()
    {
        await using var ui = await UiHarness.CreateAsync();
        await ui.SeedAsync(new ExpenseCategoryCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Utilities", IsActive = true });
        var page = ui.Render<Expenses>();

        // Pressed with every field empty, this shows the amount message, so the amount is checked
        // before the category.
        await page.ButtonOf("Record Expense").ClickAsync(new());
        Assert.Contains("Please enter amount.", page.Alerts());

        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "10" });
        await page.ButtonOf("Record Expense").ClickAsync(new());
        Assert.Contains("Expense category is required.", page.Alerts());

        await page.Field("Category").ChangeAsync(new ChangeEventArgs { Value = "Utilities" });
        // An amount of zero passes the presence check and is refused by the range check instead.
        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "0" });
        await page.ButtonOf("Record Expense").ClickAsync(new());
        Assert.Contains("Expense amount must be greater than zero.", page.Alerts());

        // None of the three refused attempts stored a row, and the table still shows its empty
        // text.
        Assert.Empty(ui.Db.BranchExpenses.AsNoTracking());
        Assert.Contains("No expenses recorded.", page.Find("tbody").TextContent);
    }
}
