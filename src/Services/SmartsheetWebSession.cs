/*
 * Keeps a signed-in Smartsheet web session alive in a hidden WebView2 "keeper" browser and lets
 * the rest of the app reuse it. Configure supplies an access-token source. EnsureWarmedAsync
 * builds the keeper through EnsureKeeperAsync. RefreshKeeperSessionAsync then loads the home page
 * first with the profile's own cookies and then with cookies restored from SmartsheetCookieStore,
 * and it drives an injected auto-login script whenever the login page shows. Static fields such as
 * _sessionReady, the keeper references and the hooked-core sets are shared by every method, and
 * Reset clears them together. A dispatcher timer repeats the home-page check, and
 * TryFetchInSessionAsync runs requests inside the keeper page so they carry its cookies.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SheetExplorer.Services;

public static class SmartsheetWebSession
{
    /// <summary>
    /// Page loaded to test the session: if it shows the login UI, the session counts as signed out.
    /// </summary>
    public const string HomeUrl = "https://app.smartsheet.com/b/home";
    /// <summary>
    /// Lets only one caller build the keeper browser at a time.
    /// </summary>
    private static readonly SemaphoreSlim SessionGate = new(1, 1);
    /// <summary>
    /// Guards _warmTask, so concurrent EnsureWarmedAsync calls share one pending warm-up instead of
    /// each starting its own.
    /// </summary>
    private static readonly object WarmLock = new();
    private static Task<bool>? _warmTask;
    /// <summary>
    /// _keeperWindow is set only when no MainWindow parks the browser. DisposeKeeper releases both
    /// fields on the UI thread.
    /// </summary>
    private static Window? _keeperWindow;
    private static WebView2? _keeperBrowser;
    /// <summary>
    /// Set true once a page check finds no login UI and cookies were captured. Reset and any
    /// session attempt that ends on the login page set it false.
    /// </summary>
    private static bool _sessionReady;
    /// <summary>
    /// Token source set by Configure; while it is null, AttachAccessTokenAsync attaches nothing.
    /// </summary>
    private static Func<CancellationToken, Task<string>>? _getAccessToken;
    private static Func<Task<bool>>? _refreshInteractive;
    /// <summary>
    /// Last token fetched, read by OnAccessTokenRequested for every hooked core. Each
    /// AttachAccessTokenAsync call replaces it.
    /// </summary>
    private static string? _accessToken;
    /// <summary>
    /// Hash codes of cores that already carry the request hook or the document-created login
    /// script, so each is added once per core until Reset clears the sets.
    /// </summary>
    private static readonly HashSet<int> TokenHookedCores = new();
    private static readonly HashSet<int> AutoLoginHookedCores = new();
    /// <summary>
    /// _cookieKeepAliveHost remembers the last window given, so later restarts use its dispatcher.
    /// _cookieKeepAliveRunning stops a tick from overlapping one still in progress.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _cookieKeepAliveTimer;
    private static Window? _cookieKeepAliveHost;
    private static bool _cookieKeepAliveRunning;

    /// <summary>
    /// Calling again replaces both callbacks; the new token source is used at the next
    /// AttachAccessTokenAsync.
    /// </summary>
    public static void Configure(
        Func<CancellationToken, Task<string>> getAccessToken,
        Func<Task<bool>> refreshInteractive)
    {
        _getAccessToken = getAccessToken;
        _refreshInteractive = refreshInteractive;
    }

    /// <summary>
    /// Runs a page script that returns 'login' when the text or URL looks like a sign-in page. That
    /// means welcome text with sign-up hints, an email input next to Continue or Sign in text, or a
    /// login host or a /login or /signin path. Only the first 4000 characters of body text are
    /// checked.
    /// </summary>
    public static async Task<bool> IsLoginUiAsync(CoreWebView2 core)
    {
        try
        {
            const string script = """
(() => {
  const text = ((document.body && (document.body.innerText || document.body.textContent)) || '').slice(0, 4000);
  if (/Welcome to Smartsheet/i.test(text) && /Work email|Don't have an account|Create one/i.test(text)) return 'login';
  const email = document.querySelector('input[type="email"], input[name="email"], input[autocomplete="username"], input[autocomplete="email"]');
  if (email && /Continue/i.test(text) && /smartsheet/i.test(text)) return 'login';
  if (/Sign in|Log in/i.test(text) && email) return 'login';
  const path = (location.pathname || '').toLowerCase();
  const host = (location.hostname || '').toLowerCase();
  if (host.includes('login.smartsheet') || path.includes('/login') || path.includes('/signin')) return 'login';
  return 'ok';
})();
""";
            var json = await core.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns its result as JSON, so the string arrives wrapped in
            // quotes, e.g. "login" with quotes, which are trimmed before comparing.
            return json.Trim().Trim('"').Equals("login", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any script failure counts as not-login, so callers then treat the page as signed in.
            return false;
        }
    }

    /// <summary>
    /// Prefills email on Smartsheet's two-step login (continue → password).
    /// </summary>
    public static string BuildPrefillEmailScript(string email)
    {
        // Returns exactly the auto-login script, including its button clicks and password submit.
        return BuildAutoLoginScript(email);
    }

    /// <summary>
    /// Builds a self-running script with the email embedded. It sets the email through the native
    /// input value setter and fires input and change events, then clicks a button whose text
    /// matches. The password is submitted only when its field already holds a value, e.g. one
    /// filled by the autofill that ApplyBrowserSettings turns on.
    /// </summary>
    public static string BuildAutoLoginScript(string email)
    {
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // doubled again; e.g. input a"b appears in the script as a\"b inside the double-quoted
        // literal.
        var escaped = email.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        // The MutationObserver reruns the fill-and-click on each DOM change, because the two-step
        // login renders the password step later. It stops after 20 seconds so it does not click
        // buttons forever. Continue or Next is clicked for the email step only where an email
        // field is on the page.
        return $$"""
(() => {
  const email = "{{escaped}}";
  const textOf = (el) => ((el.innerText || el.textContent || el.value || '') + '').replace(/\s+/g,' ').trim();
  const setValue = (input, value) => {
    const setter = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value')?.set;
    if (setter) setter.call(input, value); else input.value = value;
    input.dispatchEvent(new Event('input', { bubbles: true }));
    input.dispatchEvent(new Event('change', { bubbles: true }));
  };
  const clickNamed = (names) => {
    const btn = Array.from(document.querySelectorAll('button, input[type="submit"], [role="button"], a'))
      .find(el => names.test(textOf(el)) && textOf(el).length < 80);
    if (!btn) return false;
    btn.click();
    return true;
  };
  const fillEmail = () => {
    const input = document.querySelector('input[type="email"], input[name="email"], input[autocomplete="username"], input[autocomplete="email"]');
    if (input) setValue(input, email);
    return clickNamed(/sign in with email and password/i)
      || clickNamed(/sign in with email/i)
      || (!!input && clickNamed(/^(continue|next)$/i));
  };
  const submitPassword = () => {
    const pw = document.querySelector('input[type="password"]');
    if (!pw) return false;
    if (!pw.value) return false;
    return clickNamed(/^(sign in|log in|continue|next)$/i);
  };
  const run = () => { fillEmail(); submitPassword(); };
  run();
  const obs = new MutationObserver(run);
  obs.observe(document.documentElement, { childList: true, subtree: true });
  setTimeout(() => obs.disconnect(), 20000);
})();
""";
    }

    /// <summary>
    /// Applied to each core used here (keeper, captured and tab browsers), so saved passwords can
    /// fill the field that the login script's password step checks.
    /// </summary>
    public static void ApplyBrowserSettings(CoreWebView2 core)
    {
        // Let Edge offer to save the Smartsheet password after a successful login.
        core.Settings.IsPasswordAutosaveEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = true;
    }

    /// <summary>
    /// Takes over a session from a browser the user signed in with: loads home, then polls up to 10
    /// times at 500 ms (about 5 s) for the login page to go away. It then stores the cookies and
    /// records the outcome in _sessionReady.
    /// </summary>
    public static async Task CaptureFromCoreAsync(CoreWebView2 core)
    {
        try
        {
            ApplyBrowserSettings(core);
            await NavigateAndWaitAsync(core, HomeUrl, TimeSpan.FromSeconds(25));
            for (var i = 0; i < 10; i++)
            {
                await Task.Delay(500);
                if (!await IsLoginUiAsync(core))
                    break;
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }

        // Runs even when navigation threw, so cookies are captured either way; the check after it
        // decides the flag.
        await SmartsheetCookieStore.CaptureAsync(core);
        _sessionReady = !await IsLoginUiAsync(core);
        CrashLog.Write($"CaptureFromCoreAsync done sessionReady={_sessionReady} source={core.Source}");
    }

    /// <summary>
    /// Drops the warm task so the next EnsureWarmedAsync starts fresh, stops the timer, forgets the
    /// token and the hooked cores, and disposes the keeper. The Configure callbacks and
    /// _cookieKeepAliveHost are kept.
    /// </summary>
    public static void Reset()
    {
        lock (WarmLock)
            _warmTask = null;

        StopCookieKeepAlive();
        _sessionReady = false;
        _accessToken = null;
        TokenHookedCores.Clear();
        AutoLoginHookedCores.Clear();
        try
        {
            // The keeper's own dispatcher is preferred because WPF objects belong to their thread.
            // With no dispatcher at all, the references are just dropped.
            var dispatcher = _keeperWindow?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                _keeperBrowser = null;
                _keeperWindow = null;
                return;
            }

            // Invoke blocks until DisposeKeeper has run, so the fields are null when Reset
            // returns.
            if (dispatcher.CheckAccess())
                DisposeKeeper();
            else
                dispatcher.Invoke(DisposeKeeper);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            _keeperBrowser = null;
            _keeperWindow = null;
        }
    }

    /// <summary>
    /// Must run on the UI thread. Errors from Dispose or Close are swallowed, so both fields are
    /// always cleared.
    /// </summary>
    private static void DisposeKeeper()
    {
        try { _keeperBrowser?.Dispose(); } catch { }
        _keeperBrowser = null;
        try { _keeperWindow?.Close(); } catch { }
        _keeperWindow = null;
    }

    /// <summary>
    /// Starts warm-up without awaiting it (WarmCoreAsync logs its own failures) and binds the
    /// keep-alive timer to host's dispatcher.
    /// </summary>
    public static void WarmInBackground(Window host)
    {
        _ = EnsureWarmedAsync(host);
        RestartCookieKeepAlive(host);
    }

    /// <summary>
    /// Replaces any timer with one using the current UserPrefs interval; 0 or less leaves
    /// keep-alive off. With no host it reuses the stored one, and with no dispatcher nothing
    /// changes.
    /// </summary>
    public static void RestartCookieKeepAlive(Window? host = null)
    {
        void Apply()
        {
            // The old timer is stopped before it is replaced, so two never tick together.
            _cookieKeepAliveTimer?.Stop();
            _cookieKeepAliveTimer = null;
            var intervalMinutes = UserPrefs.WebsiteCookieRefreshIntervalMinutes;
            if (intervalMinutes <= 0)
            {
                CrashLog.Write("Website cookie keep-alive off");
                return;
            }

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, which is
            // why Apply runs through the chosen dispatcher; e.g. an interval of 30 gives one tick
            // every 30 minutes.
            _cookieKeepAliveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(intervalMinutes)
            };
            _cookieKeepAliveTimer.Tick += CookieKeepAliveTimer_OnTick;
            _cookieKeepAliveTimer.Start();
            CrashLog.Write($"Website cookie keep-alive every {intervalMinutes} minute(s)");
        }

        if (host is not null)
            _cookieKeepAliveHost = host;

        var dispatcher = _cookieKeepAliveHost?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
            Apply();
        else
            dispatcher.Invoke(Apply);
    }

    private static void StopCookieKeepAlive()
    {
        // The timer's own dispatcher is used because the timer must be stopped on the thread it
        // belongs to.
        var dispatcher = _cookieKeepAliveTimer?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            DisposeCookieKeepAliveTimer();
            return;
        }

        if (dispatcher.CheckAccess())
            DisposeCookieKeepAliveTimer();
        else
            dispatcher.Invoke(DisposeCookieKeepAliveTimer);
    }

    private static void DisposeCookieKeepAliveTimer()
    {
        if (_cookieKeepAliveTimer is null)
            return;

        // Removes the handler as well as stopping the timer, so the released timer keeps no
        // reference to the tick method.
        _cookieKeepAliveTimer.Tick -= CookieKeepAliveTimer_OnTick;
        _cookieKeepAliveTimer.Stop();
        _cookieKeepAliveTimer = null;
    }

    /// <summary>
    /// An event handler, hence async void; exceptions are caught and logged so none reaches the
    /// dispatcher. A tick that fires while the previous one is still awaiting returns at once.
    /// </summary>
    private static async void CookieKeepAliveTimer_OnTick(object? sender, EventArgs e)
    {
        if (_cookieKeepAliveRunning)
            return;

        _cookieKeepAliveRunning = true;
        try
        {
            var owner = _cookieKeepAliveHost ?? Application.Current?.MainWindow;
            // Rebuilds the keeper if Reset or a failure left none, so keep-alive also recreates
            // the browser.
            await EnsureKeeperAsync(owner);
            if (_keeperBrowser?.CoreWebView2 is not { } core)
                return;

            // Loads home and drives auto-login if needed; on success the cookies are captured
            // again and _sessionReady is set.
            var ready = await TryHomeSessionAsync(core, "keep-alive");
            CrashLog.Write($"Website cookie keep-alive ready={ready}");
        }
        catch (Exception ex)
        {
            CrashLog.Write("Website cookie keep-alive: " + ex.Message);
        }
        finally
        {
            _cookieKeepAliveRunning = false;
            // Clears any cursor override on the UI thread after every tick.
            await Application.Current.Dispatcher.InvokeAsync(() => Mouse.OverrideCursor = null);
        }
    }

    /// <summary>
    /// The fast path returns true without locking when a ready keeper exists. Callers arriving
    /// during a warm-up get the same pending task, so only the first caller's host and
    /// allowInteractive apply to it. A completed task, true or false, is replaced by a new attempt.
    /// </summary>
    public static Task<bool> EnsureWarmedAsync(Window host, bool allowInteractive = false)
    {
        if (_sessionReady && _keeperBrowser?.CoreWebView2 is not null)
            return Task.FromResult(true);

        lock (WarmLock)
        {
            if (_warmTask is { IsCompleted: false } pending)
                return pending;

            _warmTask = WarmCoreAsync(host, allowInteractive);
            return _warmTask;
        }
    }

    /// <summary>
    /// On an exception it logs, clears _warmTask and returns false. A plain false result leaves the
    /// completed task, which EnsureWarmedAsync replaces anyway.
    /// </summary>
    private static async Task<bool> WarmCoreAsync(Window host, bool allowInteractive)
    {
        try
        {
            await EnsureKeeperAsync(host);
            return await RefreshKeeperSessionAsync(allowInteractive);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            lock (WarmLock)
                _warmTask = null;
            return false;
        }
    }

    /// <summary>
    /// Double-checked creation. The first check skips the gate when a core exists, and the check
    /// inside it covers a caller that finished creating one while this one waited.
    /// </summary>
    private static async Task EnsureKeeperAsync(Window? host = null)
    {
        if (_keeperBrowser?.CoreWebView2 is not null)
            return;

        await SessionGate.WaitAsync();
        try
        {
            if (_keeperBrowser?.CoreWebView2 is not null)
                return;

            // Shares the environment, and so its user data, with the other browsers built from
            // SharedWebViewEnvironment.
            var env = await SharedWebViewEnvironment.GetAsync();
            // The control must be created on the UI thread: host's dispatcher if given, else the
            // application's.
            await (host?.Dispatcher ?? Application.Current.Dispatcher).InvokeAsync(() =>
            {
                // A keeper left from an attempt whose initialisation failed is released first.
                DisposeKeeper();
                _keeperBrowser = new WebView2
                {
                    Width = 1280,
                    Height = 800,
                    IsHitTestVisible = false
                };

                // A MainWindow host parks the keeper itself. Otherwise a non-activating tool
                // window with no taskbar entry holds it at -8000,-8000.
                if ((host ?? Application.Current.MainWindow) is MainWindow main)
                {
                    main.ParkSessionKeeper(_keeperBrowser);
                }
                else
                {
                    _keeperWindow = new Window
                    {
                        Title = "SheetExplorer session",
                        Width = 1280,
                        Height = 800,
                        WindowStyle = WindowStyle.ToolWindow,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Focusable = false,
                        IsHitTestVisible = false,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -8000,
                        Top = -8000,
                        ResizeMode = ResizeMode.NoResize
                    };
                    _keeperWindow.Content = _keeperBrowser;
                    _keeperWindow.Show();
                    // Position is set again after Show, so the window ends at those coordinates
                    // even if showing moved it.
                    _keeperWindow.Left = -8000;
                    _keeperWindow.Top = -8000;
                }
            });

            // The null-forgiving access holds because the dispatcher lambda always assigned the
            // field before returning.
            await _keeperBrowser!.EnsureCoreWebView2Async(env);
            ApplyBrowserSettings(_keeperBrowser.CoreWebView2);
            // Registered only when an email is saved, and then runs on every page the keeper
            // loads.
            if (!string.IsNullOrWhiteSpace(UserPrefs.LastEmail))
                await _keeperBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    BuildAutoLoginScript(UserPrefs.LastEmail!));
            CrashLog.Write("Smartsheet session keeper WebView ready");
        }
        finally
        {
            // Released in finally, so a failed creation does not block later callers.
            SessionGate.Release();
        }
    }

    /// <summary>
    /// Tries the profile's own cookies first, then cookies restored from SmartsheetCookieStore.
    /// Each try may drive auto-login.
    /// </summary>
    private static async Task<bool> RefreshKeeperSessionAsync(bool allowInteractive)
    {
        if (_keeperBrowser?.CoreWebView2 is not { } core)
            return false;

        ApplyBrowserSettings(core);
        await AttachAccessTokenAsync(core);

        if (await TryHomeSessionAsync(core, "profile"))
            return true;

        var restored = SmartsheetCookieStore.Restore(core);
        CrashLog.Write($"Smartsheet session restore applied {restored} pinned cookies");
        await Task.Delay(150);
        if (await TryHomeSessionAsync(core, "pinned-cookies"))
            return true;

        // Both tries ended on the login page, so the flag is cleared and the caller gets false.
        _sessionReady = false;
        CrashLog.Write("Web session expired — Open in App will sign in on the sheet tab");
        return false;
    }

    /// <summary>
    /// Waits up to 20 s for navigation and 8 s for the login page to leave; if it remains,
    /// auto-login runs for up to 18 s. Only a final non-login page captures cookies and sets
    /// _sessionReady. source only labels the log lines.
    /// </summary>
    private static async Task<bool> TryHomeSessionAsync(CoreWebView2 core, string source)
    {
        await NavigateAndWaitAsync(core, HomeUrl, TimeSpan.FromSeconds(20));
        await WaitForSessionAsync(core, TimeSpan.FromSeconds(8));
        var login = await IsLoginUiAsync(core);
        CrashLog.Write($"Smartsheet session via {source}: {core.Source} login={login}");
        if (login)
        {
            await DriveWebLoginAsync(core, TimeSpan.FromSeconds(18));
            login = await IsLoginUiAsync(core);
            CrashLog.Write($"Smartsheet session via {source} after auto-login: {core.Source} login={login}");
        }

        if (login)
            return false;

        await SmartsheetCookieStore.CaptureAsync(core);
        _sessionReady = true;
        return true;
    }

    /// <summary>One-time web login when API cookies are missing — uses saved Smartsheet credentials.</summary>
    public static async Task DriveWebLoginAsync(CoreWebView2 core, TimeSpan timeout)
    {
        // Nothing happens without a saved email. Otherwise it runs the login script once on the
        // current page and polls until login is gone or timeout passes. It returns either way, so
        // callers re-check with IsLoginUiAsync.
        if (string.IsNullOrWhiteSpace(UserPrefs.LastEmail))
            return;

        try
        {
            await core.ExecuteScriptAsync(BuildAutoLoginScript(UserPrefs.LastEmail!));
            await WaitForSessionAsync(core, timeout);
        }
        catch (Exception ex)
        {
            CrashLog.Write("DriveWebLogin: " + ex.Message);
        }
    }

    /// <summary>
    /// Prepares a visible tab browser with token header, login script and restored cookies, then
    /// opens targetUrl. On the login page it drives auto-login once and reopens the target. If
    /// login still shows, it returns false and leaves a handler that finishes after the user signs
    /// in by hand.
    /// </summary>
    public static async Task<bool> NavigateWithSessionAsync(
        WebView2 browser,
        string targetUrl,
        Action<string>? status = null)
    {
        var env = await SharedWebViewEnvironment.GetAsync();
        await browser.EnsureCoreWebView2Async(env);
        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        ApplyBrowserSettings(browser.CoreWebView2);
        await AttachAccessTokenAsync(browser.CoreWebView2);
        await EnsureAutoLoginScriptAsync(browser.CoreWebView2);
        // Cookies are restored before the first navigation, so that request can already carry
        // them.
        SmartsheetCookieStore.Restore(browser.CoreWebView2);

        status?.Invoke("Opening…");
        await NavigateAndWaitAsync(browser.CoreWebView2, targetUrl, TimeSpan.FromSeconds(25));
        await Task.Delay(600);
        if (!await IsLoginUiAsync(browser.CoreWebView2))
        {
            await SmartsheetCookieStore.CaptureAsync(browser.CoreWebView2);
            _sessionReady = true;
            return true;
        }

        _sessionReady = false;
        status?.Invoke("Signing in to Smartsheet with your saved account…");
        CrashLog.Write("Open-in-App login UI at " + browser.CoreWebView2.Source);
        await DriveWebLoginAsync(browser.CoreWebView2, TimeSpan.FromSeconds(20));

        if (!await IsLoginUiAsync(browser.CoreWebView2))
        {
            await SmartsheetCookieStore.CaptureAsync(browser.CoreWebView2);
            _sessionReady = true;
            status?.Invoke("Opening…");
            // Loads the target again after sign-in; the result reflects whether that page still
            // shows the login UI.
            await NavigateAndWaitAsync(browser.CoreWebView2, targetUrl, TimeSpan.FromSeconds(25));
            return !await IsLoginUiAsync(browser.CoreWebView2);
        }

        status?.Invoke("Enter your Smartsheet password in this tab — it is saved for later opens.");
        AttachResumeAfterLogin(browser.CoreWebView2, targetUrl, status);
        return false;
    }

    /// <summary>
    /// Adds the login script once per core (keyed by hash code), so repeated opens in the same tab
    /// do not stack copies.
    /// </summary>
    private static async Task EnsureAutoLoginScriptAsync(CoreWebView2 core)
    {
        if (string.IsNullOrWhiteSpace(UserPrefs.LastEmail))
            return;
        if (!AutoLoginHookedCores.Add(core.GetHashCode()))
            return;

        await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildAutoLoginScript(UserPrefs.LastEmail!));
    }

    /// <summary>
    /// After each successful navigation it waits 700 ms on the UI thread and checks whether the
    /// login page is gone. The first time it is, cookies are captured, the handler unhooks itself
    /// and the browser goes to targetUrl unless already there.
    /// </summary>
    private static void AttachResumeAfterLogin(
        CoreWebView2 core,
        string targetUrl,
        Action<string>? status)
    {
        void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations are ignored; the handler stays attached for the next one.
            if (!e.IsSuccess)
                return;

            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(700);
                    if (await IsLoginUiAsync(core))
                        return;

                    await SmartsheetCookieStore.CaptureAsync(core);
                    _sessionReady = true;
                    status?.Invoke("Signed in — opening…");
                    // Unhooked only here, so navigations that still show the login page keep the
                    // handler alive.
                    core.NavigationCompleted -= OnNavigationCompleted;
                    if (!string.Equals(core.Source, targetUrl, StringComparison.OrdinalIgnoreCase))
                        core.Navigate(targetUrl);
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                }
            });
        }

        core.NavigationCompleted += OnNavigationCompleted;
    }

    /// <summary>
    /// Fetches a fresh token on every call into the shared field, so cores hooked earlier start
    /// sending the new token too. The filter and handler are added once per core. If adding fails,
    /// the id is removed so a later call can retry.
    /// </summary>
    private static async Task AttachAccessTokenAsync(CoreWebView2 core)
    {
        if (_getAccessToken is null)
            return;

        try
        {
            _accessToken = await _getAccessToken(CancellationToken.None);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return;
        }

        if (string.IsNullOrWhiteSpace(_accessToken))
            return;

        var coreId = core.GetHashCode();
        if (!TokenHookedCores.Add(coreId))
            return;

        try
        {
            core.AddWebResourceRequestedFilter(
                "https://app.smartsheet.com/*",
                CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnAccessTokenRequested;
        }
        catch (Exception ex)
        {
            TokenHookedCores.Remove(coreId);
            CrashLog.Write(ex);
        }
    }

    private static void OnAccessTokenRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_accessToken))
                return;

            var uri = e.Request.Uri ?? string.Empty;
            if (!uri.Contains("/2.0/", StringComparison.OrdinalIgnoreCase)
                && !uri.Contains("api.smartsheet.com", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Request.Headers.SetHeader("Authorization", "Bearer " + _accessToken);
        }
        catch
        {
            // Never throw from CoreWebView2 event handlers.
        }
    }

    /// <summary>
    /// Polls every 400 ms until login is gone or the deadline passes; e.g. 8 s allows at most about
    /// 20 checks. It reports nothing, so callers check again.
    /// </summary>
    private static async Task WaitForSessionAsync(CoreWebView2 core, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!await IsLoginUiAsync(core))
                return;
            await Task.Delay(400);
        }
    }

    /// <summary>
    /// Waits for the first NavigationCompleted, success or failure, or the timeout, and does not
    /// say which came first. The handler is added before Navigate so a fast completion is not
    /// missed, and removed in finally.
    /// </summary>
    internal static async Task NavigateAndWaitAsync(CoreWebView2 core, string url, TimeSpan timeout)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the WebView2
        // event callback.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult();

        core.NavigationCompleted += OnCompleted;
        try
        {
            core.Navigate(url);
            await Task.WhenAny(done.Task, Task.Delay(timeout));
        }
        finally
        {
            core.NavigationCompleted -= OnCompleted;
        }
    }

    /// <summary>
    /// Runs one request in the warm keeper browser, with the website's cookies, and returns the
    /// body. Null when no signed-in session is warm: nothing here creates a browser.
    /// </summary>
    public static async Task<string?> TryFetchInSessionAsync(string url, string? formBody, CancellationToken cancellationToken)
    {
        // The readiness check and the fetch run on the UI thread, where CoreWebView2 is used.
        // InvokeAsync of an async lambda yields a task of a task, hence the double await.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return null;

        return await await dispatcher.InvokeAsync(async () =>
            _sessionReady && _keeperBrowser?.CoreWebView2 is { } core
                ? await FetchInPageAsync(core, url, formBody, cancellationToken)
                : null);
    }

    /// <summary>
    /// A fetch made by the page itself, so its cookies go with it; a POST of formBody when one is
    /// given. The answer comes back through a window global that is polled, about 30 seconds at
    /// most. Null when the request failed or did not answer with a success status.
    /// </summary>
    public static async Task<string?> FetchInPageAsync(CoreWebView2 core, string url, string? formBody, CancellationToken cancellationToken)
    {
        // A unique global name per call keeps concurrent fetches in one page from overwriting each
        // other. url and formBody are JSON-serialised so they become valid quoted JS strings.
        var slot = "__seFetch" + Guid.NewGuid().ToString("N");
        var init = formBody is null
            ? "{ credentials: 'include', headers: h }"
            : "{ method: 'POST', credentials: 'include', headers: { ...h, 'Content-Type': 'application/x-www-form-urlencoded; charset=UTF-8' }, body: "
              + JsonSerializer.Serialize(formBody) + " }";
        // The script starts the fetch and returns at once; the result lands in the global later,
        // with status 0 if fetch itself threw.
        await core.ExecuteScriptAsync(
            "(async () => { const h = { 'Accept': 'application/json, */*', 'X-Requested-With': 'XMLHttpRequest' }; "
            + $"try {{ const r = await fetch({JsonSerializer.Serialize(url)}, {init}); window.{slot} = {{ status: r.status, text: await r.text() }}; }} "
            + $"catch (e) {{ window.{slot} = {{ status: 0, error: String(e) }}; }} }})();");

        // 120 polls 250 ms apart give the limit: 120 × 0.25 s = 30 s, plus script time.
        // Cancellation throws from Task.Delay rather than returning null.
        for (var i = 0; i < 120; i++)
        {
            // JSON null while the global is unset. Once set, the result is a JSON string holding
            // the stringified object, so it is parsed twice.
            var raw = await core.ExecuteScriptAsync($"window.{slot} === undefined ? null : JSON.stringify(window.{slot})");
            if (raw != "null")
            {
                // The global is deleted first, so the page does not keep the response body.
                await core.ExecuteScriptAsync($"delete window.{slot};");
                using var outer = JsonDocument.Parse(raw);
                using var answer = JsonDocument.Parse(outer.RootElement.GetString() ?? "{}");
                var status = answer.RootElement.TryGetProperty("status", out var st) ? st.GetInt32() : 0;
                var text = answer.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
                CrashLog.Write($"Web fetch {status} {url} len={text?.Length ?? 0}");
                // Only a 2xx status returns the body; e.g. 302 or 0 gives null.
                return status is >= 200 and < 300 ? text : null;
            }

            await Task.Delay(250, cancellationToken);
        }

        CrashLog.Write("Web fetch timed out: " + url);
        return null;
    }
}
