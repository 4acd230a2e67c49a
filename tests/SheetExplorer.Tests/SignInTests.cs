/*
 * Runs sign-in against the StandIn service, which issues and checks tokens and counts refresh
 * grants in its Store. SignInThroughAsync takes a delegate that opens the login page and hands the
 * redirect back through the callback it receives. This lets tests refuse, tamper with or skip that
 * step. AccessTokenLifetime and ClientSecret live on the shared Store, and tests change them
 * mid-run.
 */
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

public class SignInTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Signing_in_ends_with_a_token_the_service_accepts()
    {
        var auth = await standIn.SignedInAsync();

        Assert.True(auth.IsSignedIn);
        Assert.True(await standIn.AcceptsAsync(await auth.GetValidAccessTokenAsync()));
    }

    [Fact]
    public async Task A_refused_or_foreign_redirect_is_not_exchanged()
    {
        var refused = standIn.NewAuth(standIn.Settings(clientId: "someone-else"));
        // The service refuses the unknown client, and its "invalid_client" code surfaces in the
        // error message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refused.SignInThroughAsync(StandIn.OpenLoginPage));
        Assert.Contains("invalid_client", error.Message);

        var foreign = standIn.NewAuth();
        // The wrapper edits "state=" in the redirect before passing it on, so the returned state
        // no longer matches the one that was sent.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => foreign.SignInThroughAsync(
            (url, redirect, after) => StandIn.OpenLoginPage(url, redirect,
                (uri, ct) => after(new Uri(uri.ToString().Replace("state=", "state=x")), ct))));
        Assert.Contains("does not belong to this sign-in", mismatch.Message);

        Assert.False(refused.IsSignedIn || foreign.IsSignedIn);
    }

    [Fact]
    public async Task A_token_near_expiry_is_refreshed_once_for_parallel_callers()
    {
        // A 30-second token counts as near expiry. The lifetime is raised afterwards so that the
        // refreshed token is long-lived.
        standIn.Store.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        var auth = await standIn.SignedInAsync();
        var first = await auth.GetValidAccessTokenAsync();
        // Counted after the first call, so only refreshes made by the parallel callers are
        // measured.
        var refreshesBefore = standIn.Store.RefreshGrants;
        standIn.Store.AccessTokenLifetime = TimeSpan.FromHours(1);

        var tokens = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => auth.GetValidAccessTokenAsync())));

        // Eight concurrent callers cause exactly one refresh grant, and all of them get the same
        // new token.
        Assert.Equal(refreshesBefore + 1, standIn.Store.RefreshGrants);
        Assert.Single(tokens.Distinct());
        Assert.NotEqual(first, tokens[0]);
        Assert.True(await standIn.AcceptsAsync(tokens[0]));
    }

    [Fact]
    public async Task A_refresh_the_service_refuses_ends_the_sign_in()
    {
        standIn.Store.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        var auth = await standIn.SignedInAsync();
        standIn.Store.AccessTokenLifetime = TimeSpan.FromHours(1);
        var secret = standIn.Store.ClientSecret;
        // With the secret changed, the service refuses the refresh; the finally block restores the
        // secret for other tests.
        standIn.Store.ClientSecret = "changed";
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.GetValidAccessTokenAsync());
            Assert.Contains("Sign in again", ex.Message);
            Assert.False(auth.IsSignedIn);
        }
        finally
        {
            standIn.Store.ClientSecret = secret;
        }
    }

    [Fact]
    public async Task Signing_out_forgets_the_tokens()
    {
        var auth = await standIn.SignedInAsync();

        await auth.SignOutAsync();

        Assert.False(auth.IsSignedIn);
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.GetValidAccessTokenAsync());
    }

    [Fact]
    public async Task Placeholder_settings_give_a_readable_error_before_any_browser_opens()
    {
        var settings = standIn.Settings(clientId: "YOUR_CLIENT_ID");
        var opened = false;

        // The delegate records whether a browser would have opened; the placeholder client id must
        // fail before the delegate is called.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => standIn.NewAuth(settings)
            .SignInThroughAsync((_, _, _) => { opened = true; return Task.CompletedTask; }));

        Assert.Contains("appsettings.json", ex.Message);
        Assert.False(opened);
    }
}
