using SheetExplorer.Models;
using SheetExplorer.Services;
using SmartsheetApi;

namespace SheetExplorer.Tests;

/// <summary>The stand-in Smartsheet API on 127.0.0.1 and a free port, one per test class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;

    public Store Store => Server.Store;

    public HttpClient Http { get; } = new();

    public async Task InitializeAsync() => Server = await StandInServer.StartAsync();

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Server.DisposeAsync();
    }

    /// <summary>The program's settings pointed at the stand-in, as README tells a user to set them.</summary>
    public SmartsheetSettings Settings(string? clientId = null) => new()
    {
        ClientId = clientId ?? Store.ClientId,
        ClientSecret = Store.ClientSecret,
        AuthorizeUrl = Server.BaseUrl + "/b/authorize",
        TokenUrl = Server.BaseUrl + "/2.0/token",
        ApiBaseUrl = Server.BaseUrl + "/2.0",
    };

    /// <summary>
    /// The login browser's part, as WebView2 plays it: open the authorize page and hand the
    /// redirect it answers with to afterRedirect, without following it.
    /// </summary>
    public static async Task OpenLoginPage(string authorizeUrl, string redirectUri, Func<Uri, CancellationToken, Task> afterRedirect)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(authorizeUrl);
        await afterRedirect(response.Headers.Location!, CancellationToken.None);
    }

    /// <summary>The auth service as App builds it; the login page is played by OpenLoginPage, so no WPF browser is needed.</summary>
    public SmartsheetAuthService NewAuth(SmartsheetSettings? settings = null) => new(settings ?? Settings(), null!, Http);

    public async Task<SmartsheetAuthService> SignedInAsync()
    {
        var auth = NewAuth();
        await auth.SignInThroughAsync(OpenLoginPage);
        return auth;
    }

    public async Task<SmartsheetApiClient> ClientAsync() => new(Http, await SignedInAsync(), Settings());

    /// <summary>Whether the stand-in accepts the token for an API call.</summary>
    public async Task<bool> AcceptsAsync(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Server.BaseUrl + "/2.0/users/me");
        request.Headers.Authorization = new("Bearer", token);
        using var response = await Http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }
}
