using System.Net;
using Bunit;
using Microsoft.AspNetCore.Builder;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Components.Pages;

namespace ResturantOperatingSystem.Tests;

/// <summary>The sign-in screen driven by a user, with stubs/DesktopApi in-process as the server.</summary>
public class UiSignInTests
{
    [Fact]
    public async Task Sign_in_with_web_app_shows_the_code_opens_the_page_and_lands_on_the_default_route()
    {
        var server = DesktopApi.DesktopApiServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        await using var stop = server;
        var baseUrl = server.Urls.First().TrimEnd('/') + "/";
        await using var ui = await UiHarness.CreateAsync(signIn: false, apiBaseUrl: baseUrl);
        ui.Navigation.NavigateTo("/auth/signin?returnUrl=%2Forders");
        var page = ui.Render<SignIn>();

        await page.ButtonOf("Sign in with Web App").ClickAsync(new());

        Assert.Contains("Waiting for web approval...", page.Alerts());
        var code = page.Find(".desktop-auth-challenge-code").TextContent.Trim();
        Assert.NotEqual("------", code);
        var open = Assert.Single(ui.Context.JSInterop.Invocations, x => x.Identifier == "open");
        var webLoginUrl = (string)open.Arguments[0]!;
        Assert.StartsWith(baseUrl, webLoginUrl);

        using (var browser = new HttpClient())
        {
            Assert.Contains(code, await browser.GetStringAsync(webLoginUrl));
            var answer = await browser.PostAsync(new Uri(new Uri(webLoginUrl), "desktop-login"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["challengeId"] = new Uri(webLoginUrl).Query.Split('=')[1],
                ["email"] = "manager@demo.local",
                ["password"] = "manager123",
                ["branchId"] = "0000000b-0000-4000-8000-000000000001",
                ["action"] = "approve",
            }));
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        }

        // The page polls every 2 s; on approval it shows its loader and goes to the default route.
        for (var waited = 0; waited < 100 && ui.Navigation.Uri != "http://localhost/"; waited++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("http://localhost/", ui.Navigation.Uri);
        Assert.Contains("Signing you in...", page.Markup);
        Assert.True((await ui.Services.Get<ILocalSessionStore>().GetSessionAsync()).IsAuthenticated);
    }
}
