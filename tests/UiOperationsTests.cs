/*
 * Covers the operations pages: the dashboard, the orders list, order details, the waiter workspace
 * and board, and the People placeholders. Order and Line build a seeded order of 20 with one line
 * of 2 x 10. UserIdAsync reads the signed-in user's id so seeded rows can name the current user.
 * Tests seed rows, drive the page, then check stored orders or queued operations. For the
 * dashboard, they check the arguments of the recorded chart JS call.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

public class UiOperationsTests
{
    /// <summary>
    /// Defaults to a Placed order of 20 for customer "Dana", with no waiter or table unless given;
    /// the amounts match one Line.
    /// </summary>
    private static OrderEntity Order(Guid branchId, string number, string status = "Placed", Guid? waiterId = null, Guid? tableId = null) =>
        new()
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OrderNumber = number,
            CustomerName = "Dana",
            Status = status,
            TableId = tableId,
            WaiterId = waiterId,
            SubtotalAmount = 20,
            TotalAmount = 20,
            CreatedUtc = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// 2 x 10 gives a line total of 20, equal to the order total from Order.
    /// </summary>
    private static OrderLineEntity Line(Guid orderId, string name) =>
        new() { Id = Guid.NewGuid(), OrderId = orderId, MenuItemId = Guid.NewGuid(), MenuItemName = name, Quantity = 2, UnitPrice = 10, LineTotal = 20 };

    /// <summary>
    /// Needs a signed-in session; the .Value throws when the session has no user id.
    /// </summary>
    private static async Task<Guid> UserIdAsync(UiHarness ui) =>
        (await ui.Services.Get<ILocalSessionStore>().GetSessionAsync()).UserId!.Value;

    [Fact]
    public async Task Dashboard_shows_the_day_and_draws_the_charts()
    {
        await using var ui = await UiHarness.CreateAsync();
        var order = Order(ui.BranchId, "ORD-7", tableId: Guid.NewGuid());
        await ui.SeedAsync(
            order,
            new OrderPaymentEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, OrderId = order.Id, Amount = 125, Method = "Cash", PaidAtUtc = DateTimeOffset.UtcNow },
            new BranchExpenseEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, CategoryName = "Gas", Amount = 15, ExpenseDateUtc = DateTimeOffset.UtcNow },
            new SyncQueueItemEntity { Id = Guid.NewGuid(), OperationId = Guid.NewGuid(), BranchId = ui.BranchId, Module = "orders", EntityType = "order", OperationType = "create", PayloadJson = "{}", Status = 3, CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow });
        var page = ui.Render<Home>();

        // No warning alert is shown for this data.
        Assert.Empty(page.FindAll(".alert-warning"));
        Assert.Contains("ORD-7", page.Markup);
        // The 125 payment appears formatted with two decimals.
        Assert.Contains("125.00", page.Markup);
        Assert.Contains("1 pending", page.Markup);
        Assert.Contains("Stock Adjustment", page.Markup);
        // Single also proves the charts were drawn exactly once; Loose JS interop records the call
        // without a planned result.
        var charts = Assert.Single(ui.Context.JSInterop.Invocations, x => x.Identifier == "restaurantOsDashboard.renderCharts");
        // The one argument is serialized back to JSON so its series can be read by property name.
        var data = JsonSerializer.SerializeToElement(Assert.Single(charts.Arguments));
        // The last point of the sales series is today's 125 payment.
        Assert.Equal(125m, data.GetProperty("sales").EnumerateArray().Last().GetDecimal());
        // Sales less the 32% COGS estimate and the day's expenses, as the Net Profit card.
        Assert.Equal(70m, data.GetProperty("profit").EnumerateArray().Last().GetDecimal());
        // Compared as raw JSON text, so both the values and their order must match.
        Assert.Equal("[1,0,0]", data.GetProperty("mixData").GetRawText());
    }

    [Fact]
    public async Task Orders_assign_a_waiter_send_to_kitchen_and_mark_paid()
    {
        await using var ui = await UiHarness.CreateAsync();
        var waiter = new WaiterCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Sam", IsActive = true };
        var order = Order(ui.BranchId, "ORD-1");
        await ui.SeedAsync(waiter, order, Line(order.Id, "Curry"));
        var page = ui.Render<Orders>();
        Assert.Contains("ORD-1", page.Find("tbody").TextContent);

        // The waiter select takes the waiter's Id as its value.
        await page.Find(".orders-waiter-select select").ChangeAsync(new ChangeEventArgs { Value = waiter.Id.ToString() });
        // Send moves the order from Placed to SentToKitchen, as the stored status shows below.
        await page.ButtonOf("Send").ClickAsync(new());
        // A payment of 20, covering the order total, is stored before Paid is chosen.
        await ui.SeedAsync(new OrderPaymentEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, OrderId = order.Id, Amount = 20, Method = "Cash", PaidAtUtc = DateTimeOffset.UtcNow });
        await page.Find(".orders-payment-select select").ChangeAsync(new ChangeEventArgs { Value = "Paid" });

        // The empty string means no alert is shown at all, so neither change was refused.
        Assert.Equal("", page.Alerts());
        var stored = ui.Db.Orders.AsNoTracking().Single();
        Assert.Equal(waiter.Id, stored.WaiterId);
        Assert.Equal("SentToKitchen", stored.Status);
        Assert.Equal("Paid", stored.PaymentStatus);
        // The selected option shows the waiter by name.
        Assert.Equal("Sam", page.Find(".orders-waiter-select select option[value='" + waiter.Id + "']").TextContent);

        // The status filter can only be reached once the filters are shown.
        await page.ButtonOf("Show filters").ClickAsync(new());
        await page.Field("Status").ChangeAsync(new ChangeEventArgs { Value = "Cancelled" });
        // The order is not Cancelled, so this filter hides it.
        Assert.DoesNotContain("ORD-1", page.Find("tbody").TextContent);

        // A fully paid order is listed under Completed, whatever its kitchen stage.
        await page.Field("Status").ChangeAsync(new ChangeEventArgs { Value = "Completed" });
        Assert.Contains("ORD-1", page.Find("tbody").TextContent);
    }

    [Fact]
    public async Task Orders_refuse_a_change_without_the_update_permission()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        // A Cashier with only Orders.Read can list orders but cannot change them.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Cashier"], permissions: ["Orders.Read"]);
        var order = Order(ui.BranchId, "ORD-2");
        await ui.SeedAsync(order, Line(order.Id, "Curry"));
        var page = ui.Render<Orders>();

        await page.Find(".orders-payment-select select").ChangeAsync(new ChangeEventArgs { Value = "Paid" });

        Assert.Contains("You do not have permission to update orders.", page.Alerts());
        // The refused change leaves the stored payment status as Unpaid.
        Assert.Equal("Unpaid", ui.Db.Orders.AsNoTracking().Single().PaymentStatus);
    }

    [Fact]
    public async Task Order_details_show_the_order_or_say_it_is_not_found()
    {
        await using var ui = await UiHarness.CreateAsync();
        var order = Order(ui.BranchId, "ORD-9");
        await ui.SeedAsync(order, Line(order.Id, "Lentil soup"));

        var page = ui.Render<OrderDetails>(p => p.Add(x => x.OrderId, order.Id));
        // Loading is asynchronous, so the check waits for the line to appear.
        page.WaitForAssertion(() => Assert.Contains("Lentil soup", page.Markup));
        Assert.Contains("ORD-9", page.Markup);

        // A new random Id matches no order in the branch.
        var missing = ui.Render<OrderDetails>(p => p.Add(x => x.OrderId, Guid.NewGuid()));
        missing.WaitForAssertion(() => Assert.Contains("Order not found for the current branch session.", missing.Markup));

        // A load that fails shows its reason in place of the order shown before.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Kitchen"]);
        // Re-rendering with the same OrderId reloads the order under the new Kitchen session.
        page.Render(p => p.Add(x => x.OrderId, order.Id));
        page.WaitForAssertion(() => Assert.Contains("You do not have permission to view order details.", page.Alerts()));
        Assert.DoesNotContain("Lentil soup", page.Markup);
    }

    [Fact]
    public async Task Waiter_workspace_claims_a_ready_order_and_marks_it_served()
    {
        await using var ui = await UiHarness.CreateAsync();
        // The signed-in user's id serves both as the seeded waiter row's Id and in the WaiterId
        // check.
        var me = await UserIdAsync(ui);
        var order = Order(ui.BranchId, "ORD-3", status: "Ready");
        var line = Line(order.Id, "Curry");
        // Both the order and its line are Ready, so the workspace offers the order for claiming.
        line.Status = "Ready";
        await ui.SeedAsync(new WaiterCacheEntity { Id = me, BranchId = ui.BranchId, Name = "Test User", IsActive = true }, order, line);
        var page = ui.Render<OperationsWaiterWorkspace>();
        // Waits until the loaded order offers a Claim button.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("button").Where(x => x.TextContent.Trim() == "Claim")));

        await page.ButtonOf("Claim").ClickAsync(new());
        // Claiming assigns the order to the signed-in user.
        Assert.Equal(me, ui.Db.Orders.AsNoTracking().Single().WaiterId);

        await page.ButtonOf("Served").ClickAsync(new());
        // Served moves the order to Completed.
        Assert.Equal("Completed", ui.Db.Orders.AsNoTracking().Single().Status);
    }

    [Fact]
    public async Task Waiter_workspace_lists_a_served_order_only_as_recently_served()
    {
        await using var ui = await UiHarness.CreateAsync();
        // Already assigned to the signed-in user, so no claim is needed before serving.
        var order = Order(ui.BranchId, "ORD-5", status: "Ready", waiterId: await UserIdAsync(ui));
        var line = Line(order.Id, "Curry");
        line.Status = "Ready";
        await ui.SeedAsync(order, line);
        var page = ui.Render<OperationsWaiterWorkspace>();
        page.WaitForAssertion(() => Assert.Contains("ORD-5", page.Markup));

        await page.ButtonOf("Mark Served").ClickAsync(new());

        // After serving, the order offers neither serve button.
        Assert.DoesNotContain(page.FindAll("button"), x => x.TextContent.Trim() is "Mark Served" or "Served");
        Assert.Contains("No ready orders assigned to me.", page.Markup);
        // The order stays listed in the table as recently served.
        Assert.Contains("ORD-5", page.Find("tbody").TextContent);
    }

    [Fact]
    public async Task Waiter_board_assigns_an_order_from_the_queue()
    {
        await using var ui = await UiHarness.CreateAsync();
        var waiter = new WaiterCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Sam", IsActive = true };
        var order = Order(ui.BranchId, "ORD-4");
        await ui.SeedAsync(waiter, order, Line(order.Id, "Curry"));
        var page = ui.Render<OperationsWaiterBoard>();
        page.WaitForAssertion(() => Assert.Contains("ORD-4", page.Markup));

        // The wide select on the queue row picks the waiter by Id.
        await page.Find(".waiter-select-wide select").ChangeAsync(new ChangeEventArgs { Value = waiter.Id.ToString() });
        await page.ButtonOf("Assign").ClickAsync(new());

        Assert.Equal(waiter.Id, ui.Db.Orders.AsNoTracking().Single().WaiterId);
        // The assignment is queued as orders/order/assign_waiter.
        Assert.Contains("orders/order/assign_waiter", await ui.QueuedOperationsAsync());

        // Another manager moves the order on; after a refresh the board shows that waiter and
        // Move keeps it.
        var other = new WaiterCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Kim", IsActive = true };
        await ui.SeedAsync(other);
        // Assigned through the service directly, so the rendered board only learns of it on
        // Refresh.
        await ui.Services.Get<IWaiterWorkspaceService>().AssignWaiterAsync(order.Id, other.Id);
        await page.ButtonOf("Refresh").ClickAsync(new());
        // The narrow select now holds the other waiter's Id as its value.
        Assert.Equal(other.Id.ToString(), page.Find(".waiter-select-min select").GetAttribute("value"));
        await page.ButtonOf("Move").ClickAsync(new());
        // Move with that waiter still selected keeps the other waiter assigned.
        Assert.Equal(other.Id, ui.Db.Orders.AsNoTracking().Single().WaiterId);
    }

    [Fact]
    public async Task People_pages_show_their_under_construction_cards()
    {
        await using var ui = await UiHarness.CreateAsync();
        // The People page shows its placeholder text.
        Assert.Contains("Detailed HR pages will open here", ui.Render<People>().Markup);

        var payroll = ui.Render<PeoplePayroll>();
        Assert.Equal("Payroll", payroll.Find(".desktop-module-card h4").TextContent.Trim());
        Assert.Contains("Payroll runs and payment processing are under construction for desktop.", payroll.Find(".desktop-module-card p").TextContent);
        // The card heading carries the bi-cash-stack icon class.
        Assert.Contains("bi-cash-stack", payroll.Find(".desktop-module-card h4 i").ClassList);
    }
}
