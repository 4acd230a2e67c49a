/*
 * Runs OAuth authorization-code sign-in and keeps the resulting tokens, DPAPI-protected for the
 * current user, in credentials.dat. The constructor reads that file, so IsSignedIn can be true
 * straight after start. SignInAsync builds the authorize URL with a fresh random state; the login
 * browser calls back with the redirect, and ExchangeCodeAsync checks that state before trading the
 * code for tokens. GetValidAccessTokenAsync hands out the cached access token or refreshes it
 * under a one-slot gate, and a failed refresh signs out. _tokens is replaced whole rather than
 * changed, which lets the refresh path spot another caller's refresh by reference.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// OAuth 2.0 authorization-code sign-in against the service, with the tokens kept DPAPI-protected
/// in credentials.dat so a later start is already signed in. Where DPAPI is unavailable the
/// failure is logged and the sign-in lives in memory only.
/// </summary>
public sealed class SmartsheetAuthService : IAuthService
{
    /// <summary>A token this close to its expiry is refreshed before use.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    /// <summary>
    /// In the per-user folder beside the log; SignOutAsync deletes it.
    /// </summary>
    private static readonly string CredentialsPath = Path.Combine(CrashLog.FolderPath, "credentials.dat");

    private readonly SmartsheetSettings _settings;
    private readonly ILoginBrowser _browser;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Null means signed out; each sign-in or refresh swaps in a new immutable record.
    /// </summary>
    private Tokens? _tokens;

    public SmartsheetAuthService(SmartsheetSettings settings, ILoginBrowser browser, HttpClient http)
    {
        _settings = settings;
        _browser = browser;
        _http = http;
        _tokens = ReadStoredTokens();
    }

    public bool IsSignedIn => _tokens is not null;

    public Task SignInAsync(System.Windows.Window? owner) =>
        SignInThroughAsync((authorizeUrl, redirectUri, afterRedirect) =>
            _browser.CaptureAuthorizationRedirectAsync(authorizeUrl, redirectUri, owner, afterRedirect));

    /// <summary>
    /// The sign-in itself, with the login page behind a delegate so that nothing here names a WPF
    /// type: openLoginPage shows the authorize URL and calls afterRedirect with the redirect.
    /// </summary>
    internal async Task SignInThroughAsync(Func<string, string, Func<Uri, CancellationToken, Task>, Task> openLoginPage)
    {
        // Throws before any browser is shown, so a missing configuration never opens the login
        // page.
        if (!_settings.IsConfigured)
            throw new InvalidOperationException(
                "Sign-in is not set up: enter the app's ClientId and ClientSecret in the Smartsheet section of appsettings.json beside the program.");

        // A fresh state per attempt ties the redirect to this request.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The state is 16 random bytes as 32 hex characters and needs no escaping; the configured
        // values are escaped because they can hold reserved characters.
        var authorizeUrl = _settings.AuthorizeUrl
            + "?response_type=code"
            + "&client_id=" + Uri.EscapeDataString(_settings.ClientId)
            + "&scope=" + Uri.EscapeDataString(_settings.Scopes)
            + "&redirect_uri=" + Uri.EscapeDataString(_settings.RedirectUri)
            + "&state=" + state;

        // The callback captures this attempt's state, so a redirect carrying any other state fails
        // in ExchangeCodeAsync.
        await openLoginPage(authorizeUrl, _settings.RedirectUri, (redirect, ct) => ExchangeCodeAsync(redirect, state, ct));
    }

    public Task SignOutAsync()
    {
        // Memory is cleared before the file, so the sign-out holds for this run even when the
        // delete fails.
        _tokens = null;
        try
        {
            if (File.Exists(CredentialsPath))
                File.Delete(CredentialsPath);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }

        return Task.CompletedTask;
    }

    public async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = _tokens ?? throw new InvalidOperationException("Not signed in. Sign in again.");
        // A token with 90 seconds left is returned as it is; one with 30 seconds left is inside
        // the one-minute margin and is refreshed.
        if (tokens.ExpiresAt - RefreshMargin > DateTimeOffset.UtcNow)
            return tokens.AccessToken;

        // One refresh serves every caller that found the token near expiry at the same time.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var current = _tokens ?? throw new InvalidOperationException("Not signed in. Sign in again.");
            // A different object in _tokens means another caller refreshed or signed in while this
            // one waited, so its token is used without a second request.
            if (!ReferenceEquals(current, tokens) || current.ExpiresAt - RefreshMargin > DateTimeOffset.UtcNow)
                return current.AccessToken;

            Tokens refreshed;
            try
            {
                // The current refresh token is passed along as the fallback in case the answer
                // carries no new one.
                refreshed = await RequestTokensAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = current.RefreshToken,
                    ["client_id"] = _settings.ClientId,
                    ["client_secret"] = _settings.ClientSecret,
                }, current.RefreshToken, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation passes through unchanged and keeps the sign-in; any other failure
                // signs out, so IsSignedIn turns false before the exception reaches the caller.
                CrashLog.Write(ex);
                await SignOutAsync();
                throw new InvalidOperationException("Your sign-in has expired. Sign in again.", ex);
            }

            Keep(refreshed);
            return refreshed.AccessToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task ExchangeCodeAsync(Uri redirect, string state, CancellationToken cancellationToken)
    {
        // Checked in order: a refusal from the service, then the state match, then the presence of
        // a code.
        var query = HttpUtility.ParseQueryString(redirect.Query);
        if (!string.IsNullOrWhiteSpace(query["error"]))
            throw new InvalidOperationException($"Sign-in was refused ({query["error"]}).");
        if (!string.Equals(query["state"], state, StringComparison.Ordinal))
            throw new InvalidOperationException("The sign-in answer does not belong to this sign-in. Try again.");
        var code = query["code"];
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("The sign-in answer carried no authorization code.");

        // No fallback refresh token here, so an answer without one stores an empty refresh token.
        Keep(await RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["client_id"] = _settings.ClientId,
            ["client_secret"] = _settings.ClientSecret,
        }, refreshToken: null, cancellationToken));
    }

    /// <summary>A refresh answer without a new refresh token keeps the old one.</summary>
    private async Task<Tokens> RequestTokensAsync(
        Dictionary<string, string> form,
        string? refreshToken,
        CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(_settings.TokenUrl, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = ParseOrNull(body);
        var root = doc?.RootElement;
        // Fails on a non-success status, a body that is not a JSON object, or a missing or empty
        // access_token; the message comes from the first of message, error_description and error.
        if (!response.IsSuccessStatusCode || root is not { ValueKind: JsonValueKind.Object } json
            || ReadString(json, "access_token") is not { Length: > 0 } accessToken)
        {
            var message = root is { ValueKind: JsonValueKind.Object } error
                ? ReadString(error, "message") ?? ReadString(error, "error_description") ?? ReadString(error, "error")
                : null;
            throw new InvalidOperationException($"Token request failed ({(int)response.StatusCode}): {message ?? "no details"}");
        }

        // A missing or non-integer expires_in gives zero, so the token counts as expired at once
        // and the next GetValidAccessTokenAsync refreshes it.
        var seconds = json.TryGetProperty("expires_in", out var e) && e.TryGetInt64(out var s) ? s : 0;
        return new Tokens(
            accessToken,
            ReadString(json, "refresh_token") ?? refreshToken ?? string.Empty,
            DateTimeOffset.UtcNow.AddSeconds(seconds));
    }

    private void Keep(Tokens tokens)
    {
        // Memory is updated first, so a failed write still leaves this run signed in.
        _tokens = tokens;
        try
        {
            Directory.CreateDirectory(CrashLog.FolderPath);
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(tokens));
            File.WriteAllBytes(CredentialsPath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            CrashLog.Write("Sign-in kept in memory only: " + ex.Message);
        }
    }

    private static Tokens? ReadStoredTokens()
    {
        try
        {
            if (!File.Exists(CredentialsPath))
                return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(CredentialsPath), null, DataProtectionScope.CurrentUser);
            var tokens = JsonSerializer.Deserialize<Tokens>(Encoding.UTF8.GetString(plain));
            // A stored record with an empty access token counts as no stored sign-in.
            return string.IsNullOrEmpty(tokens?.AccessToken) ? null : tokens;
        }
        catch (Exception ex)
        {
            // A file that cannot be decrypted or parsed is logged and the app starts signed out.
            CrashLog.Write("Stored sign-in not read: " + ex.Message);
            return null;
        }
    }

    private static JsonDocument? ParseOrNull(string body)
    {
        try
        {
            // Returning null for a non-JSON body lets RequestTokensAsync still report the status
            // code.
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Serialised by property name into credentials.dat and read back by ReadStoredTokens.
    /// </summary>
    private sealed record Tokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);
}
