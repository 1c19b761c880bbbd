using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Auth;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

public partial class SignIn : IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IDesktopAuthorizationService AuthorizationService { get; set; } = default!;

    [Inject]
    private IDesktopAuthService AuthService { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private bool _busy;
    private string _message = string.Empty;
    /// <summary>
    /// The machine name is sent both when creating the code and on every status check.
    /// </summary>
    private readonly string _deviceId = Environment.MachineName;
    private string _returnUrl = "/";
    private bool _isPolling;
    private bool _showSigningLoader;
    private string _loaderMessage = "Signing you in...";
    private bool _hasChallenge;
    private Guid? _challengeId;
    private string? _challengeCode;
    private string? _challengeSecret;
    private string? _webLoginUrl;
    private DateTimeOffset? _expiresAtUtc;
    private CancellationTokenSource? _pollingCts;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private string _email = string.Empty;
    private string _password = string.Empty;
    private Guid _branchId;
    /// <summary>
    /// Set when the server could not be reached, so the branches come from this machine and the
    /// sign-in is checked against the locally provisioned user.
    /// </summary>
    private bool _offline;
    private IReadOnlyList<DesktopAssignedBranchOption> _branches = [];

    protected override async Task OnInitializedAsync()
    {
        ParseReturnUrl();

        var session = await AuthService.GetSessionAsync();
        if (session.IsAuthenticated)
        {
            await NavigateToDefaultRouteAsync();
        }
    }

    private async Task StartWebSignInAsync()
    {
        _message = string.Empty;

        // An unexpired challenge is reused, and the same login URL is opened again.
        if (!_hasChallenge || IsChallengeExpired())
        {
            await CreateChallengeAsync();

            if (!_hasChallenge)
            {
                return;
            }
        }

        await OpenWebLoginAsync();
    }

    private async Task CreateChallengeAsync()
    {
        try
        {
            // Disables the button only while the code is being created, not while polling.
            _busy = true;

            var result = await AuthService.CreateLoginChallengeAsync(_deviceId);
            if (!result.Success || !result.ChallengeId.HasValue || string.IsNullOrWhiteSpace(result.ChallengeSecret))
            {
                _hasChallenge = false;
                _message = result.Error ?? "Unable to create a sign-in code.";
                return;
            }

            _hasChallenge = true;
            _challengeId = result.ChallengeId.Value;
            _challengeCode = result.ChallengeCode;
            _challengeSecret = result.ChallengeSecret;
            _webLoginUrl = result.WebLoginUrl;
            _expiresAtUtc = result.ExpiresAtUtc;
            _message = "Code generated. Continue in web login to approve this desktop app.";
        }
        catch (Exception ex)
        {
            _hasChallenge = false;
            _message = "Unable to create challenge. " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OpenWebLoginAsync()
    {
        if (string.IsNullOrWhiteSpace(_webLoginUrl))
        {
            _message = "Web login link is unavailable. Generate code again.";
            return;
        }

        try
        {
#if WINDOWS
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(_webLoginUrl);
#else
            // Outside the MAUI app the page runs in a browser, which opens the web login itself.
            await JS.InvokeVoidAsync("open", _webLoginUrl, "_blank");
#endif
            // Polling starts only if the browser launch did not throw.
            StartPolling();
            _message = "Waiting for web approval...";
        }
        catch (Exception ex)
        {
            _message = "Could not launch browser automatically. " + ex.Message;
        }
    }

    private void StartPolling()
    {
        if (!_hasChallenge || !_challengeId.HasValue || string.IsNullOrWhiteSpace(_challengeSecret))
        {
            return;
        }

        // Ends any earlier loop first, so at most one poll runs and a second click restarts
        // polling.
        CancelPolling();

        _pollingCts = new CancellationTokenSource();
        _isPolling = true;
        // The loop runs without being awaited so the click handler can return. It reaches the UI
        // only through InvokeAsync(StateHasChanged).
        _ = PollChallengeAsync(_pollingCts.Token);
    }

    private async Task PollChallengeAsync(CancellationToken cancellationToken)
    {
        // The loop also stops once the challenge id or secret is gone.
        while (!cancellationToken.IsCancellationRequested && _challengeId.HasValue && !string.IsNullOrWhiteSpace(_challengeSecret))
        {
            DesktopLoginChallengeStatusResult status;

            try
            {
                status = await AuthService.GetLoginChallengeStatusAsync(_challengeId.Value, _challengeSecret!, _deviceId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any failure ends polling for good; the user must click again to resume.
                _isPolling = false;
                _message = "Could not verify challenge status. " + ex.Message;
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (!status.Success)
            {
                _isPolling = false;
                _message = status.Error ?? "Challenge polling failed.";
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Approved counts only when ApprovedLogin also succeeded. Otherwise the response is
            // treated as pending and polling continues.
            if (string.Equals(status.Status, "Approved", StringComparison.OrdinalIgnoreCase)
                && status.ApprovedLogin?.Success == true)
            {
                _isPolling = false;
                _showSigningLoader = true;
                _loaderMessage = "Signing you in...";
                await InvokeAsync(StateHasChanged);
                await NavigateToDefaultRouteAsync();
                return;
            }

            if (string.Equals(status.Status, "Expired", StringComparison.OrdinalIgnoreCase))
            {
                _isPolling = false;
                // Clearing the flag makes the next click create a new code instead of reusing this
                // one.
                _hasChallenge = false;
                _message = "Code expired. Generate a new code to continue.";
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (string.Equals(status.Status, "Denied", StringComparison.OrdinalIgnoreCase))
            {
                _isPolling = false;
                _hasChallenge = false;
                _message = "Sign-in was denied. Generate a new code and try again.";
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Keeps the last known expiry when the response carries none.
            _expiresAtUtc = status.ExpiresAtUtc ?? _expiresAtUtc;

            await InvokeAsync(StateHasChanged);
            // Cancelling during this wait throws OperationCanceledException here, outside the try,
            // so the loop ends by exception instead of at the while check.
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    private async Task LoadBranchesAsync()
    {
        _message = string.Empty;
        _branches = [];
        if (!HasCredentials())
        {
            return;
        }

        try
        {
            _busy = true;
            _offline = false;
            try
            {
                _branches = await AuthService.GetAssignedBranchesOnlineAsync(_email, _password, CancellationToken.None);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Without the server, the branches this machine was provisioned with for the email
                // allow an offline sign-in.
                _offline = true;
                var provisioned = await AuthService.GetProvisionedBranchesAsync(_email, CancellationToken.None);
                _branches = provisioned.Select(x => new DesktopAssignedBranchOption(x.BranchId, x.BranchName)).ToList();
            }

            if (_branches.Count == 0)
            {
                _message = "No branch was found for this email and password.";
                return;
            }

            _branchId = _branches[0].BranchId;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SignInWithPasswordAsync()
    {
        _message = string.Empty;
        if (!HasCredentials())
        {
            return;
        }

        try
        {
            _busy = true;
            if (!_offline)
            {
                try
                {
                    var result = await AuthService.LoginOnlineAsync(new DesktopLoginRequest(_email, _password, _branchId, _deviceId), CancellationToken.None);
                    if (!result.Success)
                    {
                        _message = result.Error ?? "Sign-in failed.";
                        return;
                    }

                    await NavigateToDefaultRouteAsync();
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    _offline = true;
                }
            }

            if (!await AuthService.LoginOfflineAsync(_email, _password, _branchId, CancellationToken.None))
            {
                _message = "Offline sign-in failed. Check your email and password; offline sign-in works only at a branch you signed in to online on this device.";
                return;
            }

            await NavigateToDefaultRouteAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shows the message and returns false when the email or password is empty.
    /// </summary>
    private bool HasCredentials()
    {
        if (string.IsNullOrWhiteSpace(_email) || string.IsNullOrWhiteSpace(_password))
        {
            _message = "Enter your email and password.";
            return false;
        }

        return true;
    }

    private async Task NavigateToDefaultRouteAsync()
    {
        var snapshot = await AuthorizationService.GetSnapshotAsync();
        // A default route from the snapshot wins; returnUrl is used only when it is blank.
        var target = snapshot.DefaultRoute;
        if (string.IsNullOrWhiteSpace(target))
        {
            target = string.IsNullOrWhiteSpace(_returnUrl) ? "/" : _returnUrl;
        }

        await Task.Delay(120);
        Navigation.NavigateTo(target, false);
    }

    private void ParseReturnUrl()
    {
        var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
        if (string.IsNullOrWhiteSpace(uri.Query))
        {
            return;
        }

        var query = uri.Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A count of 2 keeps any later '=' in the value, so "returnUrl=/a=b" gives "/a=b".
            // Pairs without '=' are skipped.
            var kv = pair.Split('=', 2, StringSplitOptions.None);
            if (kv.Length != 2)
            {
                continue;
            }

            var key = Uri.UnescapeDataString(kv[0]);
            var value = Uri.UnescapeDataString(kv[1]);
            if (!string.Equals(key, "returnUrl", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The first returnUrl key wins. An empty value keeps the default "/".
            if (!string.IsNullOrWhiteSpace(value))
            {
                _returnUrl = value;
            }

            return;
        }
    }

    private bool IsChallengeExpired()
    {
        // With no known expiry, the challenge counts as not expired.
        return _expiresAtUtc.HasValue
            && _expiresAtUtc.Value <= DateTimeOffset.UtcNow;
    }

    private void CancelPolling()
    {
        if (_pollingCts is null)
        {
            return;
        }

        // Disposal and the reset still happen even if Cancel throws.
        try
        {
            _pollingCts.Cancel();
        }
        finally
        {
            _pollingCts.Dispose();
            _pollingCts = null;
            _isPolling = false;
        }
    }

    public void Dispose()
    {
        CancelPolling();
    }
}
