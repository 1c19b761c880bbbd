/*
 * Signs in against an in-process stub server in two ways. In the web challenge flow, the test
 * opens the challenge page and submits its form as a browser would, and the desktop then polls the
 * challenge status. In the password flow, the login is made online, and that login also stores the
 * user so they can sign in offline later.
 */
using System.Net;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;

namespace ResturantOperatingSystem.Tests;

/// <summary>Sign-in with the web app: challenge, answer on the server's page, poll (stubs/DesktopApi as the server).</summary>
public class SignInTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>Seeded branch "Main Street".</summary>
    private static readonly Guid MainBranch = Guid.Parse("0000000b-0000-4000-8000-000000000001");

    /// <summary>Opens the challenge's page as a browser would and submits its form.</summary>
    private static async Task<HttpStatusCode> AnswerOnWebPageAsync(string webLoginUrl, string challengeCode, string action, string email = "", string password = "")
    {
        // Checks that the page shows the challenge code, takes the challenge id as the text after
        // the first '=' in the query, and posts the form to desktop-login resolved against the
        // page address for the seeded branch.
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(webLoginUrl);
        Assert.Contains(challengeCode, page);
        var challengeId = new Uri(webLoginUrl).Query.Split('=')[1];
        var response = await browser.PostAsync(
            new Uri(new Uri(webLoginUrl), "desktop-login"),
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["challengeId"] = challengeId,
                ["email"] = email,
                ["password"] = password,
                ["branchId"] = MainBranch.ToString(),
                ["action"] = action,
            }));
        return response.StatusCode;
    }

    [Fact]
    public async Task Denied_challenge_reports_denied_and_leaves_the_desktop_signed_out()
    {
        await using var server = await StubServer.StartAsync();
        await using var services = await TestServices.CreateAsync(server.BaseUrl);
        var auth = services.Get<IDesktopAuthService>();
        var challenge = await auth.CreateLoginChallengeAsync("till-1", Ct);

        // Denying still gets a 200 back from the form post.
        Assert.Equal(HttpStatusCode.OK, await AnswerOnWebPageAsync(challenge.WebLoginUrl!, challenge.ChallengeCode!, "deny"));

        // The poll itself succeeds: Denied is its status, and no login is attached.
        var denied = await auth.GetLoginChallengeStatusAsync(challenge.ChallengeId!.Value, challenge.ChallengeSecret!, "till-1", Ct);
        Assert.True(denied.Success, denied.Error);
        Assert.Equal("Denied", denied.Status);
        Assert.Null(denied.ApprovedLogin);
        Assert.False((await auth.GetSessionAsync(Ct)).IsAuthenticated);
    }

    [Fact]
    public async Task Password_login_online_provisions_the_user_for_offline_login()
    {
        await using var server = await StubServer.StartAsync();
        await using var services = await TestServices.CreateAsync(server.BaseUrl);
        var auth = services.Get<IDesktopAuthService>();

        // The server has the owner assigned to two branches.
        Assert.Equal(2, (await auth.GetAssignedBranchesOnlineAsync("owner@demo.local", "owner123", Ct)).Count);
        Assert.False((await auth.LoginOnlineAsync(new("owner@demo.local", "wrong", MainBranch, "till-1"), Ct)).Success);
        var login = await auth.LoginOnlineAsync(new("owner@demo.local", "owner123", MainBranch, "till-1"), Ct);
        Assert.True(login.Success, login.Error);
        Assert.True((await auth.GetSessionAsync(Ct)).IsAuthenticated);

        // After logout the provisioned branch and password remain, so offline login works with the
        // right password and gives the same user id as the online login.
        await auth.LogoutAsync(Ct);
        Assert.False((await auth.GetSessionAsync(Ct)).IsAuthenticated);
        Assert.Equal(MainBranch, Assert.Single(await auth.GetProvisionedBranchesAsync("owner@demo.local", Ct)).BranchId);
        Assert.False(await auth.LoginOfflineAsync("owner@demo.local", "wrong", MainBranch, Ct));
        Assert.True(await auth.LoginOfflineAsync("owner@demo.local", "owner123", MainBranch, Ct));
        Assert.Equal(login.UserId, (await auth.GetSessionAsync(Ct)).UserId);
    }
}
