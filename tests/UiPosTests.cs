/*
 * Exercises the Pos page in two modes. It takes payments for the order named by the orderId query
 * parameter, and it handles the daily shift close when opened without an order id. Order builds a
 * completed order whose subtotal and total are the same figure. ShiftCodeOf maps a UTC hour to the
 * shift code that the closing test picks, and Value reads the figure shown beside a field label.
 * Each test seeds rows and navigates before rendering, so the page sees the query string. It then
 * checks alerts, shown figures, stored rows and the names of queued operations.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

public class UiPosTests
{
    /// <summary>
    /// Subtotal and total are both the given figure, and no payments are seeded, so a test's
    /// payments work against that one number.
    /// </summary>
    private static OrderEntity Order(Guid branchId, string number, decimal total) =>
        new()
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OrderNumber = number,
            CustomerName = "Dana",
            Status = "Completed",
            SubtotalAmount = total,
            TotalAmount = total,
            CreatedUtc = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Hours 0–7 give MORNING, 8–15 AFTERNOON and 16–23 NIGHT; for example, 14:30 UTC maps to
    /// AFTERNOON. The closing test relies on this matching the shift the page files the payment
    /// under.
    /// </summary>
    private static string ShiftCodeOf(DateTimeOffset atUtc) => atUtc.UtcDateTime.Hour switch
    {
        < 8 => "MORNING",
        < 16 => "AFTERNOON",
        _ => "NIGHT"
    };

    /// <summary>The value shown under a field label of the page.</summary>
    private static string Value(IRenderedComponent<Pos> page, string label) =>
        page.FindAll("div.fw-semibold").First(x => x.TextContent.Trim() == label).NextElementSibling!.TextContent.Trim();

    [Fact]
    public async Task Pay_button_target_takes_a_partial_then_the_rest()
    {
        await using var ui = await UiHarness.CreateAsync();
        var order = Order(ui.BranchId, "ORD-21", 20);
        await ui.SeedAsync(order);
        ui.Navigation.NavigateTo($"/pos?orderId={order.Id}");
        var page = ui.Render<Pos>();
        // The Amount field starts at the full due of 20; parsing with the invariant culture keeps
        // the check independent of the machine's decimal separator.
        page.WaitForAssertion(() => Assert.Equal(20m, decimal.Parse(page.Field("Amount").GetAttribute("value")!, System.Globalization.CultureInfo.InvariantCulture)));

        // Clearing the amount checks the empty-input refusal before any payment exists.
        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "" });
        await page.ButtonOf("Record Payment").ClickAsync(new());
        Assert.Contains("Enter the amount to pay.", page.Alerts());

        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "5" });
        await page.Field("Method").ChangeAsync(new ChangeEventArgs { Value = "Card" });
        // Paying 5 of 20 by card leaves 15 due and sets the status to PartiallyPaid.
        await page.ButtonOf("Record Payment").ClickAsync(new());
        Assert.Contains("Payment recorded.", page.Alerts());
        Assert.Equal("PartiallyPaid", Value(page, "Payment status"));
        Assert.Equal("15.00", Value(page, "Due"));

        // The amount is not typed again: the test expects the field to now hold the remaining 15,
        // so this cash payment settles the order.
        await page.Field("Method").ChangeAsync(new ChangeEventArgs { Value = "Cash" });
        await page.ButtonOf("Record Payment").ClickAsync(new());
        Assert.Equal("Paid", Value(page, "Payment status"));
        Assert.Equal("Paid", ui.Db.Orders.AsNoTracking().Single().PaymentStatus);
        // Sorting by amount puts the 5 card payment before the 15 cash payment.
        Assert.Equal(["Card", "Cash"], ui.Db.OrderPayments.AsNoTracking().OrderBy(x => x.Amount).Select(x => x.Method).ToList());
        Assert.Contains("pos/payment/add", await ui.QueuedOperationsAsync());

        // Once the status is Paid, any further amount, even 1, is refused.
        await page.Field("Amount").ChangeAsync(new ChangeEventArgs { Value = "1" });
        await page.ButtonOf("Record Payment").ClickAsync(new());
        Assert.Contains("Order already fully paid.", page.Alerts());
    }

    [Fact]
    public async Task Pay_for_an_unknown_order_says_it_is_not_found()
    {
        await using var ui = await UiHarness.CreateAsync();
        ui.Navigation.NavigateTo($"/pos?orderId={Guid.NewGuid()}");
        var page = ui.Render<Pos>();

        page.WaitForAssertion(() => Assert.Contains("Order not found for the current branch session.", page.Alerts()));
        // For an unknown order the payment form is absent, so no Record Payment button is
        // rendered.
        Assert.Empty(page.FindAll("button").Where(x => x.TextContent.Trim() == "Record Payment"));
    }

    [Fact]
    public async Task Daily_closing_starts_saves_finalizes_and_exports_a_shift()
    {
        await using var ui = await UiHarness.CreateAsync();
        // paidAt sets both the date and the shift chosen below, so the seeded payment falls inside
        // the shift being closed.
        var paidAt = DateTimeOffset.UtcNow;
        var order = Order(ui.BranchId, "ORD-31", 125);
        await ui.SeedAsync(order, new OrderPaymentEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, OrderId = order.Id, Amount = 125, Method = "Cash", PaidAtUtc = paidAt });
        var page = ui.Render<Pos>();
        // Until a date and shift are chosen, the page only shows this prompt.
        page.WaitForAssertion(() => Assert.Contains("Pick a shift to start or continue its close.", page.Markup));

        await page.Field("Date (UTC)").ChangeAsync(new ChangeEventArgs { Value = paidAt.UtcDateTime.ToString("yyyy-MM-dd") });
        await page.Field("Shift").ChangeAsync(new ChangeEventArgs { Value = ShiftCodeOf(paidAt) });
        // A shift with no close started reads Open, and its order appears in the last table body.
        Assert.Equal("Open", Value(page, "Status"));
        Assert.Contains("ORD-31", page.FindAll("tbody").Last().TextContent);

        // The opening float of 50 is stored and shown, but it plays no part in the over/short
        // figure traced below.
        await page.Field("Opening float").ChangeAsync(new ChangeEventArgs { Value = "50" });
        await page.ButtonOf("Start Shift Close").ClickAsync(new());
        Assert.Contains("Shift close started.", page.Alerts());
        Assert.Equal("Draft", Value(page, "Status"));

        await page.ButtonOf("Finalize").ClickAsync(new());
        // Finalize is refused until a counted cash value is entered.
        Assert.Contains("Counted cash is required before finalizing.", page.Alerts());

        // Counted 300 against 125 of cash sales is a variance of 175, which is over the threshold,
        // so saving without notes is refused.
        await page.Field("Counted cash").ChangeAsync(new ChangeEventArgs { Value = "300" });
        await page.ButtonOf("Save").ClickAsync(new());
        Assert.Contains("Notes are required when cash variance exceeds threshold.", page.Alerts());

        await page.Field("Counted cash").ChangeAsync(new ChangeEventArgs { Value = "120" });
        // Counted 120 minus cash sales of 125 gives -5.00, a variance small enough to save without
        // notes.
        await page.ButtonOf("Save").ClickAsync(new());
        Assert.Contains("Shift close saved.", page.Alerts());
        Assert.Equal("-5.00", Value(page, "Over / short"));
        Assert.Equal("50.00", Value(page, "Opening float"));

        await page.ButtonOf("Finalize").ClickAsync(new());
        Assert.Contains("Shift close finalized.", page.Alerts());
        Assert.Equal("Finalized", Value(page, "Status"));
        // A finalized close drops its Save and Finalize buttons, so it can no longer be changed.
        Assert.Empty(page.FindAll("button").Where(x => x.TextContent.Trim() is "Save" or "Finalize"));

        await page.ButtonOf("Export CSV").ClickAsync(new());
        var link = page.Find("a[download]");
        Assert.Equal($"pos-daily-close-{paidAt.UtcDateTime:yyyy-MM-dd}-{ShiftCodeOf(paidAt)}.csv", link.GetAttribute("download"));
        // The export link's href is a data URI; the prefix is cut off and the rest unescaped to
        // get the CSV text.
        var csv = Uri.UnescapeDataString(link.GetAttribute("href")!["data:text/csv;charset=utf-8,".Length..]);
        // The summary row holds the Finalized status followed by the figures traced above, and a
        // per-method row lists the single cash payment of 125.
        Assert.Contains(",Finalized,125.0,1,125.0,120.0,-5.0", csv);
        Assert.Contains("Cash,1,125.0", csv);

        var queued = await ui.QueuedOperationsAsync();
        // The entries are sorted so the check ignores queue order; exactly three entries means the
        // refused Save and Finalize attempts queued nothing.
        Assert.Equal(["pos/shift_close/shift_finalize", "pos/shift_close/shift_save", "pos/shift_close/shift_start"], queued.Order().ToList());
    }

    [Fact]
    public async Task Daily_closing_without_the_pos_permission_says_so()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        // Orders.Read alone lacks the POS permission, so the page shows only the refusal and
        // renders no tables.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Waiter"], permissions: ["Orders.Read"]);
        var page = ui.Render<Pos>();

        page.WaitForAssertion(() => Assert.Contains("You do not have permission to view POS daily closing.", page.Alerts()));
        Assert.Empty(page.FindAll("table"));
    }
}
