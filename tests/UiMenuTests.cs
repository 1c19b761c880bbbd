/*
 * Checks the menu pages: the categories list with its item counts and cascading delete, the
 * separate create and edit pages for categories and items, and the quick Menu page. Category and
 * Item build active cache rows for seeding. Each test drives a page, reads the stored rows with
 * AsNoTracking and looks for the matching queued sync operations. The last test also re-renders
 * the Menu page under a decimal-comma culture to check the price input's value.
 */
using System.Globalization;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Components.Pages;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

public class UiMenuTests
{
    /// <summary>
    /// Builds an active category with SortOrder 1, so it shows as an ordinary listed category.
    /// </summary>
    private static MenuCategoryCacheEntity Category(Guid branchId, string name) =>
        new() { Id = Guid.NewGuid(), BranchId = branchId, Name = name, SortOrder = 1, IsActive = true };

    /// <summary>
    /// Builds an active item in the given category; the price is the only amount it sets.
    /// </summary>
    private static MenuItemCacheEntity Item(Guid branchId, Guid categoryId, string name, decimal price) =>
        new() { Id = Guid.NewGuid(), BranchId = branchId, CategoryId = categoryId, Name = name, Price = price, IsActive = true };

    [Fact]
    public async Task Menu_categories_list_counts_and_delete_with_their_items()
    {
        await using var ui = await UiHarness.CreateAsync();
        var mains = Category(ui.BranchId, "Mains");
        await ui.SeedAsync(mains, Item(ui.BranchId, mains.Id, "Curry", 9));
        var page = ui.Render<MasterDataMenuCategories>();
        // Find returns the first row, which is the only one seeded; it holds the name and the
        // count of its one item.
        var row = page.Find("tbody tr").TextContent;
        Assert.Contains("Mains", row);
        Assert.Contains("1", row);

        await page.ButtonOf("Delete").ClickAsync(new());
        // The dialog warns how many items will go with the category before anything is deleted.
        Assert.Contains("contains 1 menu item(s)", page.Find(".desktop-confirmation-modal").TextContent);
        await page.Find(".desktop-confirmation-modal .btn-danger").ClickAsync(new());

        Assert.Contains("Category and 1 menu item(s) deleted locally and queued for sync.", page.Alerts());
        // Deleting the category also removed its one item from storage.
        Assert.Empty(ui.Db.MenuItemsCache.AsNoTracking().ToList());
        Assert.Contains("menu/menu_category/category_delete", await ui.QueuedOperationsAsync());
    }

    [Fact]
    public async Task Menu_category_delete_closes_its_dialog()
    {
        await using var ui = await UiHarness.CreateAsync();
        await ui.SeedAsync(Category(ui.BranchId, "Desserts"));
        var page = ui.Render<MasterDataMenuCategories>();

        await page.ButtonOf("Delete").ClickAsync(new());
        await page.Find(".desktop-confirmation-modal .btn-danger").ClickAsync(new());

        // With no items, the message carries no item count, unlike the "Category and 1 menu
        // item(s)" text of the previous test.
        Assert.Contains("Category deleted locally and queued for sync.", page.Alerts());
        Assert.Empty(page.FindAll(".desktop-confirmation-modal"));
    }

    [Fact]
    public async Task Menu_category_create_then_edit()
    {
        await using var ui = await UiHarness.CreateAsync();
        var create = ui.Render<MasterDataMenuCategoryCreate>();

        await create.ButtonOf("Create").ClickAsync(new());
        Assert.Contains("Category name is required.", create.Alerts());

        await create.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Drinks" });
        await create.ButtonOf("Create").ClickAsync(new());
        // A successful create navigates to the category list. The empty-name attempt above saved
        // nothing, so Single finds the one new row.
        Assert.EndsWith("/master-data/menu-categories", ui.Navigation.Uri);
        var id = ui.Db.MenuCategoriesCache.AsNoTracking().Single().Id;

        // The edit page gets the new row's Id as its CategoryId parameter.
        var edit = ui.Render<MasterDataMenuCategoryEdit>(p => p.Add(x => x.CategoryId, id));
        await edit.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Cold Drinks" });
        await edit.ButtonOf("Save").ClickAsync(new());

        Assert.Equal("Cold Drinks", ui.Db.MenuCategoriesCache.AsNoTracking().Single().Name);
        var queued = await ui.QueuedOperationsAsync();
        Assert.Contains("menu/menu_category/category_create", queued);
        Assert.Contains("menu/menu_category/category_update", queued);
    }

    [Fact]
    public async Task Menu_item_create_with_image_then_edit()
    {
        await using var ui = await UiHarness.CreateAsync();
        var mains = Category(ui.BranchId, "Mains");
        await ui.SeedAsync(mains);
        var create = ui.Render<MasterDataMenuItemCreate>();

        await create.ButtonOf("Create").ClickAsync(new());
        Assert.Contains("Item name is required.", create.Alerts());

        create.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("not an image", "notes.txt"));
        // The upload is handled asynchronously, so the check retries until the .txt file is
        // refused with the list of supported formats.
        create.WaitForAssertion(() => Assert.Contains("Supported image formats are .jpg, .jpeg, .png, .webp.", create.Alerts()));

        create.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary([1, 2, 3], "dish.png", contentType: "image/png"));
        await create.Field("Name").ChangeAsync(new ChangeEventArgs { Value = "Curry" });
        await create.Field("Price").ChangeAsync(new ChangeEventArgs { Value = "12.50" });
        // This select takes the category Id as its value, where the expense form takes the name.
        await create.Field("Category").ChangeAsync(new ChangeEventArgs { Value = mains.Id.ToString() });
        await create.ButtonOf("Create").ClickAsync(new());

        Assert.EndsWith("/master-data/menu-items", ui.Navigation.Uri);
        var item = ui.Db.MenuItemsCache.AsNoTracking().Single();
        // The text "12.50" is stored as the decimal 12.50.
        Assert.Equal(12.50m, item.Price);
        // The image is kept inline as a data URL: the uploaded bytes 1, 2, 3 encode in base64 as
        // "AQID" after the image/png prefix.
        Assert.Equal("data:image/png;base64,AQID", item.ImageUrl);

        var edit = ui.Render<MasterDataMenuItemEdit>(p => p.Add(x => x.MenuItemId, item.Id));
        await edit.Field("Price").ChangeAsync(new ChangeEventArgs { Value = "14" });
        await edit.ButtonOf("Save").ClickAsync(new());

        Assert.Equal(14m, ui.Db.MenuItemsCache.AsNoTracking().Single().Price);
        var queued = await ui.QueuedOperationsAsync();
        Assert.Contains("menu/menu_item/item_create", queued);
        Assert.Contains("menu/menu_item/item_update", queued);
    }

    [Fact]
    public async Task Menu_quick_create_price_edit_and_deactivate()
    {
        await using var ui = await UiHarness.CreateAsync();
        var page = ui.Render<Menu>();

        await page.ButtonOf("Create Menu Item").ClickAsync(new());
        Assert.Contains("Item name is required.", page.Alerts());

        await page.Field("Item name").ChangeAsync(new ChangeEventArgs { Value = "Lemonade" });
        await page.ButtonOf("Create Menu Item").ClickAsync(new());
        Assert.Contains("Menu item created locally and queued for web sync.", page.Alerts());
        Assert.Contains("Lemonade", page.Find("tbody").TextContent);
        // After one create, each of the three KPI counters reads 1.
        Assert.Equal(["1", "1", "1"], page.FindAll(".desktop-kpi-value").Select(x => x.TextContent.Trim()));

        // The only row's input holds the price, and changing it to "3.5" saves the new price.
        await page.Find("tbody input").ChangeAsync(new ChangeEventArgs { Value = "3.5" });
        // Deactivate keeps the row but clears IsActive, as the stored values check.
        await page.ButtonOf("Deactivate").ClickAsync(new());

        var item = ui.Db.MenuItemsCache.AsNoTracking().Single();
        Assert.Equal(3.5m, item.Price);
        Assert.False(item.IsActive);

        // On a machine whose locale writes a decimal comma, the price input still gets a value it accepts.
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes 3.5 as "3,5", so a value formatted with the current culture would not read
        // "3.5".
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Re-renders so the markup is produced under the new culture.
            page.Render();
            Assert.Equal("3.5", page.Find("tbody input").GetAttribute("value"));
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave the German culture on the
            // thread for later code.
            CultureInfo.CurrentCulture = culture;
        }
        // The third counter falls from 1 to 0 once the item is inactive.
        Assert.Equal("0", page.FindAll(".desktop-kpi-value")[2].TextContent.Trim());
        var queued = await ui.QueuedOperationsAsync();
        // Each of the three actions queued an operation of its own.
        Assert.Contains("menu/menu_item/create", queued);
        Assert.Contains("menu/menu_item/update_price", queued);
        Assert.Contains("menu/menu_item/toggle_active", queued);
    }
}
