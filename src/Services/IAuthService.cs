namespace SheetExplorer.Services;

/// <summary>The signed-in account's OAuth tokens: sign-in, sign-out and a valid access token for each call.</summary>
public interface IAuthService
{
    /// <summary>True while tokens are held, including tokens kept from an earlier start.</summary>
    bool IsSignedIn { get; }

    /// <summary>Runs the sign-in in the login browser; throws OperationCanceledException when the user cancels.</summary>
    Task SignInAsync(System.Windows.Window? owner);

    Task SignOutAsync();

    /// <summary>The cached access token, refreshed first when it is close to expiry.</summary>
    Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>Shows the authorize page and hands the redirect carrying the code to afterRedirect.</summary>
public interface ILoginBrowser
{
    Task CaptureAuthorizationRedirectAsync(
        string authorizeUrl,
        string redirectUri,
        System.Windows.Window? owner,
        Func<Uri, CancellationToken, Task>? afterRedirect,
        CancellationToken cancellationToken = default);
}
