/*
 * Runs the SignIn page against StubServer, which runs in the test process, or against an
 * unreachable address, and checks the stored session each path produces. In the web flow the page
 * shows a challenge code and opens the login page through JS interop. The test then approves the
 * challenge by posting to the stub as a browser would, while the page polls. The password flow
 * loads the user's branches and signs in at the chosen one, which is then provisioned locally.
 * Without the server, a locally provisioned user can still sign in with the saved password.
 */
using System.Net;
using Bunit;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Components.Pages;

namespace ResturantOperatingSystem.Tests;

/// <summary>The sign-in screen driven by a user, with stubs/DesktopApi in-process as the server.</summary>
public class UiSignInTests
{
    [Fact]
    public async Task Sign_in_with_web_app_shows_the_code_opens_the_page_and_lands_on_the_default_route()
    {
        // await using disposes in reverse order, so the harness goes first and the server outlives
        // the page's polling.
        await using var server = await StubServer.StartAsync();
        var baseUrl = server.BaseUrl;
        await using var ui = await UiHarness.CreateAsync(signIn: false, apiBaseUrl: baseUrl);
        // Although returnUrl asks for /orders, the test expects to land on the root address after
        // approval.
        ui.Navigation.NavigateTo("/auth/signin?returnUrl=%2Forders");
        var page = ui.Render<SignIn>();

        await page.ButtonOf("Sign in with Web App").ClickAsync(new());

        Assert.Contains("Waiting for web approval...", page.Alerts());
        var code = page.Find(".desktop-auth-challenge-code").TextContent.Trim();
        // A real challenge code must have replaced the six-dash text.
        Assert.NotEqual("------", code);
        // Exactly one JS open call is expected, and its first argument is the web login URL.
        var open = Assert.Single(ui.Context.JSInterop.Invocations, x => x.Identifier == "open");
        var webLoginUrl = (string)open.Arguments[0]!;
        Assert.StartsWith(baseUrl, webLoginUrl);

        using (var browser = new HttpClient())
        {
            // The login page served at that URL must show the same code the desktop displays.
            Assert.Contains(code, await browser.GetStringAsync(webLoginUrl));
            // Resolving desktop-login against the login URL replaces its last path segment, and
            // challengeId is the text after the first '=' in the URL's query.
            var answer = await browser.PostAsync(new Uri(new Uri(webLoginUrl), "desktop-login"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["challengeId"] = new Uri(webLoginUrl).Query.Split('=')[1],
                ["email"] = "manager@demo.local",
                ["password"] = "manager123",
                ["branchId"] = "0000000b-0000-4000-8000-000000000001",
                ["action"] = "approve",
            }));
            // A 200 status means the stub accepted the approval; the desktop learns of it only
            // through its polling.
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        }

        // The page polls every 2 s; on approval it shows its loader and goes to the default route.
        for (var waited = 0; waited < 100 && ui.Navigation.Uri != "http://localhost/"; waited++)
        {
            // The loop waits at most 100 × 100 ms = 10 s and stops as soon as navigation reaches
            // the root.
            await Task.Delay(100);
        }

        Assert.Equal("http://localhost/", ui.Navigation.Uri);
        // The loader text is still in the page's markup after navigation.
        Assert.Contains("Signing you in...", page.Markup);
        var session = await ui.Services.Get<ILocalSessionStore>().GetSessionAsync();
        Assert.True(session.IsAuthenticated);
        // The session takes the branch id posted with the approval and the role the stub grants.
        Assert.Equal(Guid.Parse("0000000b-0000-4000-8000-000000000001"), session.BranchId);
        Assert.Contains("BranchManager", session.Roles);
    }

    [Fact]
    public async Task Password_sign_in_loads_the_branches_and_signs_in_at_the_chosen_one()
    {
        await using var server = await StubServer.StartAsync();
        await using var ui = await UiHarness.CreateAsync(signIn: false, apiBaseUrl: server.BaseUrl);
        var page = ui.Render<SignIn>();

        page.Field("Email").Change("owner@demo.local");
        page.Field("Password").Change("owner123");
        await page.ButtonOf("Load Branches").ClickAsync(new());
        // Options are keyed by their text so a branch's id can be picked by name.
        var branches = page.FindAll("#signInBranch option").ToDictionary(x => x.TextContent, x => x.GetAttribute("value"));
        // The stub offers exactly these two branches, in this order.
        Assert.Equal(["Main Street", "Airport Road"], branches.Keys);
        page.Field("Branch").Change(branches["Airport Road"]);
        await page.ButtonOf("Sign in").ClickAsync(new());

        Assert.Equal("http://localhost/", ui.Navigation.Uri);
        var session = await ui.Services.Get<ILocalSessionStore>().GetSessionAsync();
        Assert.Equal(Guid.Parse(branches["Airport Road"]!), session.BranchId);
        // Only the branch signed in at is provisioned for that email, not every branch that was
        // listed.
        var provisioned = await ui.Services.Get<IDesktopAuthService>().GetProvisionedBranchesAsync("owner@demo.local", CancellationToken.None);
        Assert.Equal("Airport Road", Assert.Single(provisioned).BranchName);
    }

    [Fact]
    public async Task Without_the_server_the_password_signs_in_offline_at_a_provisioned_branch()
    {
        // The unreachable URL makes the page take its offline path.
        await using var ui = await UiHarness.CreateAsync(signIn: false, apiBaseUrl: StubServer.UnreachableServerUrl());
        // Provisions a local user with a saved password, no permissions and the Owner role at the
        // harness branch.
        await ui.Services.Get<ILocalSessionStore>().SaveProvisionedUserAsync(
            Guid.NewGuid(), "owner@demo.local", "Olivia Owner", "owner123", ui.BranchId, "Main Street",
            new HashSet<string>(), new HashSet<string> { "Owner" }, CancellationToken.None);
        var page = ui.Render<SignIn>();

        page.Field("Email").Change("owner@demo.local");
        await page.ButtonOf("Load Branches").ClickAsync(new());
        // An email without a password is refused before any branch lookup.
        Assert.Equal("Enter your email and password.", page.Alerts());

        page.Field("Password").Change("wrong");
        await page.ButtonOf("Load Branches").ClickAsync(new());
        // Offline, a wrong password still lists the provisioned branch; the password is only
        // checked on Sign in.
        Assert.Equal("Main Street", page.Find("#signInBranch option").TextContent);
        await page.ButtonOf("Sign in").ClickAsync(new());
        // StartsWith allows for text after this prefix in the alert.
        Assert.StartsWith("Offline sign-in failed.", page.Alerts());

        page.Field("Password").Change("owner123");
        await page.ButtonOf("Sign in").ClickAsync(new());
        // With the saved password the user signs in offline, at the provisioned branch.
        Assert.Equal("http://localhost/", ui.Navigation.Uri);
        Assert.Equal(ui.BranchId, (await ui.Services.Get<ILocalSessionStore>().GetSessionAsync()).BranchId);
    }
}
