/*
 * Lists and restores items in the web app's Deleted Items view by driving a WebView2 control that
 * is kept rendered but moved off screen. LoadAsync restores saved cookies and checks that the
 * session is not on a login page. It then collects deleted containers from the AJAX responses the
 * page fetches, and falls back to a direct navigation and then a script fetch.
 * ParseDeletedContainers turns those JSON bodies into SheetItem records, and shared helpers
 * resolve IDs, names, types and dates from several possible key spellings. UndeleteAsync opens the
 * same page and runs a generated script that finds the item's row and clicks through a menu to
 * undelete it. That script reports back through one window global, which C# polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public static class SmartsheetTrashWebLoader
{
    /// <summary>
    /// Navigated to directly by LoadAsync when watching the deleted page's own traffic yields
    /// nothing; the script fetch in LoadAsync requests the same path relative to the current
    /// origin.
    /// </summary>
    internal const string DeletedAjaxUrl =
        "https://app.smartsheet.com/b/home?formName=ajax&formAction=fa_loadDeletedContainers&ss_v=534.0.0";

    /// <summary>
    /// Returns the deleted items, newest deletion first with undated ones last, or an empty list
    /// when the page shows a login UI. Cancellation surfaces as an OperationCanceledException from
    /// the waits, after the finally block has collapsed the browser again.
    /// </summary>
    public static async Task<IReadOnlyList<SheetItem>> LoadAsync(
        WebView2 browser,
        Window owner,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(browser);

        // The control is made Visible with a real size so the page lays out, while the large
        // negative margin puts it off screen and IsHitTestVisible keeps clicks away from it.
        await owner.Dispatcher.InvokeAsync(() =>
        {
            browser.Visibility       = Visibility.Visible;
            browser.Width            = 1100;
            browser.Height           = 800;
            browser.Margin           = new Thickness(-5000, -5000, 0, 0);
            browser.IsHitTestVisible = false;
        });

        var env = await SharedWebViewEnvironment.GetAsync();
        await browser.EnsureCoreWebView2Async(env);
        SmartsheetWebSession.ApplyBrowserSettings(browser.CoreWebView2);
        // Cookies are restored before the first navigation so the request to the home page carries
        // the saved session.
        SmartsheetCookieStore.Restore(browser.CoreWebView2);

        // Keyed by item Id, so the same container reported by several responses ends up as one
        // entry, with the last capture winning.
        var found = new ConcurrentDictionary<long, SheetItem>();
        // Holds every body-reading task started by OnResponse, so the method can wait for them
        // before building its result.
        var responseTasks = new ConcurrentBag<Task>();

        // Runs for every response the WebView receives and starts a capture only for the
        // deleted-containers AJAX call, matched by URI substring regardless of case.
        void OnResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var uri = e.Request.Uri ?? string.Empty;
            if (!uri.Contains("fa_loadDeletedContainers", StringComparison.OrdinalIgnoreCase))
                return;

            responseTasks.Add(CaptureDeletedAjaxAsync(e, found, cancellationToken));
        }

        // Attached before any navigation so responses triggered by the first page load are not
        // missed; the finally block detaches it so later navigations of this WebView no longer
        // feed the dictionary.
        browser.CoreWebView2.WebResourceResponseReceived += OnResponse;

        try
        {
            await NavigateAsync(browser.CoreWebView2, "https://app.smartsheet.com/b/home", cancellationToken);
            await Task.Delay(1000, cancellationToken);

            // The one-second delay above gives a redirect to the login page time to render before
            // this check.
            if (await SmartsheetWebSession.IsLoginUiAsync(browser.CoreWebView2))
            {
                CrashLog.Write("TrashWebLoader: login UI — cannot load deleted items");
                return Array.Empty<SheetItem>();
            }

            // Saves the live session's cookies only after the login check passes.
            await SmartsheetCookieStore.CaptureAsync(browser.CoreWebView2);
            // Opening the deleted page makes the web app issue its own fa_loadDeletedContainers
            // request, which OnResponse captures during the three-second wait.
            await NavigateAsync(browser.CoreWebView2, "https://app.smartsheet.com/deleted", cancellationToken);
            await Task.Delay(3000, cancellationToken);

            // The dictionary fills only as capture tasks finish reading bodies, so each fallback
            // is tried while it is still empty.
            if (found.IsEmpty)
            {
                await NavigateAsync(browser.CoreWebView2, DeletedAjaxUrl, cancellationToken);
                await Task.Delay(1500, cancellationToken);
            }

            if (found.IsEmpty)
            {
                // ExecuteScriptAsync does not await a promise, so the fetch runs through
                // RunAsyncScriptAsync, which polls the text back from its global.
                var fallback = await RunAsyncScriptAsync(browser.CoreWebView2, """
  const u = '/b/home?formName=ajax&formAction=fa_loadDeletedContainers&ss_v=534.0.0';
  const r = await fetch(u, {
    credentials: 'include',
    headers: { 'Accept': 'application/json, */*', 'X-Requested-With': 'XMLHttpRequest' }
  });
  window.__seUndelete = await r.text();
""", cancellationToken);
                // The fetch result is the response text encoded as JSON twice, once by
                // JSON.stringify in the poll and once by ExecuteScriptAsync. RunAsyncScriptAsync
                // removes one layer, and MergeAjaxScriptResult removes the other.
                MergeAjaxScriptResult(fallback, found);
            }

            if (responseTasks.Count > 0)
            {
                try
                {
                    // Bounded to four seconds so a response whose body never arrives cannot hold
                    // the load open; a timeout or a faulted capture is swallowed by the catch
                    // below.
                    await Task.WhenAll(responseTasks.ToArray()).WaitAsync(TimeSpan.FromSeconds(4), cancellationToken);
                }
                catch
                {
                    // Best effort — some responses carry no body.
                }
            }

            // Items are filtered again here because the regex-scan path and the per-element
            // mapping each have their own check. OrderByDescending uses DateTimeOffset.MinValue
            // for a null DeletedAt, which sends undated items to the end, and names break ties
            // case-insensitively.
            var loaded = found.Values
                .Where(IsValidDeletedItem)
                .OrderByDescending(i => i.DeletedAt ?? DateTimeOffset.MinValue)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            CrashLog.Write($"TrashWebLoader: captured {loaded.Count} deleted item(s)");
            return loaded;
        }
        finally
        {
            browser.CoreWebView2.WebResourceResponseReceived -= OnResponse;

            // Shrinks and collapses the browser on every exit path, including the early login
            // return and cancellation.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                browser.Width            = 0;
                browser.Height           = 0;
                browser.Visibility       = Visibility.Collapsed;
            });
        }
    }

    /// <summary>
    /// Returns true only when the page script reports that the item's name vanished from the
    /// deleted list. Every exception, cancellation included, is logged and turned into false rather
    /// than thrown.
    /// </summary>
    public static async Task<bool> UndeleteAsync(
        WebView2 browser,
        Window owner,
        SheetItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(item);

        // Uses a larger off-screen viewport than LoadAsync, so more rows and toolbar controls are
        // laid out for the script to find.
        await owner.Dispatcher.InvokeAsync(() =>
        {
            browser.Visibility = Visibility.Visible;
            browser.Width = 1280;
            browser.Height = 900;
            browser.Margin = new Thickness(-4000, -4000, 0, 0);
            browser.IsHitTestVisible = false;
        });

        try
        {
            var env = await SharedWebViewEnvironment.GetAsync();
            await browser.EnsureCoreWebView2Async(env);
            SmartsheetWebSession.ApplyBrowserSettings(browser.CoreWebView2);
            SmartsheetCookieStore.Restore(browser.CoreWebView2);

            // The filter is needed for WebResourceRequested to fire, and here it is used only for
            // logging. It is removed again in the finally block.
            browser.CoreWebView2.AddWebResourceRequestedFilter(
                "https://app.smartsheet.com/*",
                CoreWebView2WebResourceContext.All);

            // Logs writes (POST or PUT) and any URL mentioning undelete, restore or formAction;
            // the inner catch keeps a logging failure from affecting the request.
            void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                try
                {
                    var uri = e.Request.Uri ?? "";
                    var method = e.Request.Method ?? "";
                    if (method == "POST" || method == "PUT"
                        || uri.Contains("undelete", StringComparison.OrdinalIgnoreCase)
                        || uri.Contains("restore", StringComparison.OrdinalIgnoreCase)
                        || uri.Contains("formAction", StringComparison.OrdinalIgnoreCase))
                        CrashLog.Write("Undelete net " + method + " " + uri);
                }
                catch { }
            }

            browser.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            try
            {
                // ExecuteScriptAsync returns location.href as a JSON string literal, so it is
                // unwrapped before the substring checks.
                var urlHint = UnwrapScriptResult(await browser.CoreWebView2.ExecuteScriptAsync("location.href"));
                // Navigates home first only when the WebView is blank, on a login URL or on
                // another site; otherwise the current session page is reused.
                if (string.IsNullOrWhiteSpace(urlHint)
                    || urlHint.Contains("/login", StringComparison.OrdinalIgnoreCase)
                    || !urlHint.Contains("smartsheet.com", StringComparison.OrdinalIgnoreCase))
                {
                    await NavigateAsync(browser.CoreWebView2, "https://app.smartsheet.com/b/home", cancellationToken);
                    await Task.Delay(600, cancellationToken);
                }

                if (await SmartsheetWebSession.IsLoginUiAsync(browser.CoreWebView2))
                {
                    CrashLog.Write("TrashWebLoader undelete: login UI");
                    return false;
                }

                // Re-saves cookies after confirming the session is logged in, as LoadAsync does.
                await SmartsheetCookieStore.CaptureAsync(browser.CoreWebView2);
                await NavigateAsync(browser.CoreWebView2, "https://app.smartsheet.com/deleted", cancellationToken);
                // Waits up to 20 polls of 400 ms (about eight seconds) for the name to appear, and
                // returns anyway so the script's own search still gets its chance.
                await WaitForDeletedItemAsync(browser.CoreWebView2, item.Name, cancellationToken);

                // Up to three runs of the UI script, 700 ms apart. Each run's result object is
                // logged, trimmed to 700 characters, to show which path it took.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var ui = await RunAsyncScriptAsync(browser.CoreWebView2, BuildUndeleteScript(item), cancellationToken);
                    CrashLog.Write($"TrashWebLoader undelete ui #{attempt + 1}: {TrimLog(ui)}");
                    if (ScriptSaysOk(ui))
                        return true;
                    await Task.Delay(700, cancellationToken);
                }

                return false;
            }
            finally
            {
                // Detached and the filter removed before the outer finally resets the control, so
                // no handler survives this call.
                browser.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
                browser.CoreWebView2.RemoveWebResourceRequestedFilter(
                    "https://app.smartsheet.com/*",
                    CoreWebView2WebResourceContext.All);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("TrashWebLoader undelete: " + ex.Message);
            return false;
        }
        finally
        {
            // Also resets the margin to zero, unlike LoadAsync's cleanup.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                browser.Width = 0;
                browser.Height = 0;
                browser.Visibility = Visibility.Collapsed;
                browser.Margin = new Thickness(0);
            });
        }
    }

    /// <summary>Runs async script via global; avoids fragile promise JSON in one evaluate call.</summary>
    private static async Task<string> RunAsyncScriptAsync(CoreWebView2 core, string asyncBody, CancellationToken cancellationToken)
    {
        // Clears the global first so a result left by an earlier run is not read as this run's
        // answer. Every run on a WebView shares this one global, so runs on the same WebView must
        // not overlap.
        await core.ExecuteScriptAsync("window.__seUndelete = undefined;");
        // The body is wrapped in an async arrow function so it may use await and a bare return.
        // Any thrown error becomes {ok:false, error} in the global instead of leaving it undefined
        // until the poll gives up.
        await core.ExecuteScriptAsync(
            "(async () => { try { " + asyncBody + " } "
            + "catch (e) { window.__seUndelete = { ok: false, error: String(e) }; } })();");

        // Polls 120 times at 250 ms, about 30 seconds plus script round trips, before returning a
        // synthetic timeout object that ScriptSaysOk reads as failure.
        for (var i = 0; i < 120; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var poll = await core.ExecuteScriptAsync(
                "window.__seUndelete === undefined ? 'pending' : JSON.stringify(window.__seUndelete)");
            var json = UnwrapScriptResult(poll);
            // The poll script yields the literal text pending until the global is set. Any other
            // value is the JSON.stringify of the result, returned with the outer
            // ExecuteScriptAsync encoding removed.
            if (!string.Equals(json, "pending", StringComparison.Ordinal))
                return json;
            await Task.Delay(250, cancellationToken);
        }

        return """{"ok":false,"timeout":true}""";
    }

    /// <summary>
    /// Removes one layer of JSON string encoding from an ExecuteScriptAsync result. For example,
    /// the raw text "abc" with quotes becomes abc, while an object or number result is returned
    /// unchanged.
    /// </summary>
    private static string UnwrapScriptResult(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return raw!;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.String
                ? doc.RootElement.GetString() ?? raw
                : raw;
        }
        catch
        {
            // When the text is not valid JSON, surrounding quote characters are stripped as a best
            // effort.
            return raw.Trim('"');
        }
    }

    /// <summary>
    /// Exposes the same script text that UndeleteAsync runs. It uses await and return at top level
    /// and reports only through window.__seUndelete, so a caller must run it inside an async
    /// function and read that global.
    /// </summary>
    public static string BuildVisibleUndeleteScript(SheetItem item) => BuildUndeleteScript(item);

    private static string BuildUndeleteScript(SheetItem item)
    {
        // Serializing the name as JSON yields a valid JavaScript string literal, so quotes or
        // backslashes in the name cannot break out of the script. The $$ raw string keeps single
        // braces literal for JavaScript and uses double braces for the C# insertion.
        var nameJs = JsonSerializer.Serialize(item.Name ?? "");
        // The script returns early with wrong-page unless the URL contains /deleted. It looks for
        // a text node equal to the name (trimmed, case-insensitive) across the document, open
        // shadow roots and readable iframes, retrying 12 times at 400 ms. It then selects the row
        // by ticking its first checkbox or clicking the name, and tries an Actions menu, the row's
        // overflow button, then a context menu, in that order. On the first Undelete found it
        // clicks it, clicks a confirm button if one appears, and sets ok to whether the name
        // leaves the page text within about five seconds.
        return $$"""
  const name = String({{nameJs}} || '').trim();
  const want = name.toLowerCase();
  const sleep = (ms) => new Promise(r => setTimeout(r, ms));
  const notes = [];
  const firstLine = (s) => String(s || '').trim().split('\n')[0].replace(/\s+/g, ' ').trim();
  const labelOf = (el) => firstLine(
    (el && el.getAttribute && (el.getAttribute('aria-label') || el.getAttribute('title') || el.getAttribute('data-testid'))) ||
    (el && (el.innerText || el.textContent)) || '');
  const visitDeep = (fn) => {
    const walk = (root) => {
      if (!root) return;
      try { fn(root); } catch {}
      try {
        if (!root.querySelectorAll) return;
        for (const el of root.querySelectorAll('*')) {
          if (el.shadowRoot) walk(el.shadowRoot);
        }
      } catch {}
    };
    walk(document);
    try {
      for (const iframe of document.querySelectorAll('iframe')) {
        try { if (iframe.contentDocument) walk(iframe.contentDocument); } catch {}
      }
    } catch {}
  };
  const allDeep = (sel) => {
    const out = [];
    visitDeep(root => { if (root.querySelectorAll) out.push(...root.querySelectorAll(sel)); });
    return out;
  };
  const clickEl = (el) => {
    if (!el) return false;
    try { el.scrollIntoView({ block: 'center', inline: 'nearest' }); } catch {}
    try { el.focus(); } catch {}
    try { el.click(); } catch {}
    const r = el.getBoundingClientRect();
    const x = r.left + Math.min(16, Math.max(4, r.width / 2));
    const y = r.top + Math.min(10, Math.max(4, r.height / 2));
    const opts = { bubbles: true, cancelable: true, composed: true, view: window, clientX: x, clientY: y, button: 0, buttons: 1 };
    try { el.dispatchEvent(new PointerEvent('pointerdown', { ...opts, pointerId: 1 })); } catch {}
    try { el.dispatchEvent(new MouseEvent('click', opts)); } catch {}
    try { el.dispatchEvent(new PointerEvent('pointerup', { ...opts, pointerId: 1 })); } catch {}
    return true;
  };
  const nameStillListed = () => {
    const lines = String(document.body && document.body.innerText || '').split(/\r?\n/).map(s => s.trim());
    return lines.some(l => l.toLowerCase() === want);
  };
  const findNameEl = () => {
    const hits = [];
    visitDeep(root => {
      try {
        const tw = document.createTreeWalker(root.body || root, NodeFilter.SHOW_TEXT);
        let node;
        while ((node = tw.nextNode())) {
          const t = String(node.textContent || '').trim();
          if (t.toLowerCase() !== want) continue;
          if (node.parentElement) hits.push(node.parentElement);
        }
      } catch {}
    });
    hits.sort((a, b) => firstLine(a.innerText).length - firstLine(b.innerText).length);
    return hits[0] || null;
  };
  const rowOf = (el) => el && (
    el.closest('tr,[role="row"],[class*="Row"],[class*="row"],li,[data-testid*="row"]') ||
    el.parentElement);
  const findByLabel = (re) => allDeep('button,[role="button"],[role="menuitem"],a,li,div,span,[aria-label]')
    .find(e => {
      const lab = labelOf(e);
      const text = firstLine(e.innerText || e.textContent);
      return (re.test(lab) || re.test(text)) && lab.length < 40 && text.length < 40;
    });
  const confirmIfNeeded = async () => {
    await sleep(300);
    const confirm = findByLabel(/^(undelete|restore|ok|yes|confirm)$/i);
    if (confirm && !/actions|deleted items/i.test(labelOf(confirm))) {
      notes.push('confirm:' + labelOf(confirm));
      clickEl(confirm);
      await sleep(400);
    }
  };
  const waitGone = async () => {
    for (let i = 0; i < 12; i++) {
      await sleep(400);
      if (!nameStillListed()) return true;
    }
    return !nameStillListed();
  };
  if (!/\/deleted/i.test(location.href || '')) {
    window.__seUndelete = { ok: false, via: 'wrong-page', href: location.href };
    return;
  }

  let el = findNameEl();
  for (let i = 0; i < 12 && !el; i++) {
    await sleep(400);
    el = findNameEl();
  }
  if (!el) {
    window.__seUndelete = { ok: false, via: 'no-name', href: location.href, body: String(document.body && document.body.innerText || '').slice(0, 240) };
    return;
  }

  const row = rowOf(el) || el;
  notes.push('row:' + firstLine(row.innerText).slice(0, 60));
  try { row.scrollIntoView({ block: 'center' }); } catch {}
  await sleep(150);

  const rowChecks = row.querySelectorAll ? [...row.querySelectorAll('input[type="checkbox"],[role="checkbox"]')] : [];
  const check = rowChecks[0];
  if (check) {
    const on = check.checked || check.getAttribute('aria-checked') === 'true';
    if (!on) clickEl(check);
    notes.push('checked');
    await sleep(350);
  } else {
    clickEl(el);
    notes.push('clicked-name');
    await sleep(250);
  }

  const actions = findByLabel(/^actions$/i);
  if (actions) {
    clickEl(actions);
    notes.push('actions');
    await sleep(450);
  }
  let undelete = findByLabel(/^undelete$/i);
  if (undelete) {
    clickEl(undelete);
    notes.push('undelete:' + (actions ? 'actions' : 'toolbar'));
    await confirmIfNeeded();
    window.__seUndelete = { ok: await waitGone(), via: actions ? 'actions' : 'toolbar', notes, href: location.href };
    return;
  }

  const kebab = [...(row.querySelectorAll ? row.querySelectorAll('button,[aria-label],[role="button"]') : [])]
    .find(b => /more|menu|overflow|options|actions|kebab/i.test(labelOf(b)));
  if (kebab) {
    clickEl(kebab);
    notes.push('kebab');
    await sleep(450);
    undelete = findByLabel(/^undelete$/i);
    if (undelete) {
      clickEl(undelete);
      await confirmIfNeeded();
      window.__seUndelete = { ok: await waitGone(), via: 'kebab', notes, href: location.href };
      return;
    }
  }

  const menuOpts = { bubbles: true, cancelable: true, composed: true, view: window, button: 2, buttons: 2 };
  try { el.dispatchEvent(new MouseEvent('contextmenu', menuOpts)); } catch {}
  try { row.dispatchEvent(new MouseEvent('contextmenu', menuOpts)); } catch {}
  notes.push('contextmenu');
  await sleep(600);
  undelete = findByLabel(/^undelete$/i);
  if (undelete) {
    clickEl(undelete);
    await confirmIfNeeded();
    window.__seUndelete = { ok: await waitGone(), via: 'context', notes, href: location.href };
    return;
  }

  window.__seUndelete = {
    ok: false,
    via: 'no-menu',
    notes,
    href: location.href,
    menus: allDeep('[role="menu"],[role="menuitem"]').map(e => firstLine(e.innerText || e.textContent)).filter(Boolean).slice(0, 8)
  };
""";
    }

    /// <summary>
    /// Decides success from a RunAsyncScriptAsync result, which is normally the JSON of the result
    /// object. A result that is still a JSON string is parsed a second time, and ok counts only
    /// when it is the JSON literal true.
    /// </summary>
    private static bool ScriptSaysOk(string? scriptResult)
    {
        if (string.IsNullOrWhiteSpace(scriptResult))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(scriptResult);
            var jsonText = doc.RootElement.ValueKind == JsonValueKind.String
                ? doc.RootElement.GetString() ?? ""
                : scriptResult;

            using var inner = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonText) ? "{}" : jsonText);
            return inner.RootElement.TryGetProperty("ok", out var okEl)
                   && okEl.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Unparseable text falls back to a case-insensitive search for "ok":true written
            // without spaces.
            return scriptResult.Contains("\"ok\":true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads one captured response body and merges its parsed items into the shared dictionary. It
    /// runs as a fire-and-forget task, so it logs every failure instead of throwing.
    /// </summary>
    private static async Task CaptureDeletedAjaxAsync(
        CoreWebView2WebResourceResponseReceivedEventArgs e,
        ConcurrentDictionary<long, SheetItem> sink,
        CancellationToken cancellationToken)
    {
        try
        {
            var status = e.Response?.StatusCode ?? 0;
            // Only 2xx responses are read; a missing response gives status 0 and is skipped as
            // well.
            if (status is < 200 or >= 300 || e.Response is null)
                return;

            await using var stream = await e.Response.GetContentAsync();
            if (stream is null)
                return;

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync(cancellationToken);
            CrashLog.Write($"TrashWebLoader ajax {status} len={body.Length} :: {TrimLog(body)}");

            // The indexer write replaces any earlier entry with the same Id, so duplicates across
            // responses do not throw.
            foreach (var item in ParseDeletedContainers(body))
                sink[item.Id] = item;
        }
        catch (Exception ex)
        {
            CrashLog.Write("TrashWebLoader response: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses the twice-encoded fetch result. A null or non-JSON input lands in the catch and is
    /// only logged, leaving the dictionary as it was.
    /// </summary>
    private static void MergeAjaxScriptResult(string? scriptResult,
        ConcurrentDictionary<long, SheetItem> sink)
    {
        try
        {
            using var outerDoc = JsonDocument.Parse(scriptResult!);
            var body = outerDoc.RootElement.ValueKind == JsonValueKind.String
                ? outerDoc.RootElement.GetString() ?? ""
                : scriptResult ?? "";
            CrashLog.Write($"TrashWebLoader fetch ajax len={body.Length} :: {TrimLog(body)}");
            foreach (var item in ParseDeletedContainers(body))
                sink[item.Id] = item;
        }
        catch (Exception ex)
        {
            CrashLog.Write("TrashWebLoader fetch merge: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls the page text for a line equal to the item name, ignoring case and surrounding spaces.
    /// Only the named flag ends the wait; ready, href and len are computed for the log line.
    /// </summary>
    private static async Task WaitForDeletedItemAsync(CoreWebView2 core, string itemName, CancellationToken cancellationToken)
    {
        var encoded = JsonSerializer.Serialize(itemName ?? string.Empty);
        for (var attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = await core.ExecuteScriptAsync(
                $$"""
(() => {
  const want = String({{encoded}} || '').trim().toLowerCase();
  const href = location.href || '';
  const text = ((document.body && document.body.innerText) || '');
  const lines = text.split(/\r?\n/).map(s => s.trim().toLowerCase());
  return JSON.stringify({
    ready: /\/deleted/i.test(href) && (lines.includes(want) || /deleted items/i.test(text)),
    href,
    named: lines.includes(want),
    len: text.length
  });
})()
""");
            var json = UnwrapScriptResult(raw);
            try
            {
                using var doc = JsonDocument.Parse(json);
                // GetBoolean throws if named is not a boolean, and that case falls into the catch
                // and is retried like a parse failure.
                if (doc.RootElement.TryGetProperty("named", out var nm) && nm.GetBoolean())
                {
                    CrashLog.Write("TrashWebLoader undelete grid ready :: " + TrimLog(json));
                    return;
                }
            }
            catch
            {
                // Retry while Smartsheet renders its web app grid.
            }

            await Task.Delay(400, cancellationToken);
        }

        CrashLog.Write("TrashWebLoader undelete grid not ready for '" + itemName + "'");
    }

    /// <summary>
    /// Completes when NavigationCompleted fires, after 20 seconds, or on cancellation, without
    /// throwing in any of these cases and without reading IsSuccess. Callers follow with a
    /// Task.Delay on the same token, which is where a cancellation is raised.
    /// </summary>
    private static async Task NavigateAsync(CoreWebView2 core, string url, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView event handler that sets the result.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNav(object? sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
            => tcs.TrySetResult(eventArgs.IsSuccess);

        // Subscribed before Navigate so a quick completion cannot fire before the handler is
        // attached.
        core.NavigationCompleted += OnNav;
        try
        {
            core.Navigate(url);
            using var reg = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            await Task.WhenAny(tcs.Task, Task.Delay(20000, cancellationToken));
        }
        finally
        {
            core.NavigationCompleted -= OnNav;
        }
    }

    /// <summary>
    /// Converts a deleted-containers response body into valid, de-duplicated items; empty,
    /// whitespace or HTML bodies (leading '&lt;') give an empty list. A body that is not valid JSON
    /// throws in Parse, is logged, and also gives an empty list, so the regex scan below runs only
    /// on parseable JSON.
    /// </summary>
    public static List<SheetItem> ParseDeletedContainers(string body)
    {
        var list = new List<SheetItem>();
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            return list;

        try
        {
            using var doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // A responseObj envelope with a nonzero numeric errorCode yields nothing. A null
            // responseObj also yields nothing, while an array is mapped element by element.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("responseObj", out var ro))
            {
                if (root.TryGetProperty("errorCode", out var ec)
                    && ec.ValueKind == JsonValueKind.Number
                    && ec.TryGetInt32(out var code)
                    && code != 0)
                {
                    CrashLog.Write($"TrashWebLoader ajax errorCode={code}");
                    return list;
                }

                if (ro.ValueKind == JsonValueKind.Array)
                {
                    var elementIndex = 0;
                    // Each element is mapped on its own, so a single unmappable element does not
                    // drop the rest of the array.
                    foreach (var el in ro.EnumerateArray())
                    {
                        if (TryMapDeletedContainer(el, out var item))
                            list.Add(item);
                        else if (elementIndex < 3)
                            CrashLog.Write($"TrashWebLoader map-miss[{elementIndex}] keys={DescribeKeys(el)} raw={TrimLog(el.GetRawText())}");
                        // elementIndex counts every element, mapped or not, so only misses among the
                        // first three elements are logged.
                        elementIndex++;
                    }

                    // Dedup keeps the first item for each Id, in first-seen order.
                    return Dedup(list.Where(IsValidDeletedItem).ToList());
                }

                if (ro.ValueKind == JsonValueKind.Null)
                {
                    CrashLog.Write("TrashWebLoader responseObj is null");
                    return list;
                }
            }

            // Prefix blob scan between uniqueID markers.
            foreach (Match m in Regex.Matches(
                       body,
                       @"""uniqueID""\s*:\s*""(?<uid>[^""]+)""(?<tail>[\s\S]{0,500}?)(?=""uniqueID""|$)",
                       RegexOptions.IgnoreCase))
            {
                var uid = m.Groups["uid"].Value;
                // For example "2:123" gives id 123, InferTypeFromUniqueId gives SHEET, and MapType
                // turns that into Sheet; a name found in the tail, such as "name":"Budget",
                // becomes the item's Name.
                var itemId = ParseUniqueId(uid);
                if (itemId is not { } idVal || idVal == 0)
                    continue;

                var name = ExtractNameFromBlob(m.Groups["tail"].Value) ?? $"Deleted item {itemId}";
                list.Add(new SheetItem
                {
                    Id = idVal,
                    Name = name,
                    ItemType = MapType(InferTypeFromUniqueId(uid)),
                    AccessLevel = "OWNER",
                    Location = "Deleted Items",
                });
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("ParseDeletedContainers: " + ex.Message);
        }

        return Dedup(list.Where(IsValidDeletedItem).ToList());
    }

    /// <summary>
    /// Maps one responseObj element, returning false when no positive ID can be resolved or the
    /// item fails IsValidDeletedItem. The out parameter is assigned an empty SheetItem first so it
    /// is set on every path.
    /// </summary>
    private static bool TryMapDeletedContainer(JsonElement el, out SheetItem item)
    {
        item = new SheetItem();
        if (el.ValueKind != JsonValueKind.Object)
            return false;

        // entryId is the trash entry's own ID, kept as TrashItemId. It comes from itemID or
        // itemId, or else from the numeric part of uniqueID.
        var uid = GetString(el, "uniqueID") ?? GetString(el, "uniqueId");
        var entryId = GetLong(el, "itemID") ?? GetLong(el, "itemId") ?? ParseUniqueId(uid);

        // The display ID is tried first, then entryId, then the other ID keys in this order. The
        // first key that holds a number or a numeric string wins.
        long? objectId = GetLong(el, "displayObjectID")
                         ?? GetLong(el, "displayObjectId")
                         ?? entryId
                         ?? GetLong(el, "id")
                         ?? GetLong(el, "tableID")
                         ?? GetLong(el, "tableId")
                         ?? GetLong(el, "containerID")
                         ?? GetLong(el, "containerId")
                         ?? GetLong(el, "directId")
                         ?? GetLong(el, "objectId")
                         ?? GetLong(el, "sheetId");

        JsonElement? wrapper = null;
        // The first wrapper key holding an object is used and ends the search, filling only IDs
        // still missing. A string holding JSON is parsed instead, but the loop continues, so a
        // later wrapper key can replace it.
        foreach (var wrapperKey in new[] { "homeTabItem", "container", "item", "data", "value" })
        {
            if (!el.TryGetProperty(wrapperKey, out var inner))
                continue;

            if (inner.ValueKind == JsonValueKind.Object)
            {
                wrapper = inner;
                objectId ??= GetLong(inner, "displayObjectID")
                             ?? GetLong(inner, "displayObjectId")
                             ?? GetLong(inner, "id")
                             ?? GetLong(inner, "tableID")
                             ?? GetLong(inner, "tableId")
                             ?? GetLong(inner, "containerID")
                             ?? GetLong(inner, "objectId")
                             ?? ParseUniqueId(GetString(inner, "uniqueID"));
                entryId ??= GetLong(inner, "itemID") ?? GetLong(inner, "itemId");
                break;
            }

            if (inner.ValueKind != JsonValueKind.String)
                continue;

            var raw = inner.GetString();
            if (string.IsNullOrWhiteSpace(raw) || !raw.TrimStart().StartsWith('{'))
                continue;

            try
            {
                using var nested = JsonDocument.Parse(raw);
                // Clone copies the element out of the nested document, which is disposed when this
                // using block ends, so wrapper stays valid after the loop.
                inner = nested.RootElement.Clone();
                wrapper = inner;
                objectId ??= GetLong(inner, "id")
                             ?? ParseUniqueId(GetString(inner, "uniqueID"));
            }
            catch
            {
                // Not JSON-backed inner state.
            }
        }

        // The name is looked up on the element, then on the wrapper, then by regex over the
        // element's raw JSON.
        var name = FindBestName(el)
                   ?? (wrapper is { } ht ? FindBestName(ht) : null)
                   ?? ExtractNameFromBlob(el.GetRawText());

        // A last chance for an ID from the uniqueID number; a zero or missing result rejects the
        // element.
        objectId ??= ParseUniqueId(uid);
        if (objectId is not { } resolvedId || resolvedId == 0)
            return false;

        // A blank or junk name is replaced with a placeholder such as "Deleted item 42", so the
        // item still lists under a unique label.
        if (string.IsNullOrWhiteSpace(name) || JunkNames.Contains(name))
            name = $"Deleted item {resolvedId}";

        // An explicit type key on the element or the wrapper wins over the type prefix of
        // uniqueID, and MapType treats a null as Sheet.
        var typeRaw = GetString(el, "type")
                      ?? GetString(el, "objectType")
                      ?? GetString(el, "containerType")
                      ?? (wrapper is { } htt ? GetString(htt, "type") ?? GetString(htt, "objectType") ?? GetString(htt, "containerType") : null)
                      ?? InferTypeFromUniqueId(uid);

        item = new SheetItem
        {
            Id = resolvedId,
            Name = name.Trim(),
            ItemType = MapType(typeRaw),
            AccessLevel = "OWNER",
            Location = "Deleted Items",
            Owner = FindEmailish(el) ?? (wrapper is { } htt2 ? FindEmailish(htt2) : null),
            CreatedBy = FindEmailish(el),
            TrashItemId = entryId,
            TrashUniqueId = uid ?? (entryId is { } e ? $"2:{e}" : null),
            TrashContainerDirectId = GetString(el, "containerDirectId")
                                       ?? (wrapper is { } htc ? GetString(htc, "containerDirectId") : null),
            TrashWorkspaceId = GetLong(el, "workspaceID") ?? GetLong(el, "workspaceId")
                                 ?? (wrapper is { } htw ? GetLong(htw, "workspaceID") ?? GetLong(htw, "workspaceId") : null),
            TrashWorkspaceDirectId = GetString(el, "workspaceDirectId")
                                       ?? (wrapper is { } htwd ? GetString(htwd, "workspaceDirectId") : null),
            WorkspaceId = GetLong(el, "workspaceID") ?? GetLong(el, "workspaceId")
                              ?? (wrapper is { } htwd2 ? GetLong(htwd2, "workspaceID") ?? GetLong(htwd2, "workspaceId") : null),
            Permalink = GetString(el, "permalink")
                          ?? (wrapper is { } htp ? GetString(htp, "permalink") : null),
            DeletedAt = GetDate(el, "deletedDate") ?? GetDate(el, "deletedAt") ?? GetDate(el, "dateDeleted") ?? GetDate(el, "modifyDateTime")
                        ?? (wrapper is { } htd ? GetDate(htd, "deletedDate") ?? GetDate(htd, "deletedAt") ?? GetDate(htd, "dateDeleted") ?? GetDate(htd, "modifyDateTime") : null),
            ModifiedAt = GetDate(el, "modifiedAt")
                         ?? (wrapper is { } htm ? GetDate(htm, "modifiedAt") : null),
            IsFavorite = false,
        };

        return IsValidDeletedItem(item);
    }

    /// <summary>
    /// Returns the first non-blank, non-junk string of at most 160 characters under a known name
    /// key. Failing that, it takes any string property whose key contains name or title, in
    /// document order.
    /// </summary>
    private static string? FindBestName(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var key in new[] { "name", "displayName", "title", "label", "text", "containerName", "sheetName", "reportName", "sightName", "workspaceName" })
        {
            var s = GetString(el, key);
            if (!string.IsNullOrWhiteSpace(s) && !JunkNames.Contains(s) && s.Length <= 160)
                return s;
        }

        foreach (var prop in el.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.String)
                continue;
            if (!prop.Name.Contains("name", StringComparison.OrdinalIgnoreCase)
                && !prop.Name.Contains("title", StringComparison.OrdinalIgnoreCase))
                continue;

            var s = prop.Value.GetString();
            if (!string.IsNullOrWhiteSpace(s) && !JunkNames.Contains(s) && s.Length is > 0 and <= 160)
                return s;
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-blank string among these keys in this order, without checking its
    /// format.
    /// </summary>
    private static string? FindEmailish(JsonElement el)
    {
        foreach (var key in new[] { "deletedBy", "ownerName", "ownerEmail", "owner", "createdBy", "email" })
        {
            var s = GetString(el, key);
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }

        return null;
    }

    private static string? ExtractNameFromBlob(string blob)
    {
        foreach (Match m in Regex.Matches(
                     blob,
                     "\"(?:name|displayName|title|label|containerName|sheetName)\"\\s*:\\s*\"(?<n>[^\"]{1,160})\"",
                     RegexOptions.IgnoreCase))
        {
            var name = Regex.Unescape(m.Groups["n"].Value);
            if (!JunkNames.Contains(name)
                && !Regex.IsMatch(name, "days left on your|upgrade now|business plan trial", RegexOptions.IgnoreCase))
                return name;
        }

        return null;
    }

    /// <summary>
    /// Builds a diagnostic key list for map-miss logs. For example {"id":1,"data":{"x":2}} gives
    /// id:Number|data:Object|data.{x}, one level deep only.
    /// </summary>
    private static string DescribeKeys(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
            return el.ValueKind.ToString();

        var keys = new List<string>();
        foreach (var prop in el.EnumerateObject())
        {
            keys.Add($"{prop.Name}:{prop.Value.ValueKind}");
            if (prop.Value.ValueKind == JsonValueKind.Object)
                keys.Add(prop.Name + ".{" + string.Join(",", prop.Value.EnumerateObject().Select(x => x.Name)) + "}");
        }

        return string.Join("|", keys);
    }

    /// <summary>
    /// Accepts an item only with a positive Id and a trimmed name of at most 160 characters. The
    /// name must not be a junk label or match banner, help or sign-in text.
    /// </summary>
    public static bool IsValidDeletedItem(SheetItem item)
    {
        if (item.Id <= 0 || string.IsNullOrWhiteSpace(item.Name))
            return false;

        var name = item.Name.Trim();
        if (JunkNames.Contains(name))
            return false;
        if (name.Length > 160)
            return false;
        if (Regex.IsMatch(name, "days left on your|upgrade now|business plan trial|gethelp|sign in|log in", RegexOptions.IgnoreCase))
            return false;

        return true;
    }

    private static List<SheetItem> Dedup(List<SheetItem> list)
        => list.GroupBy(i => i.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// Reads the part after the first colon, or the whole string when there is no colon. For
    /// example "2:123" gives 123, "123" gives 123, and "2:0", "2:abc" or "a:b:c" give null.
    /// </summary>
    private static long? ParseUniqueId(string? uniqueId)
    {
        if (string.IsNullOrWhiteSpace(uniqueId))
            return null;
        var parts = uniqueId.Split(':', 2);
        var raw = parts.Length == 2 ? parts[1] : parts[0];
        return long.TryParse(raw, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Maps the prefix before the first colon to a type word. A string without a colon is its own
    /// prefix, so "123" gives null, and non-numeric prefixes are matched by the words sheet, report
    /// or sight.
    /// </summary>
    private static string? InferTypeFromUniqueId(string? uniqueId)
    {
        if (string.IsNullOrWhiteSpace(uniqueId))
            return null;

        var type = uniqueId.Split(':', 2)[0];
        return type switch
        {
            "1" => "FOLDER",
            "2" => "SHEET",
            "3" => "REPORT",
            "4" => "TEMPLATE",
            "8" or "12" => "SIGHT",
            _ when type.Contains("sheet", StringComparison.OrdinalIgnoreCase) => "SHEET",
            _ when type.Contains("report", StringComparison.OrdinalIgnoreCase) => "REPORT",
            _ when type.Contains("sight", StringComparison.OrdinalIgnoreCase) => "SIGHT",
            _ => null,
        };
    }

    /// <summary>
    /// Normalizes a raw type to a display type, defaulting to Sheet for null, blank or unknown
    /// values. The order of checks decides overlaps, so any value containing REPORT becomes Report
    /// before the other words are tested.
    /// </summary>
    private static string MapType(string? typeRaw)
    {
        if (string.IsNullOrWhiteSpace(typeRaw))
            return "Sheet";

        var t = typeRaw.ToUpperInvariant();
        if (t.Contains("REPORT") || t == "3") return "Report";
        if (t.Contains("SIGHT") || t.Contains("DASH") || t == "8" || t == "12") return "Dashboard";
        if (t.Contains("WORKSPACE")) return "Workspace";
        if (t.Contains("FOLDER")) return "Folder";
        if (t.Contains("TEMPLATE")) return "Template";
        return "Sheet";
    }

    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int64 or a string that parses as a long; every other kind
    /// gives null.
    /// </summary>
    private static long? GetLong(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Parses date strings with DateTimeOffset.TryParse. A number above 10,000,000,000 is read as
    /// Unix milliseconds and anything smaller as Unix seconds, so a 13-digit value counts as
    /// milliseconds and a 10-digit one as seconds.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(v.GetString(), out var s)) return s;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var unixTime))
            return unixTime > 10_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(unixTime) : DateTimeOffset.FromUnixTimeSeconds(unixTime);
        return null;
    }

    /// <summary>
    /// Caps logged text at 700 characters plus an ellipsis so large response bodies stay readable
    /// in the log.
    /// </summary>
    private static string TrimLog(string s) => s.Length <= 700 ? s : s[..700] + "…";

    /// <summary>
    /// Labels that can be picked up from page chrome or column headers instead of real item names,
    /// matched case-insensitively. They are rejected as names everywhere, and an item carrying one
    /// is dropped.
    /// </summary>
    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Name", "Deleted By", "Browse", "Home", "Search", "Deleted Items", "Trash",
        "Location", "Owner", "Access", "Modified", "Created", "View", "Link",
        "Upgrade", "Help", "Settings", "Account", "success", "true", "false",
    };
}
