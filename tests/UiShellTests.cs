/*
 * Renders the Routes shell at a chosen address to check which page and chrome appear for each kind
 * of user. Signed-out users go to sign-in with the requested path as returnUrl, and users without
 * a page's permission go to the default route. A signed-in user sees the sidebar, the status pill
 * and the account menu. Open navigates before rendering so the router resolves that address on its
 * first render. SessionAsync reads the stored session, letting tests check what logout and the
 * branch switcher wrote.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using ResturantOperatingSystem.Desktop;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Tests;

/// <summary>The shell (Routes, MainLayout) rendered at a location, as the host page shows it.</summary>
public class UiShellTests
{
    private static IRenderedComponent<Routes> Open(UiHarness ui, string path)
    {
        ui.Navigation.NavigateTo(path);
        return ui.Render<Routes>();
    }

    private static Task<LocalSessionSnapshot> SessionAsync(UiHarness ui) =>
        ui.Services.Get<ILocalSessionStore>().GetSessionAsync();

    [Fact]
    public async Task Signed_out_user_is_sent_to_sign_in_with_the_return_url()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        var shell = Open(ui, "/orders");

        // The requested path is URL-encoded into returnUrl, with %2F standing for the slash.
        shell.WaitForAssertion(() => Assert.EndsWith("/auth/signin?returnUrl=%2Forders", ui.Navigation.Uri));
        shell.WaitForAssertion(() => Assert.Contains("Sign in with Web App", shell.Markup));
        // The sign-in view is rendered without the admin sidebar.
        Assert.Empty(shell.FindAll(".admin-sidebar"));
    }

    [Fact]
    public async Task Owner_sees_the_sidebar_status_and_menu_page_and_can_log_out()
    {
        await using var ui = await UiHarness.CreateAsync();
        var shell = Open(ui, "/master-data/menu-items");

        shell.WaitForAssertion(() => Assert.Contains("Branch menu cache", shell.Markup));
        // InnerHtml is compared, so the ampersand appears HTML-encoded.
        Assert.Contains("Menu &amp; Recipes", shell.Find(".admin-sidebar").InnerHtml);
        Assert.Equal("Offline", shell.Find(".desktop-status-pill").TextContent);
        Assert.StartsWith("Sync: ", shell.Find(".desktop-sync-text").TextContent);
        Assert.Contains("Test User", shell.Find(".admin-account-toggle").TextContent);

        await shell.ButtonOf("Logout").ClickAsync(new());

        shell.WaitForAssertion(() => Assert.Contains("Sign in with Web App", shell.Markup));
        // Logout clears the stored session as well as changing the view.
        Assert.False((await SessionAsync(ui)).IsAuthenticated);
    }

    [Fact]
    public async Task User_without_the_permission_is_sent_to_the_default_route()
    {
        await using var ui = await UiHarness.CreateAsync(signIn: false);
        // With only Orders.Read, the suppliers page is not open to this user, who is redirected to
        // /orders and sees it without the sidebar.
        await ui.Services.SignInAsync(ui.BranchId, roles: ["Waiter"], permissions: ["Orders.Read"]);
        var shell = Open(ui, "/master-data/suppliers");

        shell.WaitForAssertion(() => Assert.EndsWith("/orders", ui.Navigation.Uri));
        shell.WaitForAssertion(() => Assert.Contains("Orders Workspace", shell.Markup));
        Assert.Empty(shell.FindAll(".admin-sidebar"));
    }

    [Fact]
    public async Task Branch_switch_saves_the_chosen_branch_in_the_session()
    {
        await using var ui = await UiHarness.CreateAsync();
        // The harness's signed-in session carries a user id; both seeded rows reuse it, so that
        // user has two branches to switch between.
        var userId = (await SessionAsync(ui)).UserId!.Value;
        var harbour = Guid.NewGuid();
        await ui.SeedAsync(
            new LocalUserEntity { Id = Guid.NewGuid(), UserId = userId, Email = "t@x.test", UserName = "Test User", BranchId = ui.BranchId, BranchName = "Main Street" },
            new LocalUserEntity { Id = Guid.NewGuid(), UserId = userId, Email = "t@x.test", UserName = "Test User", BranchId = harbour, BranchName = "Harbour" });
        var shell = Open(ui, "/people");
        // WaitForAssertion retries until the switcher's select has rendered.
        shell.WaitForAssertion(() => Assert.NotEmpty(shell.FindAll(".branch-switcher select")));

        await shell.Find(".branch-switcher select").ChangeAsync(new ChangeEventArgs { Value = harbour.ToString() });

        // Picking a branch writes it straight into the stored session.
        Assert.Equal(harbour, (await SessionAsync(ui)).BranchId);
    }
}
