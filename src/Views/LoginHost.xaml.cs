/*
 * Runs an OAuth-style sign-in inside an embedded WebView2 browser, keeping the browser offscreen
 * behind a status panel except when the page asks for an email or password. RunAsync resets the
 * per-run flags, starts the browser with two injected page scripts and a 200 ms poll timer, then
 * awaits a TaskCompletionSource. The navigation handlers complete that source when a callback URL
 * with code= or error= arrives. The page events classify each page by script and try to click an
 * allow button, prefill the last email and submit a filled password, each action guarded by a
 * one-shot flag. FinishSuccess, Fail and Cancel_OnClick end the run by setting _finished,
 * detaching handlers and settling the task. After success, RunAsync awaits the caller's callback
 * and then cookie capture before it returns.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

public partial class LoginHost : UserControl
{
    /// <summary>
    /// Set once a run ends by success, failure or cancel. Every handler and auto-action checks it
    /// first, so events that arrive late do nothing. RunAsync clears it for the next run.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Makes FinishSuccess run only once, and turns Fail and Cancel_OnClick into no-ops after the
    /// redirect was captured.
    /// </summary>
    private bool _success;
    /// <summary>
    /// Set when the C# allow attempt reports 'clicked', which stops further attempts from here for
    /// this run. The injected AutoAllowScript keeps its own retries.
    /// </summary>
    private bool _allowClicked;
    /// <summary>
    /// True while the credential browser is shown. ShowIdle and ShowStatus clear it, and
    /// UpdateUiForPageAsync reads it so an 'other' page does not cover a visible browser.
    /// </summary>
    private bool _credentialsVisible;
    /// <summary>
    /// Seeded from SkipAutoAdvance in RunAsync, so turning that option on marks the email step as
    /// already done.
    /// </summary>
    private bool _emailAdvanced;
    /// <summary>
    /// Seeded the same way as _emailAdvanced, so SkipAutoAdvance also disables password
    /// auto-submit.
    /// </summary>
    private bool _passwordSubmitted;
    /// <summary>
    /// Created in StartBrowserAsync; DetachHandlers stops it and sets it back to null.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _allowPollTimer;
    private string _authorizeUrl = string.Empty;
    private string _redirectUri = string.Empty;
    /// <summary>
    /// Only FinishSuccess completes it with a result. Fail, Cancel_OnClick and the cancellation
    /// token fault or cancel it, which makes RunAsync throw.
    /// </summary>
    private TaskCompletionSource<Uri>? _redirectTcs;

    /// <summary>When true, skip automatic Continue / password submit.</summary>
    public static bool SkipAutoAdvance { get; set; }
    /// <summary>
    /// Raised in the same dispatcher callback that completes the redirect task, right after
    /// TrySetResult.
    /// </summary>
    public event EventHandler<Uri>? Completed;
    public event EventHandler? Cancelled;
    public event EventHandler<Exception>? Failed;
    /// <summary>
    /// Raised only by the sign-in button; the control never starts a run by itself.
    /// </summary>
    public event EventHandler? RequestSignIn;

    public LoginHost()
    {
        InitializeComponent();
        // The control starts in the idle panel with the browser hidden.
        ShowIdle();
    }

    /// <summary>
    /// Navigates to the Smartsheet authorize URL. Waits until
    /// <paramref name="redirectUri"/> is hit (captured via WebView2 navigation
    /// events). After the redirect is captured, awaits
    /// <paramref name="afterRedirect"/> so token exchange + revealing the
    /// workspace UI happen BEFORE this method returns — i.e. before the
    /// hosted WebView2 is reparented out of a hidden parent.
    /// </summary>
    public async Task RunAsync(
        string authorizeUrl,
        string redirectUri,
        Func<Uri, CancellationToken, Task> afterRedirect,
        CancellationToken cancellationToken = default)
    {
        // Resets per-run state so one control can run repeatedly. _credentialsVisible is reset
        // later, when StartBrowserAsync calls ShowStatus.
        _authorizeUrl = authorizeUrl;
        _redirectUri = redirectUri;
        _finished = false;
        _success = false;
        _allowClicked = false;
        _emailAdvanced = LoginHost.SkipAutoAdvance;
        _passwordSubmitted = LoginHost.SkipAutoAdvance;

        // RunContinuationsAsynchronously stops RunAsync's continuation from running inline inside
        // FinishSuccess's TrySetResult call.
        _redirectTcs = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The token may fire on another thread, so the UI state is changed through the Dispatcher.
        // The registration is disposed when RunAsync exits.
        using var ctReg = cancellationToken.Register(() =>
        {
            _redirectTcs.TrySetCanceled(cancellationToken);
            Dispatcher.BeginInvoke(() =>
            {
                _finished = true;
                ShowIdle("Sign-in cancelled.");
            });
        });

        // Returns once navigation has been started, not when the login finishes.
        await StartBrowserAsync();

        // Faults if Fail or Cancel_OnClick set an exception, and also ends on cancellation, so the
        // caller sees either one as an exception.
        var redirect = await _redirectTcs.Task.WaitAsync(cancellationToken);

        ShowStatus("Loading data…");
        // The caller's work runs here while the browser is still hosted by this control.
        await afterRedirect(redirect, cancellationToken);

        // Runs only after afterRedirect succeeds. Capture errors are logged and not thrown.
        await CaptureWebSessionCookiesAsync();

        WebViewLoginBrowser.CancelPendingWebViewCleanup();
        ShowIdle();
    }

    /// <summary>
    /// Clears the browser profile's data so the next <see cref="RunAsync"/>
    /// always shows the login page (after sign-out).
    /// </summary>
    public async Task ClearBrowserDataAsync()
    {
        // Does nothing if the browser core was never created. Errors are only logged.
        try
        {
            if (Browser.CoreWebView2 != null)
                await Browser.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Order matters here: the core must exist before settings, scripts and handlers are applied.
    /// Hiding right after creation keeps the fresh browser offscreen until a credential page is
    /// detected.
    /// </summary>
    private async Task StartBrowserAsync()
    {
        ShowStatus("Logging in…");
        Directory.CreateDirectory(WebViewLoginBrowser.UserDataFolder);

        var env = await SharedWebViewEnvironment.GetAsync();
        await Browser.EnsureCoreWebView2Async(env);
        HideBrowserHost();

        var core = Browser.CoreWebView2!;
        // Menus, dev tools, status bar and accelerator keys are turned off. Password autosave and
        // autofill stay on, which TrySubmitPasswordAsync depends on, because it only clicks when
        // the password field already has a value.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = true;

        // Removes the handlers and timer from an earlier run on the same core, so events are not
        // handled twice.
        DetachHandlers();

        // Both scripts are registered before Navigate, so they also run in the first authorize
        // document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(AutoAllowScript);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(LoginChromeScript);

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.DOMContentLoaded += OnDomContentLoaded;
        core.FrameNavigationCompleted += OnFrameNavigationCompleted;

        // Retries the allow click every 200 ms on the UI thread. This covers buttons that appear
        // after navigation events have already fired.
        _allowPollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        // TryAutoAllowAsync catches its own exceptions, so this async lambda does not throw into
        // the dispatcher.
        _allowPollTimer.Tick += async (_, _) => await TryAutoAllowAsync();
        _allowPollTimer.Start();

        core.Navigate(_authorizeUrl);
    }

    /// <summary>
    /// Shows the status panel, which also hides the browser, and then passes the core to
    /// SmartsheetWebSession. Errors are only logged.
    /// </summary>
    public async Task CaptureWebSessionCookiesAsync()
    {
        try
        {
            if (Browser.CoreWebView2 == null) return;
            ShowStatus("Preparing in-app browser…");
            await SmartsheetWebSession.CaptureFromCoreAsync(Browser.CoreWebView2);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Only logs and updates the status text. Completion is left to OnNavigationCompleted, which
    /// reads the final Source.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            if (_finished) return;
            CrashLog.Write($"Nav start: {e.Uri}");

            if (IsAuthorizationCallback(e.Uri))
                ShowStatus("Loading data…");
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// An async void handler, so every exception is caught here and routed to Fail. Otherwise it
    /// would escape to the dispatcher.
    /// </summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            if (_finished || Browser.CoreWebView2 == null) return;
            var uri = Browser.CoreWebView2.Source;
            CrashLog.Write($"Nav done: {uri} ok={e.IsSuccess}");

            // A callback URL finishes the run without looking at e.IsSuccess.
            if (IsAuthorizationCallback(uri))
            {
                ShowStatus("Loading data…");
                FinishSuccess(uri);
                return;
            }

            // The allow click is tried first, and the page is then classified to choose what to
            // show.
            await TryAutoAllowAsync();
            await UpdateUiForPageAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            Fail(ex);
        }
    }

    /// <summary>
    /// Fires before NavigationCompleted, so the same steps can run twice for one page. The one-shot
    /// flags make the repeats harmless.
    /// </summary>
    private async void OnDomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        try
        {
            if (_finished || Browser.CoreWebView2 == null) return;
            await TryAutoAllowAsync();
            await UpdateUiForPageAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            Fail(ex);
        }
    }

    /// <summary>
    /// Retries the allow click when a frame loads successfully. Errors here are logged but do not
    /// fail the run.
    /// </summary>
    private async void OnFrameNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            if (_finished || !e.IsSuccess) return;
            await TryAutoAllowAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// The script checks in priority order: consent text, then a password input, then an email
    /// input, otherwise 'other'. ExecuteScriptAsync returns JSON, so "\"email\"" is trimmed to
    /// email.
    /// </summary>
    private async Task UpdateUiForPageAsync()
    {
        if (Browser.CoreWebView2 == null || _finished) return;

        var mode = await Browser.CoreWebView2.ExecuteScriptAsync("""
(() => {
  const body = ((document.body && document.body.innerText) || '').toLowerCase();
  if (body.includes('requesting access to your smartsheet') ||
      body.includes('allow access') ||
      body.includes('this app is requesting access')) return 'consent';
  if (document.querySelector('input[type="password"]')) return 'password';
  if (document.querySelector('input[type="email"], input[name="email"], input[autocomplete="username"]')) return 'email';
  return 'other';
})();
""");
        mode = mode.Trim('"').ToLowerInvariant();
        CrashLog.Write($"Login page mode={mode}");

        // Consent pages stay hidden, because the allow scripts are expected to click through them.
        if (mode == "consent")
        {
            ShowStatus("Logging in…");
            return;
        }

        // Credential pages show the browser. Unless SkipAutoAdvance is set, the matching helper
        // then tries to move the page forward.
        if (mode is "password" or "email")
        {
            ShowCredentialBrowser();
            if (mode == "email" && !LoginHost.SkipAutoAdvance)
                await TryPrefillEmailAndContinueAsync();
            else if (mode == "password" && !LoginHost.SkipAutoAdvance)
                await TrySubmitPasswordAsync();
        }
        else if (!_credentialsVisible)
        {
            ShowStatus("Logging in…");
        }
    }

    /// <summary>
    /// Uses UserPrefs.LastEmail and does nothing when it is blank.
    /// </summary>
    private async Task TryPrefillEmailAndContinueAsync()
    {
        if (_emailAdvanced || _finished || Browser.CoreWebView2 == null)
            return;

        var email = UserPrefs.LastEmail;
        if (string.IsNullOrWhiteSpace(email))
            return;

        // Backslashes are escaped before quotes so the added escapes are not doubled. For example,
        // a"b becomes a\"b inside the JS string literal.
        var escaped = email.Replace("\\", "\\\\", StringComparison.Ordinal)
                           .Replace("\"", "\\\"", StringComparison.Ordinal);
        // Sets the value through the prototype's native setter, then dispatches input and change
        // events so page listeners see the change. The text limit of 80 characters avoids matching
        // large containers whose text merely includes the label.
        var script = $$"""
(() => {
  const email = "{{escaped}}";
  const input = document.querySelector('input[type="email"], input[name="email"], input[autocomplete="username"], input[autocomplete="email"]');
  if (!input) return 'no-input';
  const setter = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value')?.set;
  if (setter) setter.call(input, email); else input.value = email;
  input.dispatchEvent(new Event('input', { bubbles: true }));
  input.dispatchEvent(new Event('change', { bubbles: true }));
  const textOf = (el) => ((el.innerText || el.textContent || el.value || '') + '').replace(/\s+/g,' ').trim();
  const continueBtn = Array.from(document.querySelectorAll('button, input[type="submit"], [role="button"], a'))
    .find(el => /sign in with email and password|^continue$|^next$/i.test(textOf(el)) && textOf(el).length < 80);
  if (continueBtn) { continueBtn.click(); return 'continued'; }
  return 'filled';
})();
""";
        try
        {
            var result = await Browser.CoreWebView2.ExecuteScriptAsync(script);
            CrashLog.Write($"Email autofill result={result}");
            // The email step is marked done only when a continue button was clicked. 'filled' and
            // 'no-input' allow another try on the next event.
            if (result.Contains("continued", StringComparison.OrdinalIgnoreCase))
                _emailAdvanced = true;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Clicks only when the password field already holds a value, for example from autofill. The
    /// button text must exactly match sign in, log in, continue or next.
    /// </summary>
    private async Task TrySubmitPasswordAsync()
    {
        if (_passwordSubmitted || _finished || Browser.CoreWebView2 == null)
            return;
        try
        {
            var result = await Browser.CoreWebView2.ExecuteScriptAsync("""
(() => {
  const pw = document.querySelector('input[type="password"]');
  if (!pw || !pw.value) return 'empty';
  const textOf = (el) => ((el.innerText || el.textContent || el.value || '') + '').replace(/\s+/g,' ').trim();
  const btn = Array.from(document.querySelectorAll('button, input[type="submit"], [role="button"]'))
    .find(el => /^(sign in|log in|continue|next)$/i.test(textOf(el)));
  if (btn) { btn.click(); return 'clicked'; }
  return 'no-button';
})();
""");
            // ShowStatus also hides the browser once the form has been submitted.
            if (result.Contains("clicked", StringComparison.OrdinalIgnoreCase))
            {
                _passwordSubmitted = true;
                ShowStatus("Logging in…");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Called from the poll timer and from navigation, DOM and frame events. It matches only exact
    /// button text: allow, allow access, accept or authorize.
    /// </summary>
    private async Task TryAutoAllowAsync()
    {
        if (_allowClicked || _finished || Browser.CoreWebView2 == null)
            return;

        try
        {
            var result = await Browser.CoreWebView2.ExecuteScriptAsync("""
(() => {
  const textOf = (el) => ((el.innerText || el.textContent || el.value || '') + '').replace(/\s+/g,' ').trim();
  const isAllow = (el) => /^allow(\s+access)?$|^accept$|^authorize$/i.test(textOf(el));
  const nodes = Array.from(document.querySelectorAll('button, input[type="submit"], input[type="button"], a, [role="button"]'));
  const allow = nodes.find(isAllow);
  if (!allow) return 'miss';
  allow.click();
  return 'clicked';
})();
""");
            if (result.Contains("clicked", StringComparison.OrdinalIgnoreCase))
            {
                _allowClicked = true;
                ShowStatus("Logging in…");
            }
        }
        catch
        {
            // Non-fatal: retried from the poll timer.
        }
    }

    /// <summary>
    /// Runs in each new document. It also matches on aria-label, and sends pointer and mouse events
    /// before click() for pages that only react to those events. The observer disconnects after its
    /// first find, while the timed retries up to 6000 ms fire in any case.
    /// </summary>
    private const string AutoAllowScript = """
(() => {
  const textOf = (el) => ((el.innerText || el.textContent || el.value || '') + '').replace(/\s+/g,' ').trim();
  const isAllow = (el) => {
    const t = textOf(el);
    if (!t) return false;
    if (/^allow(\s+access)?$/i.test(t)) return true;
    if (/^accept$/i.test(t)) return true;
    if (/^authorize$/i.test(t)) return true;
    return false;
  };
  const tryClickAllow = () => {
    const nodes = Array.from(document.querySelectorAll(
      'button, input[type="submit"], input[type="button"], a, [role="button"], [aria-label]'
    ));
    const allow = nodes.find(el => {
      if (isAllow(el)) return true;
      const aria = (el.getAttribute('aria-label') || '').replace(/\s+/g,' ').trim();
      return /^allow(\s+access)?$/i.test(aria);
    });
    if (!allow) return false;
    try {
      allow.scrollIntoView({ block: 'center', inline: 'center' });
      allow.focus();
      ['pointerdown','mousedown','mouseup','click'].forEach(type => {
        allow.dispatchEvent(new MouseEvent(type, { bubbles: true, cancelable: true, view: window }));
      });
      allow.click();
    } catch (_) {}
    return true;
  };
  const start = () => {
    tryClickAllow();
    const obs = new MutationObserver(() => { if (tryClickAllow()) obs.disconnect(); });
    obs.observe(document.documentElement, { childList: true, subtree: true });
    [100,250,500,1000,2000,3500,6000].forEach(ms => setTimeout(tryClickAllow, ms));
  };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
  else start();
})();
""";

    /// <summary>
    /// Hides the browser and shows the sign-in button. Without a message, it shows the default
    /// prompt.
    /// </summary>
    private void ShowIdle(string? message = null)
    {
        _credentialsVisible = false;
        HideBrowserHost();
        StatusText.Text = message ?? "Sign in to continue";
        StatusProgress.Visibility = Visibility.Collapsed;
        SignInButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Collapsed;
        StatusPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Every status change also hides the browser, so the credential form disappears whenever this
    /// runs.
    /// </summary>
    private void ShowStatus(string message)
    {
        _credentialsVisible = false;
        HideBrowserHost();
        StatusText.Text = message;
        StatusProgress.Visibility = Visibility.Visible;
        SignInButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
        StatusPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reverses HideBrowserHost's offscreen margin and 1×1 size. In WPF, a NaN width or height
    /// means auto size, so the browser stretches to fill the control.
    /// </summary>
    private void ShowCredentialBrowser()
    {
        StatusPanel.Visibility = Visibility.Collapsed;
        Browser.Margin = new Thickness(8, 4, 8, 8);
        Browser.Width = double.NaN;
        Browser.Height = double.NaN;
        Browser.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        Browser.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        Browser.Visibility = Visibility.Visible;
        Browser.IsHitTestVisible = true;
        _credentialsVisible = true;
    }

    /// <summary>Move WebView2 behind overlays without closing its window.</summary>
    public void ParkBrowser() => HideBrowserHost();

    /// <summary>
    /// Hides promo and banner elements by their text. It climbs to a parent only while the parent
    /// holds no login input and its text stays short, at 220, 280 or 700 characters, so the form
    /// itself is never hidden. A data attribute marks what is already hidden, and the style tag is
    /// added only once by its id. The observer never disconnects, so the cleanup reruns on every
    /// DOM change.
    /// </summary>
    private const string LoginChromeScript = """
(() => {
  const hideDownloadsAndPrivacy = () => {
    const isPromoText = (text) => {
      const t = (text || '').toLowerCase().replace(/\s+/g, ' ').trim();
      if (!t || t.length > 400) return false;
      if (t.includes('stay connected on the go')) return true;
      if (t.includes('smartsheet mobile app')) return true;
      if (t.includes('app store') && t.includes('google play')) return true;
      if (t === 'privacy policy') return true;
      return false;
    };
    const isAppBannerText = (text) => {
      const t = (text || '').toLowerCase().replace(/\s+/g, ' ').trim();
      if (!t) return false;
      if (t.includes('this app requires you to log in')) return true;
      if (t.includes('application to manage smartsheet')) return true;
      return false;
    };
    const hide = (el) => {
      if (!el || el.dataset.sheetExplorerHidden === '1') return;
      el.dataset.sheetExplorerHidden = '1';
      el.style.setProperty('display', 'none', 'important');
    };
    for (const a of document.querySelectorAll('a[href*="apps.apple.com"], a[href*="play.google.com"]')) {
      hide(a);
      if (a.parentElement && (a.parentElement.innerText || '').length < 220) hide(a.parentElement);
    }
    for (const el of document.querySelectorAll('div, section, header, aside, p, span, a')) {
      const text = (el.innerText || el.textContent || '').trim();
      if (isAppBannerText(text)) {
        if (el.querySelector('input, button[type="submit"]')) continue;
        let target = el;
        let climb = el.parentElement;
        for (let i = 0; i < 4 && climb; i++) {
          if (climb.querySelector('input[type="email"], input[type="password"], input[name="email"]')) break;
          const pText = (climb.innerText || '').trim();
          if (pText.length > 0 && pText.length <= 700 && isAppBannerText(pText)) {
            target = climb;
            climb = climb.parentElement;
            continue;
          }
          break;
        }
        hide(target);
        continue;
      }
      if (!isPromoText(text)) continue;
      if (el.querySelector('input, button')) continue;
      let promo = el;
      const parent = el.parentElement;
      if (parent && !parent.querySelector('input[type="email"], input[type="password"], input[name="email"]')) {
        const pText = (parent.innerText || '').trim();
        if (pText.length > 0 && pText.length <= 280 && isPromoText(pText)) promo = parent;
      }
      hide(promo);
    }
  };
  const paintLoginButtons = () => {
    if (document.getElementById('sheetexplorer-login-green')) return;
    const s = document.createElement('style');
    s.id = 'sheetexplorer-login-green';
    s.textContent = `
      button[type="submit"], input[type="submit"] {
        background-color: #22C55E !important;
        border-color: #16A34A !important;
        color: #fff !important;
      }
      html, body { overflow-x: hidden !important; }
    `;
    document.head.appendChild(s);
  };
  const start = () => {
    hideDownloadsAndPrivacy();
    paintLoginButtons();
    const obs = new MutationObserver(() => hideDownloadsAndPrivacy());
    obs.observe(document.documentElement, { childList: true, subtree: true });
    [200, 600, 1200, 2500].forEach(ms => setTimeout(hideDownloadsAndPrivacy, ms));
  };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
  else start();
})();
""";

    /// <summary>Hide WebView2 offscreen but do not dispose it.</summary>
    private void HideBrowserHost()
    {
        // The browser is moved offscreen and shrunk rather than collapsed. Keyboard focus is
        // cleared so keystrokes do not reach the hidden page.
        Browser.IsHitTestVisible = false;
        Browser.Margin = new Thickness(-20000, -20000, 0, 0);
        Browser.Width = 1;
        Browser.Height = 1;
        Browser.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Browser.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        Browser.Visibility = Visibility.Hidden;
        try
        {
            System.Windows.Input.Keyboard.ClearFocus();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Handlers and the timer are removed before the task is settled, so no page event runs after
    /// success. Settling is queued at Background priority. If the URI does not parse, Failed is
    /// raised and the task faults.
    /// </summary>
    private void FinishSuccess(string uri)
    {
        if (_success) return;
        _success = true;
        _finished = true;
        _allowPollTimer?.Stop();
        DetachHandlers();
        ShowStatus("Loading data…");
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var parsed = new Uri(uri);
                _redirectTcs?.TrySetResult(parsed);
                Completed?.Invoke(this, parsed);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                Failed?.Invoke(this, ex);
                _redirectTcs?.TrySetException(ex);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Ignored once the run has ended. Otherwise it shows the error message in the idle panel,
    /// raises Failed and faults the task, so RunAsync throws.
    /// </summary>
    private void Fail(Exception ex)
    {
        if (_success || _finished) return;
        _finished = true;
        _allowPollTimer?.Stop();
        DetachHandlers();
        CrashLog.Write(ex);
        ShowIdle(ex.Message);
        Failed?.Invoke(this, ex);
        _redirectTcs?.TrySetException(ex);
    }

    /// <summary>
    /// Called at the start of each run and on each ending path. It also drops the timer, so a later
    /// run creates a new one.
    /// </summary>
    private void DetachHandlers()
    {
        try
        {
            _allowPollTimer?.Stop();
            _allowPollTimer = null;
            if (Browser.CoreWebView2 == null) return;
            Browser.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            Browser.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
            Browser.CoreWebView2.DOMContentLoaded -= OnDomContentLoaded;
            Browser.CoreWebView2.FrameNavigationCompleted -= OnFrameNavigationCompleted;
        }
        catch
        {
            // ignored
        }
    }

    private bool IsAuthorizationCallback(string uri)
    {
        try
        {
            var parsed = new Uri(uri);
            var query = parsed.Query ?? string.Empty;
            if (!query.Contains("code=", StringComparison.OrdinalIgnoreCase) &&
                !query.Contains("error=", StringComparison.OrdinalIgnoreCase))
                return false;

            return string.Equals(parsed.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(parsed.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(_redirectUri) &&
                    string.Equals(parsed.Host, new Uri(_redirectUri).Host, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The control only reports the click; the owner decides whether to start RunAsync.
    /// </summary>
    private void SignIn_OnClick(object sender, System.Windows.RoutedEventArgs e) =>
        RequestSignIn?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Ignored after success. The task is faulted with an OperationCanceledException instead of
    /// being cancelled, so awaiting RunAsync throws that exception after Cancelled has been raised.
    /// </summary>
    private void Cancel_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_success) return;
        _finished = true;
        DetachHandlers();
        ShowIdle("Sign-in cancelled.");
        Cancelled?.Invoke(this, EventArgs.Empty);
        _redirectTcs?.TrySetException(new OperationCanceledException("Sign-in was cancelled."));
    }
}
