// Stand-in for the branch server's HTTP surface (part of stubs/DesktopApi): the endpoints the
// desktop's RemoteAuthClient, RemoteMenuClient and RemoteSyncClient call, the web page that approves
// or denies a sign-in challenge, and a health endpoint for the connectivity probe.
using System.Globalization;
using System.Net;
using System.Text;

namespace DesktopApi;

public static class DesktopApiServer
{
    /// <summary>Builds the server; without --urls (or ASPNETCORE_URLS) it listens on http://localhost:5080.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://localhost:5080");
        }

        builder.Services.AddSingleton(_ => Store.LoadSeed());
        var app = builder.Build();

        app.MapGet("/api/desktop/health", () => Results.Ok(new { status = "ok", serverUtc = DateTimeOffset.UtcNow }));

        // ---- auth ---------------------------------------------------------------------------
        app.MapPost("/api/desktop/auth/login", (LoginRequest r, Store s) =>
        {
            var user = s.CheckPassword(r.Email, r.Password);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            if (!s.AssignedBranches(user).Any(x => x.BranchId == r.BranchId))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            return string.IsNullOrWhiteSpace(r.DeviceId) ? Results.BadRequest() : Results.Ok(s.IssueTokens(user, r.BranchId, r.DeviceId));
        });

        app.MapPost("/api/desktop/auth/refresh", (RefreshRequest r, Store s)
            => s.Refresh(r.UserId, r.BranchId, r.DeviceId, r.RefreshToken) is { } login ? Results.Ok(login) : Results.Unauthorized());

        app.MapPost("/api/desktop/auth/branches", (BranchesRequest r, Store s)
            => s.CheckPassword(r.Email, r.Password) is { } user
                ? Results.Ok(s.AssignedBranches(user).Select(x => new { branchId = x.BranchId, branchName = x.BranchName }))
                : Results.Unauthorized());

        app.MapPost("/api/desktop/auth/logout", (LogoutRequest r, Store s)
            => s.Logout(r.UserId, r.DeviceId, r.RefreshToken) ? Results.NoContent() : Results.Unauthorized());

        app.MapPost("/api/desktop/auth/challenges", (ChallengeRequest r, HttpRequest http, Store s) =>
        {
            if (string.IsNullOrWhiteSpace(r.DeviceId))
            {
                return Results.BadRequest();
            }

            var (c, secret) = s.CreateChallenge(r.DeviceId);
            var webLoginUrl = $"{http.Scheme}://{http.Host}{http.PathBase}/desktop-login?challengeId={c.Id}";
            return Results.Ok(new { challengeId = c.Id, challengeCode = c.Code, challengeSecret = secret, webLoginUrl, expiresAtUtc = c.ExpiresAtUtc });
        });

        app.MapGet("/api/desktop/auth/challenges/{challengeId:guid}", (Guid challengeId, string? challengeSecret, string? deviceId, Store s) =>
        {
            if (s.PollChallenge(challengeId, challengeSecret, deviceId) is not { } poll)
            {
                return Results.Text("Sign-in request not found.", statusCode: StatusCodes.Status404NotFound);
            }

            var login = poll.Login;
            return Results.Ok(new
            {
                status = poll.Status, expiresAtUtc = poll.ExpiresAtUtc, userId = login?.UserId, userName = login?.UserName,
                branchId = login?.BranchId, branchName = login?.BranchName, accessToken = login?.AccessToken, refreshToken = login?.RefreshToken,
                accessTokenExpiresAtUtc = login?.AccessTokenExpiresAtUtc, permissions = login?.Permissions, roles = login?.Roles
            });
        });

        // ---- the web sign-in page (the challenge's webLoginUrl) ---------------------------------------
        app.MapGet("/desktop-login", (string? challengeId, Store s) =>
            Guid.TryParse(challengeId, out var id) && s.FindOpenChallenge(id) is { } c
                ? Page(s, c, null)
                : Page(s, null, "This sign-in request is unknown, expired or already answered. Generate a new code in the desktop app.", StatusCodes.Status404NotFound));

        app.MapPost("/desktop-login", async (HttpRequest http, Store s) =>
        {
            if (!http.HasFormContentType)
            {
                return Results.BadRequest();
            }

            var form = await http.ReadFormAsync();
            if (!Guid.TryParse(form["challengeId"], out var id) || s.FindOpenChallenge(id) is not { } c)
            {
                return Page(s, null, "This sign-in request is unknown, expired or already answered. Generate a new code in the desktop app.", StatusCodes.Status404NotFound);
            }

            if (form["action"] == "deny")
            {
                s.Decide(id, null, null);
                return Page(s, null, "Sign-in denied. You can close this page.");
            }

            var email = form["email"].ToString();
            if (s.CheckPassword(email, form["password"]) is not { } user)
            {
                return Page(s, c, "Email or password is incorrect.", StatusCodes.Status401Unauthorized, email);
            }

            if (!Guid.TryParse(form["branchId"], out var branchId) || !s.AssignedBranches(user).Any(x => x.BranchId == branchId))
            {
                return Page(s, c, "You are not assigned to that branch.", StatusCodes.Status403Forbidden, email);
            }

            return s.Decide(id, user, branchId)
                ? Page(s, null, $"Sign-in approved for {user.Name} at {s.Branches[branchId]}. Return to the desktop app; you can close this page.")
                : Page(s, null, "This sign-in request is no longer open.", StatusCodes.Status409Conflict);
        });

        // ---- menu and sync (bearer token) ---------------------------------------------------------
        app.MapGet("/api/menu/categories", (Guid branchId, HttpRequest http, Store s)
            => Bearer(http, s) is not { } grant ? Results.Unauthorized()
                : !s.IsAssigned(grant.UserId, branchId) ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : Results.Ok(s.Menu(branchId).Categories));

        app.MapGet("/api/menu/items", (Guid branchId, HttpRequest http, Store s)
            => Bearer(http, s) is not { } grant ? Results.Unauthorized()
                : !s.IsAssigned(grant.UserId, branchId) ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : Results.Ok(s.Menu(branchId).Items));

        app.MapPost("/api/desktop/sync/push", (PushRequest r, HttpRequest http, Store s)
            => Bearer(http, s) is { } grant ? Results.Ok(new { results = s.Push(grant, r.Operations ?? []) }) : Results.Unauthorized());

        app.MapGet("/api/desktop/sync/pull", (HttpRequest http, Store s) =>
        {
            if (Bearer(http, s) is not { } grant)
            {
                return Results.Unauthorized();
            }

            if (!Guid.TryParse(http.Query["branchId"], out var branchId) || !s.IsAssigned(grant.UserId, branchId))
            {
                return Results.BadRequest(new { code = "BranchMismatch", message = "Branch mismatch: the session is signed in to another branch." });
            }

            DateTimeOffset? since = null;
            var sinceText = http.Query["since"].ToString();
            if (sinceText.Length > 0)
            {
                if (!DateTimeOffset.TryParse(sinceText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return Results.BadRequest(new { code = "CheckpointInvalid", message = "The since checkpoint is not a valid timestamp." });
                }

                since = parsed;
            }

            return Results.Ok(s.Pull(branchId, since));
        });

        return app;
    }

    private static AccessGrant? Bearer(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.FindAccess(header["Bearer ".Length..].Trim()) : null;
    }

    /// <summary>The sign-in page: the challenge's form (email, password, branch; approve or deny), or just a message.</summary>
    private static IResult Page(Store s, Challenge? c, string? message, int status = StatusCodes.Status200OK, string? email = null)
    {
        Func<string?, string?> e = WebUtility.HtmlEncode;
        var html = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>Desktop sign-in</title></head>")
            .Append($"<body style=\"font-family:sans-serif;max-width:30rem;margin:2rem auto\"><h1>{e(s.RestaurantName)}</h1>");
        if (c is not null)
        {
            html.Append($"<p>Desktop sign-in code <strong>{e(c.Code)}</strong> for device <strong>{e(c.DeviceId)}</strong>, valid until {c.ExpiresAtUtc:HH:mm} UTC. Approve only if the desktop shows the same code.</p>")
                .Append("<form method=\"post\" action=\"desktop-login\">")
                .Append($"<input type=\"hidden\" name=\"challengeId\" value=\"{c.Id}\">")
                .Append($"<p><label>Email<br><input name=\"email\" type=\"email\" value=\"{e(email ?? "")}\"></label></p>")
                .Append("<p><label>Password<br><input name=\"password\" type=\"password\"></label></p>")
                .Append("<p><label>Branch<br><select name=\"branchId\">");
            foreach (var (id, name) in s.Branches)
            {
                html.Append($"<option value=\"{id}\">{e(name)}</option>");
            }

            html.Append("</select></label></p><p><button name=\"action\" value=\"approve\">Approve</button> ")
                .Append("<button name=\"action\" value=\"deny\">Deny</button></p></form>");
        }

        if (message is not null)
        {
            html.Append($"<p role=\"status\"><strong>{e(message)}</strong></p>");
        }

        return Results.Content(html.Append("</body></html>").ToString(), "text/html; charset=utf-8", Encoding.UTF8, status);
    }

    private sealed record LoginRequest(string? Email, string? Password, Guid BranchId, string? DeviceId);

    private sealed record RefreshRequest(Guid UserId, Guid BranchId, string? DeviceId, string? RefreshToken);

    private sealed record BranchesRequest(string? Email, string? Password);

    private sealed record LogoutRequest(Guid UserId, string? DeviceId, string? RefreshToken);

    private sealed record ChallengeRequest(string? DeviceId);

    private sealed record PushRequest(List<SyncOperation>? Operations);
}
