/*
 * Provides the shared UI harness and driving helpers, then uses them on the supplier and expense
 * category pages. UiHarness builds the program's services and can sign in on a fresh branch id. It
 * also gives bunit a fallback to those services, so pages resolve the real storage and sync queue.
 * Tests seed through the same DbContext and read queued operations back as strings. UiDriving
 * finds buttons by their exact trimmed text, finds controls by their label, and joins all alert
 * text into one string.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Sync;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

/// <summary>
/// Renders the Desktop project's pages with bunit on the program's own services (TestServices, temp SQLite file),
/// signed in on one branch, and drives them as a user does.
/// </summary>
internal sealed class UiHarness : IAsyncDisposable
{
    /// <summary>
    /// Private so every harness comes from CreateAsync, which finishes the async setup first.
    /// </summary>
    private UiHarness(TestServices services, BunitContext context, Guid branchId)
    {
        Services = services;
        Context = context;
        BranchId = branchId;
    }

    public TestServices Services { get; }

    public BunitContext Context { get; }

    public Guid BranchId { get; }

    /// <summary>The DbContext of the scope the pages use, as in the app where all components share one.</summary>
    public DesktopDbContext Db => Services.Get<DesktopDbContext>();

    public NavigationManager Navigation => Context.Services.GetRequiredService<NavigationManager>();

    public static async Task<UiHarness> CreateAsync(bool signIn = true, string? apiBaseUrl = null)
    {
        var services = await TestServices.CreateAsync(apiBaseUrl);
        var branchId = Guid.NewGuid();
        if (signIn)
        {
            // Signing in before the bunit context exists means a page sees the session on its
            // first render. Tests that need other roles pass signIn false and sign in themselves.
            await services.SignInAsync(branchId);
        }

        var context = new BunitContext();
        // In Loose mode, JS calls with no planned result return default values instead of failing
        // the render. bunit still records each invocation, which the dashboard test reads.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services not registered in bunit's own container are resolved from the program's
        // provider, so pages get the same DbContext and stores that Db and Services.Get return.
        context.Services.AddFallbackServiceProvider(services.Get<IServiceProvider>());
        return new UiHarness(services, context, branchId);
    }

    public IRenderedComponent<T> Render<T>(Action<ComponentParameterCollectionBuilder<T>>? parameters = null) where T : IComponent =>
        Context.Render<T>(parameters);

    /// <summary>Saves seed rows, then forgets them so the pages read them as stored.</summary>
    public async Task SeedAsync(params object[] entities)
    {
        // AddRange takes entities of any type, so an order, its lines and related rows are saved
        // together in one call.
        Db.AddRange(entities);
        await Db.SaveChangesAsync();
        Db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Formats each queue row as module/entity/operation; for example, module "expenses", entity
    /// "expense" and operation "expense_create" give "expenses/expense/expense_create".
    /// </summary>
    public Task<List<string>> QueuedOperationsAsync() =>
        Db.SyncQueueItems.AsNoTracking().Select(x => x.Module + "/" + x.EntityType + "/" + x.OperationType).ToListAsync();

    /// <summary>
    /// The bunit context goes first so rendered components are disposed while the services they use
    /// still exist.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Context.DisposeAsync();
        await Services.DisposeAsync();
    }
}

internal static class UiDriving
{
    /// <summary>
    /// Matches exactly after trimming, so "Create" does not pick "Create Supplier". First throws
    /// when no button has the text.
    /// </summary>
    public static IElement ButtonOf<T>(this IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").First(x => x.TextContent.Trim() == text);

    /// <summary>The last button with this text (a form's own button after a toolbar button of the same name).</summary>
    public static IElement LastButtonOf<T>(this IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").Last(x => x.TextContent.Trim() == text);

    /// <summary>The input that follows the label with this text.</summary>
    public static IElement Field<T>(this IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll("label").First(x => x.TextContent.Trim() == label).ParentElement!.QuerySelector("input, select, textarea")!;

    /// <summary>
    /// Joins the trimmed text of every .alert with " | ". With no alerts the result is the empty
    /// string, which tests compare against directly.
    /// </summary>
    public static string Alerts<T>(this IRenderedComponent<T> cut) where T : IComponent =>
        string.Join(" | ", cut.FindAll(".alert").Select(x => x.TextContent.Trim()));
}

public class UiMasterDataTests
{
    [Fact]
    public async Task Suppliers_create_with_validation()
    {
        await using var ui = await UiHarness.CreateAsync();
        var page = ui.Render<MasterDataSuppliers>();

        await page.ButtonOf("Create Supplier").ClickAsync(new());
        // After the toolbar's "Create Supplier" opens the form, the form's own button is the one
        // named just "Create".
        await page.ButtonOf("Create").ClickAsync(new());
        Assert.Contains("Supplier name is required.", page.Alerts());

        await page.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Fresh Farms" });
        await page.ButtonOf("Create").ClickAsync(new());

        Assert.Contains("Supplier created locally and queued for sync.", page.Alerts());
        Assert.Contains("Fresh Farms", page.Find("tbody").TextContent);
        Assert.Contains("suppliers/supplier/create", await ui.QueuedOperationsAsync());

        // The sync that the queued change starts reloads the list; the message stays.
        await ui.SeedAsync(new SupplierCacheEntity { Id = Guid.NewGuid(), BranchId = ui.BranchId, Name = "Pulled Produce" });
        // Updating the store with its unchanged status is enough for the page to see a sync event.
        // WaitForAssertion retries until the reload has rendered.
        var syncStatus = ui.Services.Get<ISyncStatusStore>();
        syncStatus.Update(syncStatus.CurrentStatus);
        page.WaitForAssertion(() => Assert.Contains("Pulled Produce", page.Find("tbody").TextContent));
        Assert.Contains("Supplier created locally and queued for sync.", page.Alerts());

        // Takes the Delete button inside the Fresh Farms row, since the pulled supplier's row has
        // one of its own.
        await page.FindAll("tr").First(x => x.TextContent.Contains("Fresh Farms")).QuerySelectorAll("button").First(x => x.TextContent.Trim() == "Delete").ClickAsync(new());
        await page.Find(".desktop-confirmation-modal .btn-danger").ClickAsync(new());
        Assert.Contains("Supplier deleted locally and queued for sync.", page.Alerts());
        Assert.Empty(page.FindAll(".desktop-confirmation-modal"));
    }

    [Fact]
    public async Task Expense_categories_create_and_delete_through_the_confirmation()
    {
        await using var ui = await UiHarness.CreateAsync();
        var page = ui.Render<MasterDataExpenseCategories>();

        await page.ButtonOf("Create").ClickAsync(new());
        // The first Create opens the form, and LastButtonOf then reaches the form's submit button,
        // which renders after it.
        await page.LastButtonOf("Create").ClickAsync(new());
        Assert.Contains("Category name is required.", page.Alerts());

        await page.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Utilities" });
        await page.LastButtonOf("Create").ClickAsync(new());
        Assert.Contains("Expense category created locally and queued for sync.", page.Alerts());
        Assert.Contains("Utilities", page.Find("tbody").TextContent);

        // Only one category exists, so the first Delete belongs to it; it opens the confirmation
        // instead of deleting at once.
        await page.ButtonOf("Delete").ClickAsync(new());
        Assert.Contains("Delete this expense category?", page.Find(".desktop-confirmation-modal").TextContent);
        await page.Find(".desktop-confirmation-modal .btn-danger").ClickAsync(new());

        Assert.Contains("Expense category deleted locally and queued for sync.", page.Alerts());
        Assert.Contains("No expense categories found.", page.Find("tbody").TextContent);
        var queued = await ui.QueuedOperationsAsync();
        Assert.Contains("expenses/expense_category/category_create", queued);
        Assert.Contains("expenses/expense_category/category_delete", queued);
    }
}
