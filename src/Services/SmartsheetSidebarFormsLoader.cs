/*
 * Finds the forms linked to a set of sheets by driving a WebView2 browser through the Smartsheet
 * web app and reading both what its pages show and what they receive over the network. LoadAsync
 * moves the browser off-screen, restores the session, then visits each target sheet, waits until
 * the page looks loaded, and runs an injected DOM script that opens the forms panel and reports
 * candidate form names as JSON. While it runs, a response listener reads matching network replies
 * for form data and for sheet web URLs, which later visits then use. Injected scripts run without
 * being awaited and leave their result in a window global that the C# side polls, unwraps and
 * parses; ParseScrape links each name to a sheet and Dedup merges the results of both paths.
 * ScrapeOpenViewAsync and ActivateFormAsync reuse the same scrape and click approach on whatever
 * page is already open.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Holds no state of its own: every call receives the browser and the sheet lists, and the
/// collections that link the response listener to the visit loop are created fresh inside each
/// LoadAsync call.
/// </summary>
public static class SmartsheetSidebarFormsLoader
{
    /// <summary>
    /// Returns the forms found for the entries in sheets that are sheets and not forms. It returns
    /// an empty list without touching the browser when no such entry exists, and also when the page
    /// shows a login UI. owner's dispatcher is used for every change to the control's layout
    /// properties. Cancellation surfaces as an exception from the checks and delays in the loop,
    /// and the finally block hides the browser again on every exit path.
    /// </summary>
    public static async Task<IReadOnlyList<SheetFormInfo>> LoadAsync(
        WebView2 browser,
        Window owner,
        IReadOnlyList<SheetItem> sheets,
        IReadOnlyList<WorkspaceInfo> workspaces,
        CancellationToken cancellationToken = default)
    {
        // A null browser throws here, before any UI property is changed.
        ArgumentNullException.ThrowIfNull(browser);
        // Forms in the input list are filtered out, so they are never navigated to and never serve
        // as parents; an empty result short-circuits before the browser is shown.
        var targets = sheets.Where(s => s.IsSheet && !s.IsForm).ToList();
        if (targets.Count == 0)
            return Array.Empty<SheetFormInfo>();

        // Layout properties must be set on the dispatcher thread. The control stays Visible at
        // 1400 by 900 so the page lays out at a desktop size, the large negative margin keeps it
        // off-screen, and turning off hit testing keeps it from taking mouse input.
        await owner.Dispatcher.InvokeAsync(() =>
        {
            browser.Visibility = Visibility.Visible;
            browser.Width = 1400;
            browser.Height = 900;
            browser.Margin = new Thickness(-5000, -5000, 0, 0);
            browser.IsHitTestVisible = false;
        });

        // EnsureCoreWebView2Async has to finish before CoreWebView2 is used. Settings and cookies
        // are applied before any navigation below, so the first request already carries the
        // restored session.
        var env = await SharedWebViewEnvironment.GetAsync();
        await browser.EnsureCoreWebView2Async(env);
        SmartsheetWebSession.ApplyBrowserSettings(browser.CoreWebView2);
        SmartsheetCookieStore.Restore(browser.CoreWebView2);

        // found gathers forms from both the DOM scrape and the network listener, and webUrls maps
        // a sheet id to a web URL read from responses. Both are concurrent collections because the
        // response captures run as separate tasks; responseTasks keeps those tasks so they can be
        // awaited before the result is built.
        var found = new ConcurrentBag<SheetFormInfo>();
        var webUrls = new ConcurrentDictionary<long, string>();
        var responseTasks = new ConcurrentBag<Task>();
        // The handler is held in a variable so the same delegate can be removed in the finally
        // block.
        EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> onResponse = (_, e) =>
        {
            var uri = e.Request.Uri ?? string.Empty;
            // Only URLs accepted by LooksLikeFormPayload have their bodies read; every other
            // response is ignored at once.
            if (!LooksLikeFormPayload(uri))
                return;
            // The event handler is synchronous, so the capture task is not awaited here but stored
            // and awaited after the visit loop.
            responseTasks.Add(CaptureJsonAsync(e, found, targets, webUrls, cancellationToken));
        };
        browser.CoreWebView2.WebResourceResponseReceived += onResponse;
        try
        {
            // ExecuteScriptAsync returns location.href as a JSON string literal, which is
            // unwrapped first. A blank URL, a deleted or login page, or any page off the site
            // sends the browser to the home page, and the 600 ms pause gives that page time to
            // start running before the login check.
            var href = UnwrapScriptResult(await browser.CoreWebView2.ExecuteScriptAsync("location.href"));
            if (string.IsNullOrWhiteSpace(href) ||
                href.Contains("/deleted", StringComparison.OrdinalIgnoreCase) ||
                href.Contains("/login", StringComparison.OrdinalIgnoreCase) ||
                !href.Contains("smartsheet.com", StringComparison.OrdinalIgnoreCase))
            {
                await NavigateAsync(browser.CoreWebView2, "https://app.smartsheet.com/b/home", cancellationToken);
                await Task.Delay(600, cancellationToken);
            }

            // The login check comes after the possible navigation, so it sees the page the loop
            // would start from; the finally block still restores the browser on this early return.
            if (await SmartsheetWebSession.IsLoginUiAsync(browser.CoreWebView2))
            {
                CrashLog.Write("Sidebar forms: login UI — cannot fetch");
                return Array.Empty<SheetFormInfo>();
            }

            // Cookies are saved only once the session is known not to be on the login UI.
            await SmartsheetCookieStore.CaptureAsync(browser.CoreWebView2);

            // Sheets are visited one after another because they share the single browser instance.
            foreach (var sheet in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // webUrls may already hold a URL captured from responses seen on the home page or
                // on an earlier sheet's page.
                var url = ResolveSheetBrowseUrl(sheet, webUrls);
                await NavigateAsync(browser.CoreWebView2, url, cancellationToken);
                await WaitForSheetUiAsync(browser.CoreWebView2, sheet.Name, cancellationToken);
                // The retry runs only when the page is not ready, a captured URL exists for this
                // sheet, and it differs from the URL just tried without regard to case, so the
                // same address is not reloaded. The captured URL can arrive while the first
                // navigation is still loading.
                if (!await IsSheetUiReadyAsync(browser.CoreWebView2, sheet.Name, cancellationToken) &&
                    webUrls.TryGetValue(sheet.Id, out var alt) &&
                    !string.Equals(alt, url, StringComparison.OrdinalIgnoreCase))
                {
                    CrashLog.Write($"Sidebar forms retry web url for '{sheet.Name}' :: {alt}");
                    await NavigateAsync(browser.CoreWebView2, alt, cancellationToken);
                    await WaitForSheetUiAsync(browser.CoreWebView2, sheet.Name, cancellationToken);
                }

                // Last fallback: open the first workspace that has a permalink, wait, click the
                // element whose first text line equals the sheet name, and wait again. The
                // workspace chosen does not depend on which sheet is being loaded.
                if (!await IsSheetUiReadyAsync(browser.CoreWebView2, sheet.Name, cancellationToken))
                {
                    var wsUrl = workspaces
                        .Select(w => w.Permalink)
                        .Where(u => !string.IsNullOrWhiteSpace(u))
                        .FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(wsUrl))
                    {
                        CrashLog.Write($"Sidebar forms via workspace for '{sheet.Name}' :: {wsUrl}");
                        await NavigateAsync(browser.CoreWebView2, wsUrl, cancellationToken);
                        await WaitForSheetUiAsync(browser.CoreWebView2, sheet.Name, cancellationToken);
                        await ClickNamedAsync(browser.CoreWebView2, sheet.Name, cancellationToken);
                        await WaitForSheetUiAsync(browser.CoreWebView2, sheet.Name, cancellationToken);
                    }
                }

                // The scrape runs up to 5 times, 700 ms apart, because the forms panel fills in
                // after it opens. The loop stops at the first attempt that finds any form. Every
                // attempt passes all targets, not just the current sheet, so a form can be matched
                // to any sheet by its name prefix. The current sheet goes first, because the
                // script links panel rows and form links without a name prefix to the first sheet.
                var ordered = targets.OrderBy(t => t.Id != sheet.Id).ToList();
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    var raw = await RunDomScrapeAsync(browser.CoreWebView2, ordered, cancellationToken);
                    CrashLog.Write($"Sidebar forms sheet '{sheet.Name}' #{attempt + 1} :: {TrimLog(raw)}");
                    // ParseScrape links by exact parent name first and then by name prefix; with
                    // more than one target, a form whose parent matches no sheet and whose name
                    // starts with no sheet name is dropped.
                    var parsed = ParseScrape(raw, ordered);
                    foreach (var f in parsed)
                        found.Add(f);
                    // Results are added before this test, so the forms of the attempt that ends
                    // the loop are kept; any non-empty parse stops the retries, even if it only
                    // repeats forms found earlier.
                    if (parsed.Count > 0)
                        break;
                    await Task.Delay(700, cancellationToken);
                }
            }

            // After all visits the pending network captures get up to 2 seconds to finish. A
            // timeout, a failed capture or a cancellation during this wait is caught, so the DOM
            // results are still returned; tasks added after the ToArray snapshot are not awaited.
            if (responseTasks.Count > 0)
            {
                try
                {
                    await Task.WhenAll(responseTasks.ToArray()).WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
                }
                catch
                {
                    /* ignore */
                }
            }

            // Dedup runs over a snapshot of the bag, so a capture that finishes after this line is
            // not included.
            var result = Dedup(found.ToList(), targets);
            CrashLog.Write($"Sidebar forms: captured {result.Count} form(s)");
            return result;
        }
        finally
        {
            // The listener is removed before the browser is hidden, so no new captures start; the
            // control is then shrunk to zero size and hidden on the dispatcher thread.
            browser.CoreWebView2.WebResourceResponseReceived -= onResponse;
            await owner.Dispatcher.InvokeAsync(() =>
            {
                browser.Width = 0;
                browser.Height = 0;
                browser.Visibility = Visibility.Hidden;
            });
        }
    }

    /// <summary>
    /// Scrapes the page already open in the browser without navigating, returning empty when
    /// CoreWebView2 is not initialized. Math.Max makes at least one attempt even when maxAttempts
    /// is zero or negative. It returns the first non-empty deduplicated result, otherwise the last
    /// empty one; with the default of 12 attempts that is about 9 seconds of delays plus the time
    /// of each scrape. sheets is passed in its given order, so its first sheet becomes the script's
    /// default parent.
    /// </summary>
    public static async Task<IReadOnlyList<SheetFormInfo>> ScrapeOpenViewAsync(
        WebView2 browser,
        IReadOnlyList<SheetItem> sheets,
        CancellationToken cancellationToken = default,
        int maxAttempts = 12)
    {
        if (browser.CoreWebView2 == null)
            return Array.Empty<SheetFormInfo>();

        IReadOnlyList<SheetFormInfo> found = Array.Empty<SheetFormInfo>();
        for (var attempt = 0; attempt < Math.Max(1, maxAttempts); attempt++)
        {
            var raw = await RunDomScrapeAsync(browser.CoreWebView2, sheets, cancellationToken);
            CrashLog.Write($"Sidebar forms open-tab #{attempt + 1} :: {TrimLog(raw)}");
            // Each attempt is parsed and deduplicated on its own; nothing is carried over between
            // attempts.
            found = Dedup(ParseScrape(raw, sheets), sheets);
            if (found.Count > 0)
                return found;
            await Task.Delay(750, cancellationToken);
        }
        return found;
    }

    /// <summary>
    /// Clicks the element whose first text line equals formName, making up to 10 attempts with a
    /// 600 ms pause between them. Each attempt polls the script's result 15 times at 100 ms. It
    /// returns true once the result reports ok, after a 400 ms pause that gives the click time to
    /// take effect, and false for a blank name, an uninitialized browser or when every attempt
    /// fails.
    /// </summary>
    public static async Task<bool> ActivateFormAsync(
        WebView2 browser,
        string formName,
        CancellationToken cancellationToken = default)
    {
        if (browser.CoreWebView2 == null || string.IsNullOrWhiteSpace(formName))
            return false;

        var script = BuildActivateFormScript(formName);
        for (var attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The global is cleared before each run so a result left by an earlier attempt is not
            // read as this attempt's result.
            await browser.CoreWebView2.ExecuteScriptAsync("window.__seActivateForm = undefined;");
            // The async wrapper lets ExecuteScriptAsync return at once, and the catch turns a
            // thrown error into an ok:false result instead of leaving the poll stuck on pending.
            await browser.CoreWebView2.ExecuteScriptAsync(
                $"(async () => {{ try {{ {script} }} catch (e) {{ window.__seActivateForm = {{ ok: false, error: String(e) }}; }} }})();");
            string? raw = null;
            // Polls for up to 1.5 seconds. If the script has not finished, raw stays "pending",
            // which fails the ok check below.
            for (var i = 0; i < 15; i++)
            {
                var poll = await browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__seActivateForm === undefined ? 'pending' : JSON.stringify(window.__seActivateForm)");
                raw = UnwrapScriptResult(poll);
                if (!string.Equals(raw, "pending", StringComparison.Ordinal))
                    break;
                await Task.Delay(100, cancellationToken);
            }

            CrashLog.Write($"Activate form '{formName}' #{attempt + 1} :: {TrimLog(raw ?? "")}");
            // A substring test on the JSON text: JSON.stringify writes no spaces, so a successful
            // result contains the key and value exactly as "ok":true.
            if (raw != null && raw.Contains("\"ok\":true", StringComparison.Ordinal))
            {
                await Task.Delay(400, cancellationToken);
                return true;
            }

            await Task.Delay(600, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring checks on the URL; for example, a URL containing /b/form or
    /// formId= passes, one with only view=grid fails, and a null or blank URL fails.
    /// </summary>
    public static bool LooksLikeFormUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        return url.Contains("/b/form", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/forms/", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("formId=", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("view=form", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name is embedded through JsonSerializer.Serialize, so quotes and backslashes in it
    /// become a valid JavaScript string literal. The script searches the body, nested shadow roots
    /// and each iframe document it can reach, and keeps the element whose first text line equals
    /// the name with the shortest full text of at most 120 characters. For example, a row whose
    /// text is the form name followed by a line of 3 submissions beats the larger panel that
    /// contains it, because its text is shorter. It both calls click() and dispatches a bubbling
    /// MouseEvent.
    /// </summary>
    private static string BuildActivateFormScript(string formName)
    {
        var nameJson = JsonSerializer.Serialize(formName);
        return
            $"const want = String({nameJson} || '').trim().toLowerCase();\r\n" +
            "let best = null;\r\n" +
            "let bestLen = 1e9;\r\n" +
            "const visit = (root) => {\r\n" +
            "  if (!root) return;\r\n" +
            "  try {\r\n" +
            "    const walker = document.createTreeWalker(root, NodeFilter.SHOW_ELEMENT);\r\n" +
            "    let el;\r\n" +
            "    while ((el = walker.nextNode())) {\r\n" +
            "      const t = String(el.innerText || el.textContent || '').trim();\r\n" +
            "      const first = t.split('\\n')[0].trim();\r\n" +
            "      if (first.toLowerCase() === want && t.length < bestLen && t.length <= 120) {\r\n" +
            "        best = el;\r\n" +
            "        bestLen = t.length;\r\n" +
            "      }\r\n" +
            "      if (el.shadowRoot) visit(el.shadowRoot);\r\n" +
            "    }\r\n" +
            "  } catch {}\r\n" +
            "};\r\n" +
            "visit(document.body);\r\n" +
            "try {\r\n" +
            "  for (const iframe of document.querySelectorAll('iframe')) {\r\n" +
            "    try { if (iframe.contentDocument) visit(iframe.contentDocument.body); } catch {}\r\n" +
            "  }\r\n" +
            "} catch {}\r\n" +
            "if (best) {\r\n" +
            "  best.click();\r\n" +
            "  best.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, view: window }));\r\n" +
            "  window.__seActivateForm = { ok: true, text: String(best.innerText || '').slice(0, 80), href: location.href };\r\n" +
            "} else {\r\n" +
            "  window.__seActivateForm = { ok: false, href: location.href };\r\n" +
            "}";
    }

    /// <summary>
    /// Sends the sheet ids and names as a JSON literal, clears the result global, starts the scrape
    /// script and polls every 100 ms up to 40 times, about 4 seconds, while the script itself
    /// sleeps 1.55 seconds after its clicks. A script that never reports yields a synthetic timeout
    /// object; it has no forms array, so ParseScrape turns it into an empty list.
    /// </summary>
    private static async Task<string> RunDomScrapeAsync(
        CoreWebView2 core,
        IReadOnlyList<SheetItem> sheets,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new
        {
            sheets = sheets.Select(s => new { id = s.Id, name = s.Name })
        });

        await core.ExecuteScriptAsync("window.__seDomForms = undefined;");
        await core.ExecuteScriptAsync(
            $"(async () => {{ try {{ {BuildDomScrapeScript(payload)} }} catch (e) {{ window.__seDomForms = {{ ok: false, error: String(e) }}; }} }})();");

        for (var i = 0; i < 40; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var poll = await core.ExecuteScriptAsync(
                "window.__seDomForms === undefined ? 'pending' : JSON.stringify(window.__seDomForms)");
            var raw = UnwrapScriptResult(poll);
            if (!string.Equals(raw, "pending", StringComparison.Ordinal))
                return raw;
            await Task.Delay(100, cancellationToken);
        }

        return "{\"ok\":false,\"timeout\":true}";
    }

    /// <summary>
    /// The script clicks a Forms control, preferring the one furthest to the right, then a Manage
    /// forms control, waiting 550 ms and then 1000 ms. It then gathers candidate names from panel
    /// elements whose text mentions a number of submissions, from links whose href looks like a
    /// form, from a sheet name followed by "data" found in the page text, and from any text node,
    /// attribute or page line that starts with a sheet name. Each candidate goes through add, which
    /// filters and assigns a parent. The result object also carries the diagnostics matched,
    /// clicked, textCount and sample, which ParseScrape logs.
    /// </summary>
    private static string BuildDomScrapeScript(string payloadJson)
    {
        // In add, a name that is blank, longer than 80 characters, junk, or equal to a known sheet
        // name is skipped. With sheets Budget and Intake, a name "Intake Survey" without a parent
        // takes Intake by prefix, since the sheet name has at least 3 characters and differs from
        // the name; a name "Feedback" matches no prefix and falls back to Budget, the first sheet.
        // Panel rows and form links pass the first sheet explicitly, so they are never matched by
        // prefix. A repeated name and parent pair, compared without case, is ignored.
        return
            $"const data = {payloadJson};\r\n" +
            "const sheets = data.sheets || [];\r\n" +
            "const defaultParent = sheets[0] ? String(sheets[0].name || '') : '';\r\n" +
            "const known = new Set(sheets.map(s => String(s.name || '').trim().toLowerCase()).filter(Boolean));\r\n" +
            "const junk = /@|\\bago\\b|workspace items|^home$|^search$|^browse$|^recents$|^favorites$|^create$|^more$|^help$|^upgrade$|^file$|^grid$|^filter$|^arial$|^\\d{1,2}$|an error has occurred|^(forms|\\+?\\s*create form|manage forms|checking forms|primary column)$/i;\r\n" +
            "const forms = [];\r\n" +
            "const matched = [];\r\n" +
            "const clicked = [];\r\n" +
            "const sleep = (ms) => new Promise(r => setTimeout(r, ms));\r\n" +
            "const isFormHref = (href) => {\r\n" +
            "  const h = String(href || '').toLowerCase();\r\n" +
            "  return /\\/b\\/form|\\/forms\\/\\d+|formid=|view=form/.test(h);\r\n" +
            "};\r\n" +
            "const add = (name, parent, href, id) => {\r\n" +
            "  name = String(name || '').split('\\n')[0].trim();\r\n" +
            "  parent = String(parent || '').split('\\n')[0].trim();\r\n" +
            "  if (!name || name.length > 80 || junk.test(name) || /\\d+\\s+submissions/i.test(name)) return;\r\n" +
            "  if (known.has(name.toLowerCase())) return;\r\n" +
            "  if (!parent) {\r\n" +
            "    for (const sheet of sheets) {\r\n" +
            "      const p = String(sheet.name || '');\r\n" +
            "      if (p.length >= 3 && name.toLowerCase().startsWith(p.toLowerCase()) && name.toLowerCase() !== p.toLowerCase()) {\r\n" +
            "        parent = sheet.name;\r\n" +
            "        break;\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (!parent && defaultParent && name.toLowerCase() !== defaultParent.toLowerCase()) parent = defaultParent;\r\n" +
            "  if (!parent || name.toLowerCase() === parent.toLowerCase()) return;\r\n" +
            "  if (forms.some(f => f.name.toLowerCase() === name.toLowerCase() && f.parent.toLowerCase() === parent.toLowerCase())) return;\r\n" +
            "  forms.push({ name, parent, href: href || '', id: id || 0 });\r\n" +
            "};\r\n" +
            "const labelOf = (el) => String((el && (el.getAttribute && (el.getAttribute('aria-label') || el.getAttribute('title') || el.getAttribute('data-testid')))) || (el && (el.innerText || el.textContent)) || '').replace(/\\s+/g, ' ').trim();\r\n" +
            "const visitDeep = (fn) => {\r\n" +
            "  const walk = (root) => {\r\n" +
            "    if (!root) return;\r\n" +
            "    try { fn(root); } catch {}\r\n" +
            "    try {\r\n" +
            "      if (!root.querySelectorAll) return;\r\n" +
            "      for (const el of root.querySelectorAll('*')) {\r\n" +
            "        if (el.shadowRoot) walk(el.shadowRoot);\r\n" +
            "      }\r\n" +
            "    } catch {}\r\n" +
            "  };\r\n" +
            "  walk(document);\r\n" +
            "  try {\r\n" +
            "    for (const iframe of document.querySelectorAll('iframe')) {\r\n" +
            "      try { if (iframe.contentDocument) walk(iframe.contentDocument); } catch {}\r\n" +
            "    }\r\n" +
            "  } catch {}\r\n" +
            "};\r\n" +
            "const allDeep = (sel) => {\r\n" +
            "  const out = [];\r\n" +
            "  visitDeep(root => {\r\n" +
            "    if (root.querySelectorAll) out.push(...root.querySelectorAll(sel));\r\n" +
            "  });\r\n" +
            "  return out;\r\n" +
            "};\r\n" +
            "const clickBy = (re, preferRight) => {\r\n" +
            "  const matches = allDeep('button, [role=\"button\"], a, [aria-label], [title], [data-testid], [data-client-id]')\r\n" +
            "    .filter(e => re.test(labelOf(e)) && labelOf(e).length < 80);\r\n" +
            "  if (preferRight) {\r\n" +
            "    matches.sort((a, b) => (b.getBoundingClientRect().left || 0) - (a.getBoundingClientRect().left || 0));\r\n" +
            "  }\r\n" +
            "  const el = matches[0];\r\n" +
            "  if (!el) return false;\r\n" +
            "  try { el.scrollIntoView({ block: 'nearest', inline: 'nearest' }); } catch {}\r\n" +
            "  el.click();\r\n" +
            "  el.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, view: window }));\r\n" +
            "  clicked.push(labelOf(el).slice(0, 60));\r\n" +
            "  return true;\r\n" +
            "};\r\n" +
            "clickBy(/^(forms)$/i, true) || clickBy(/\\bforms\\b/i, true);\r\n" +
            "await sleep(550);\r\n" +
            "clickBy(/^manage forms$/i, false) || clickBy(/\\bmanage forms\\b/i, false);\r\n" +
            "await sleep(1000);\r\n" +
            "\r\n" +
            "const collectText = (root, sink) => {\r\n" +
            "  if (!root) return;\r\n" +
            "  try {\r\n" +
            "    const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);\r\n" +
            "    let node;\r\n" +
            "    while ((node = walker.nextNode())) {\r\n" +
            "      const t = String(node.textContent || '').trim();\r\n" +
            "      if (t && t.length >= 2 && t.length <= 80) sink.push(t);\r\n" +
            "    }\r\n" +
            "  } catch {}\r\n" +
            "  try {\r\n" +
            "    const els = root.querySelectorAll ? root.querySelectorAll('*') : [];\r\n" +
            "    for (const el of els) {\r\n" +
            "      if (el.shadowRoot) collectText(el.shadowRoot, sink);\r\n" +
            "      for (const attr of ['aria-label', 'title', 'data-name', 'data-title']) {\r\n" +
            "        const t = String(el.getAttribute && el.getAttribute(attr) || '').trim();\r\n" +
            "        if (t && t.length >= 2 && t.length <= 80) sink.push(t);\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  } catch {}\r\n" +
            "};\r\n" +
            "\r\n" +
            "const findHref = (name) => {\r\n" +
            "  const want = String(name || '').toLowerCase();\r\n" +
            "  let found = '';\r\n" +
            "  visitDeep(root => {\r\n" +
            "    if (found || !root.querySelectorAll) return;\r\n" +
            "    for (const a of root.querySelectorAll('a[href]')) {\r\n" +
            "      const t = String(a.innerText || a.textContent || a.getAttribute('aria-label') || '').split('\\n')[0].trim();\r\n" +
            "      const href = String(a.href || a.getAttribute('href') || '');\r\n" +
            "      if (t.toLowerCase() === want && isFormHref(href)) { found = href; return; }\r\n" +
            "      if (t.toLowerCase() === want && href && !/view=grid/i.test(href) && !found) found = href;\r\n" +
            "    }\r\n" +
            "  });\r\n" +
            "  return found;\r\n" +
            "};\r\n" +
            "\r\n" +
            "const texts = [];\r\n" +
            "collectText(document.body, texts);\r\n" +
            "try {\r\n" +
            "  for (const iframe of document.querySelectorAll('iframe')) {\r\n" +
            "    try {\r\n" +
            "      if (iframe.contentDocument && iframe.contentDocument.body) {\r\n" +
            "        collectText(iframe.contentDocument.body, texts);\r\n" +
            "      }\r\n" +
            "    } catch {}\r\n" +
            "  }\r\n" +
            "} catch {}\r\n" +
            "\r\n" +
            "const pageText = String(document.body && document.body.innerText || '');\r\n" +
            "for (const line of pageText.split(/\\r?\\n/).map(s => s.trim()).filter(s => s.length >= 2 && s.length <= 80)) {\r\n" +
            "  texts.push(line);\r\n" +
            "}\r\n" +
            "\r\n" +
            "const harvestPanel = (root) => {\r\n" +
            "  if (!root || !root.querySelectorAll) return;\r\n" +
            "  for (const el of root.querySelectorAll('*')) {\r\n" +
            "    const t = String(el.innerText || '').trim();\r\n" +
            "    if (!/\\d+\\s+submissions/i.test(t) || t.length > 500) continue;\r\n" +
            "    const lines = t.split(/\\r?\\n/).map(s => s.trim()).filter(Boolean);\r\n" +
            "    const name = lines.find(l =>\r\n" +
            "      !/^\\d+\\s+submissions$/i.test(l) &&\r\n" +
            "      !/^(on|off|new|forms|\\+?\\s*create form|manage forms)$/i.test(l) &&\r\n" +
            "      l.length >= 2 && l.length <= 80);\r\n" +
            "    if (name) {\r\n" +
            "      matched.push(name);\r\n" +
            "      add(name, defaultParent, findHref(name), 0);\r\n" +
            "    }\r\n" +
            "    if (el.shadowRoot) harvestPanel(el.shadowRoot);\r\n" +
            "  }\r\n" +
            "};\r\n" +
            "harvestPanel(document.body);\r\n" +
            "try {\r\n" +
            "  for (const iframe of document.querySelectorAll('iframe')) {\r\n" +
            "    try { if (iframe.contentDocument && iframe.contentDocument.body) harvestPanel(iframe.contentDocument.body); } catch {}\r\n" +
            "  }\r\n" +
            "} catch {}\r\n" +
            "\r\n" +
            "visitDeep(root => {\r\n" +
            "  if (!root.querySelectorAll) return;\r\n" +
            "  for (const a of root.querySelectorAll('a[href]')) {\r\n" +
            "    const href = String(a.href || a.getAttribute('href') || '');\r\n" +
            "    if (!isFormHref(href)) continue;\r\n" +
            "    const name = String(a.innerText || a.textContent || a.getAttribute('aria-label') || '').split('\\n')[0].trim();\r\n" +
            "    const idMatch = href.match(/\\/forms\\/(\\d+)/i);\r\n" +
            "    add(name, defaultParent, href, idMatch ? Number(idMatch[1]) : 0);\r\n" +
            "  }\r\n" +
            "});\r\n" +
            "\r\n" +
            "for (const sheet of sheets) {\r\n" +
            "  const n = String(sheet.name || '');\r\n" +
            "  if (n && pageText.toLowerCase().includes((n + 'data').toLowerCase())) {\r\n" +
            "    add(n + 'data', n, findHref(n + 'data'), 0);\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "for (const name of texts) {\r\n" +
            "  for (const sheet of sheets) {\r\n" +
            "    const p = String(sheet.name || '');\r\n" +
            "    if (p.length >= 3 && name.toLowerCase().startsWith(p.toLowerCase()) && name.toLowerCase() !== p.toLowerCase()) {\r\n" +
            "      matched.push(name);\r\n" +
            "      add(name, p, findHref(name), 0);\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "\r\n" +
            "window.__seDomForms = {\r\n" +
            "  ok: true,\r\n" +
            "  href: location.href,\r\n" +
            "  forms,\r\n" +
            "  matched: [...new Set(matched)].slice(0, 40),\r\n" +
            "  clicked,\r\n" +
            "  textCount: texts.length,\r\n" +
            "  sample: pageText.slice(0, 400)\r\n" +
            "};";
    }

    /// <summary>
    /// Follows the same start-and-poll pattern as RunDomScrapeAsync, but with its own global, a
    /// payload that also lists workspaces, and up to 28 polls at 250 ms, about 7 seconds. A script
    /// still running after that yields the synthetic timeout object.
    /// </summary>
    private static async Task<string> RunFetchAsync(
        CoreWebView2 core,
        IReadOnlyList<SheetItem> sheets,
        IReadOnlyList<WorkspaceInfo> workspaces,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new
        {
            sheets = sheets.Select(s => new { id = s.Id, name = s.Name }),
            workspaces = workspaces.Select(w => new { id = w.Id, name = w.Name })
        });

        await core.ExecuteScriptAsync("window.__seForms = undefined;");
        await core.ExecuteScriptAsync(
            $"(async () => {{ try {{ {BuildFetchScript(payload)} }} catch (e) {{ window.__seForms = {{ ok: false, error: String(e) }}; }} }})();");

        for (var i = 0; i < 28; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var poll = await core.ExecuteScriptAsync(
                "window.__seForms === undefined ? 'pending' : JSON.stringify(window.__seForms)");
            var raw = UnwrapScriptResult(poll);
            if (!string.Equals(raw, "pending", StringComparison.Ordinal))
                return raw;
            await Task.Delay(250, cancellationToken);
        }

        return "{\"ok\":false,\"timeout\":true}";
    }

    /// <summary>
    /// The script gathers candidates from the first 20000 characters of page text, from same-origin
    /// requests sent with the browser's cookies, and from up to 200 tree items, links and spans.
    /// Each request is aborted after 3.5 seconds and recorded in probes with its status, length and
    /// first 120 characters, or with its error. Only the first two sheets whose name contains
    /// "form" get the per-sheet and search requests. Unlike the DOM script there is no default
    /// parent, so a name with no given parent and no sheet-name prefix is dropped.
    /// </summary>
    private static string BuildFetchScript(string payloadJson)
    {
        // harvestText first walks any JSON and adds objects whose type contains "form" but not
        // "format" or "platform", or whose URL contains /form; a type of FORM passes while
        // DATE_FORMAT does not. It then adds every quoted run of 2 to 80 characters that is not
        // junk, which add keeps only when the run starts with a sheet name. Tree texts are added
        // with the page URL as href.
        return
            $"const data = {payloadJson};\r\n" +
            "const sheets = data.sheets || [];\r\n" +
            "const workspaces = data.workspaces || [];\r\n" +
            "const junk = /@|\\bago\\b|workspace items|^home$|^search$|^\\d{1,2}\\/\\d{1,2}\\/\\d{2,4}$/i;\r\n" +
            "const forms = [];\r\n" +
            "const probes = [];\r\n" +
            "const quoted = [];\r\n" +
            "const add = (name, parent, href, id) => {\r\n" +
            "  name = String(name || '').split('\\n')[0].trim();\r\n" +
            "  parent = String(parent || '').split('\\n')[0].trim();\r\n" +
            "  if (!name || junk.test(name)) return;\r\n" +
            "  if (!parent) {\r\n" +
            "    for (const sheet of sheets) {\r\n" +
            "      const p = String(sheet.name || '');\r\n" +
            "      if (p.length >= 3 && name.toLowerCase().startsWith(p.toLowerCase()) && name.toLowerCase() !== p.toLowerCase()) {\r\n" +
            "        parent = sheet.name;\r\n" +
            "        break;\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "  if (!parent || name.toLowerCase() === parent.toLowerCase()) return;\r\n" +
            "  if (forms.some(f => f.name.toLowerCase() === name.toLowerCase() && f.parent.toLowerCase() === parent.toLowerCase())) return;\r\n" +
            "  forms.push({ name, parent, href: href || '', id: id || 0 });\r\n" +
            "};\r\n" +
            "\r\n" +
            "const harvestText = (text) => {\r\n" +
            "  if (!text) return;\r\n" +
            "  try {\r\n" +
            "    const j = JSON.parse(text);\r\n" +
            "    const walk = (o) => {\r\n" +
            "      if (!o || typeof o !== 'object') return;\r\n" +
            "      if (Array.isArray(o)) { o.forEach(walk); return; }\r\n" +
            "      const type = String(o.objectType || o.resourceType || o.itemType || o.type || o.homeTabItemType || '');\r\n" +
            "      const name = String(o.name || o.title || '');\r\n" +
            "      const href = String(o.url || o.permalink || o.formUrl || '');\r\n" +
            "      const isForm = /form/i.test(type) && !/format|platform/i.test(type);\r\n" +
            "      if (name && (isForm || /\\/form/i.test(href))) {\r\n" +
            "        add(name, o.parentName || '', href, o.id || o.formId || o.displayObjectID || o.displayObjectId);\r\n" +
            "      }\r\n" +
            "      for (const k of Object.keys(o)) walk(o[k]);\r\n" +
            "    };\r\n" +
            "    walk(j);\r\n" +
            "  } catch {}\r\n" +
            "  const re = /['\"]([^'\"]{2,80})['\"]/g;\r\n" +
            "  let m;\r\n" +
            "  while ((m = re.exec(text))) {\r\n" +
            "    const name = m[1].trim();\r\n" +
            "    if (junk.test(name)) continue;\r\n" +
            "    if (quoted.length < 60) quoted.push(name);\r\n" +
            "    add(name, '', '', 0);\r\n" +
            "  }\r\n" +
            "};\r\n" +
            "\r\n" +
            "const tryFetch = async (url, opt) => {\r\n" +
            "  const ctrl = new AbortController();\r\n" +
            "  const timer = setTimeout(() => ctrl.abort(), 3500);\r\n" +
            "  try {\r\n" +
            "    const r = await fetch(url, Object.assign({\r\n" +
            "      credentials: 'include',\r\n" +
            "      signal: ctrl.signal,\r\n" +
            "      headers: { 'Accept': 'application/json, */*', 'X-Requested-With': 'XMLHttpRequest' }\r\n" +
            "    }, opt || {}));\r\n" +
            "    const text = await r.text();\r\n" +
            "    probes.push({ url, status: r.status, len: text.length, head: String(text).slice(0, 120) });\r\n" +
            "    return text;\r\n" +
            "  } catch (e) {\r\n" +
            "    probes.push({ url, error: String(e) });\r\n" +
            "    return '';\r\n" +
            "  } finally {\r\n" +
            "    clearTimeout(timer);\r\n" +
            "  }\r\n" +
            "};\r\n" +
            "\r\n" +
            "const postAjax = (action, extra) => {\r\n" +
            "  const body = new URLSearchParams(Object.assign({\r\n" +
            "    formName: 'ajax', formAction: action, ss_v: '538.0.0'\r\n" +
            "  }, extra || {}));\r\n" +
            "  return tryFetch('/b/home?formName=ajax&formAction=' + action + '&ss_v=538.0.0', {\r\n" +
            "    method: 'POST',\r\n" +
            "    headers: {\r\n" +
            "      'Content-Type': 'application/x-www-form-urlencoded;charset=UTF-8',\r\n" +
            "      'X-Requested-With': 'XMLHttpRequest'\r\n" +
            "    },\r\n" +
            "    body\r\n" +
            "  });\r\n" +
            "};\r\n" +
            "\r\n" +
            "harvestText(document.body ? String(document.body.innerText || '').slice(0, 20000) : '');\r\n" +
            "harvestText(await tryFetch('/b/home?formName=desktop&formAction=loadData&ss_v=538.0.0'));\r\n" +
            "harvestText(await postAjax('fa_homeLoadData', {}));\r\n" +
            "\r\n" +
            "const formSheets = sheets.filter(s => /form/i.test(String(s.name || ''))).slice(0, 2);\r\n" +
            "for (const sheet of formSheets) {\r\n" +
            "  harvestText(await tryFetch('/2.0/sheets/' + sheet.id + '?include=forms'));\r\n" +
            "  harvestText(await tryFetch('/2.0/search?query=' + encodeURIComponent(sheet.name + 'data')));\r\n" +
            "}\r\n" +
            "\r\n" +
            "const treeText = Array.from(document.querySelectorAll('[role=\"treeitem\"], [data-testid], a, span'))\r\n" +
            "  .map(el => (el.innerText || el.textContent || '').trim())\r\n" +
            "  .filter(t => t && t.length < 80)\r\n" +
            "  .slice(0, 200);\r\n" +
            "for (const name of treeText) add(name, '', location.href, 0);\r\n" +
            "\r\n" +
            "window.__seForms = { ok: true, href: location.href, forms, probes: probes.slice(0, 20), quoted: quoted.slice(0, 40), tree: treeText.slice(0, 40) };";
    }

    /// <summary>
    /// Returns empty for blank input or HTML, which starts with '&lt;'. It logs whichever
    /// diagnostic arrays the scripts sent, each capped at 40 entries and probes at 16, then builds
    /// a form for each entry of the forms array. Because the list is declared outside the try, a
    /// JSON error is logged and the forms built up to that point are still returned.
    /// </summary>
    private static List<SheetFormInfo> ParseScrape(string raw, IReadOnlyList<SheetItem> sheets)
    {
        var forms = new List<SheetFormInfo>();
        if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith('<'))
            return forms;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("quoted", out var quoted) && quoted.ValueKind == JsonValueKind.Array)
            {
                var quotedNames = quoted.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Take(40);
                CrashLog.Write("Sidebar forms quoted :: " + string.Join(" | ", quotedNames));
            }
            if (root.TryGetProperty("tree", out var tree) && tree.ValueKind == JsonValueKind.Array)
            {
                var treeNames = tree.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Take(40);
                CrashLog.Write("Sidebar forms tree :: " + string.Join(" | ", treeNames));
            }
            if (root.TryGetProperty("clicked", out var clicked) && clicked.ValueKind == JsonValueKind.Array)
            {
                var clickedLabels = clicked.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s));
                CrashLog.Write("Sidebar forms clicked :: " + string.Join(" | ", clickedLabels));
            }
            if (root.TryGetProperty("sample", out var sample) && sample.ValueKind == JsonValueKind.String)
                CrashLog.Write("Sidebar forms sample :: " + TrimLog(sample.GetString() ?? ""));
            if (root.TryGetProperty("matched", out var matched) && matched.ValueKind == JsonValueKind.Array)
            {
                var matchedNames = matched.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Take(40);
                CrashLog.Write("Sidebar forms matched :: " + string.Join(" | ", matchedNames));
            }
            if (root.TryGetProperty("probes", out var probes) && probes.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in probes.EnumerateArray().Take(16))
                {
                    var url = p.TryGetProperty("url", out var pu) ? pu.GetString() : "";
                    // A status or length that is missing or not a 32-bit integer is logged as 0.
                    var status = p.TryGetProperty("status", out var ps) && ps.TryGetInt32(out var si) ? si : 0;
                    var len = p.TryGetProperty("len", out var pl) && pl.TryGetInt32(out var li) ? li : 0;
                    var head = p.TryGetProperty("head", out var ph) ? ph.GetString() : "";
                    var err = p.TryGetProperty("error", out var pe) ? pe.GetString() : null;
                    CrashLog.Write(string.IsNullOrEmpty(err)
                        ? $"Sidebar forms probe {status} {url} len={len} :: {TrimLog(head ?? "")}"
                        : $"Sidebar forms probe {url} :: {err}");
                }
            }

            if (!root.TryGetProperty("forms", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return forms;

            foreach (var item in arr.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                var parent = item.TryGetProperty("parent", out var p) ? p.GetString() : null;
                var href = item.TryGetProperty("href", out var h) ? h.GetString() : null;
                // The id is taken only when it is a JSON number that fits in a long; the scripts
                // send 0 when they know none, which falls through to ExtractFormId below.
                var id = item.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt64(out var lid)
                    ? lid
                    : 0L;
                // A blank or junk name is skipped even if the script accepted it, since this
                // filter overlaps with the scripts' own junk patterns but is not identical to
                // them.
                if (string.IsNullOrWhiteSpace(name) || IsJunkFormName(name))
                    continue;
                // The sheet is found by exact parent name first, then by a sheet name of at least
                // 3 characters that starts the form name, then the only sheet when exactly one is
                // given. For example, with sheets Budget and Intake, parent "" and name "Intake
                // Survey" resolve to Intake through the second rule. A name equal to its sheet
                // name can match here; Dedup removes it later.
                var sheet = sheets.FirstOrDefault(s => string.Equals(s.Name, parent, StringComparison.OrdinalIgnoreCase)) ??
                            sheets.FirstOrDefault(s => name.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase) && s.Name.Length >= 3) ??
                            (sheets.Count == 1 ? sheets[0] : null);
                if (sheet == null)
                    continue;
                forms.Add(new SheetFormInfo
                {
                    Id = id > 0 ? id : ExtractFormId(href) ?? 0,
                    Name = name.Trim(),
                    Url = LooksLikeFormUrl(href) ? href : null,
                    LinkedSheetId = sheet.Id
                });
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("Sidebar forms parse: " + ex.Message);
        }

        return forms;
    }

    /// <summary>
    /// Runs once per response that LooksLikeFormPayload accepts. Non-2xx statuses, a missing
    /// response or stream, and blank or HTML bodies are ignored. The body is read as UTF-8, scanned
    /// for sheet web URLs into webUrls, then parsed for forms, with the quoted-name scan as a
    /// fallback when that yields none. Every exception is logged rather than thrown, so the stored
    /// task completes normally.
    /// </summary>
    private static async Task CaptureJsonAsync(
        CoreWebView2WebResourceResponseReceivedEventArgs e,
        ConcurrentBag<SheetFormInfo> sink,
        IReadOnlyList<SheetItem> sheets,
        ConcurrentDictionary<long, string> webUrls,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing response gives status 0, which already fails the range test; the null
            // check keeps the compiler's flow analysis satisfied for the dereference below.
            var status = e.Response?.StatusCode ?? 0;
            if (status < 200 || status >= 300 || e.Response == null)
                return;

            await using var stream = await e.Response.GetContentAsync();
            if (stream == null)
                return;

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
                return;

            HarvestWebSheetUrls(body, sheets, webUrls);

            // Only bodies that start like JSON go to SheetFormJson.Parse; any other text, or JSON
            // that yields nothing, falls back to the quoted-name scan.
            var batch = body.TrimStart().StartsWith('{') || body.TrimStart().StartsWith('[')
                ? SheetFormJson.Parse(body)
                : new List<SheetFormInfo>();
            if (batch.Count == 0)
                batch = ParseQuotedFormNames(body, sheets);
            // Logs any response that produced forms, and also loadData and fa_loadWorkspace
            // responses when they produced none, so empty replies from those requests still show
            // up in the log.
            if (batch.Count > 0 ||
                (e.Request.Uri?.Contains("loadData", StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Request.Uri?.Contains("fa_loadWorkspace", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                CrashLog.Write($"Sidebar forms net {status} {e.Request.Uri} => {batch.Count} form(s)");
            }

            foreach (var f in batch)
                sink.Add(f);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Sidebar forms net: " + ex.Message);
        }
    }

    /// <summary>
    /// Scans the raw body for quoted runs of 2 to 80 characters and links each non-junk one to the
    /// longest sheet name of at least 3 characters that starts it without being equal to it. For
    /// example, with sheets "Ops" and "Ops Intake", the name "Ops Intake Form" links to "Ops
    /// Intake" because that name is longer. Names matching no sheet are skipped; repeats stay in
    /// the list and collapse later in Dedup because their sheet, name and zero id are equal. Id and
    /// Url are left at their defaults.
    /// </summary>
    private static List<SheetFormInfo> ParseQuotedFormNames(string body, IReadOnlyList<SheetItem> sheets)
    {
        var forms = new List<SheetFormInfo>();
        foreach (Match m in Regex.Matches(body, @"['""]([^'""]{2,80})['""]"))
        {
            var name = m.Groups[1].Value.Trim();
            if (IsJunkFormName(name))
                continue;
            var sheet = sheets
                .Where(s => !string.IsNullOrWhiteSpace(s.Name) &&
                            s.Name.Length >= 3 &&
                            name.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(name, s.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Name.Length)
                .FirstOrDefault();
            if (sheet == null)
                continue;
            forms.Add(new SheetFormInfo
            {
                Name = name,
                LinkedSheetId = sheet.Id
            });
        }

        if (forms.Count > 0)
            CrashLog.Write("Sidebar forms quoted names => " + string.Join(", ", forms.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase)));
        return forms;
    }

    /// <summary>
    /// Rejects blank names and names over 80 characters, names containing '@', names containing the
    /// word "ago" such as "2 days ago", names starting with a date such as "12/3/2024 report",
    /// since that pattern is anchored only at the start, names mentioning a count of submissions,
    /// and a fixed set of interface labels compared without case.
    /// </summary>
    private static bool IsJunkFormName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80)
            return true;
        return name.Contains('@', StringComparison.Ordinal) ||
               Regex.IsMatch(name, @"\bago\b", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(name, @"^\d{1,2}/\d{1,2}/\d{2,4}") ||
               Regex.IsMatch(name, @"\d+\s+submissions", RegexOptions.IgnoreCase) ||
               name.Equals("Home", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("Search", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("Forms", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("Create form", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("+ Create form", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("Manage forms", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("Workspace items", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A URL must contain smartsheet.com and none of the excluded fragments, which are tested as
    /// substrings, so ".css" anywhere in the URL rejects it. It then passes only if it contains one
    /// of the listed markers; a URL containing loadData passes, while one on the site with none of
    /// the markers is ignored.
    /// </summary>
    private static bool LooksLikeFormPayload(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;
        if (!uri.Contains("smartsheet.com", StringComparison.OrdinalIgnoreCase) ||
            uri.Contains("cdn.", StringComparison.OrdinalIgnoreCase) ||
            uri.Contains("amplitude", StringComparison.OrdinalIgnoreCase) ||
            uri.Contains(".css", StringComparison.OrdinalIgnoreCase) ||
            uri.Contains(".png", StringComparison.OrdinalIgnoreCase))
            return false;
        return uri.Contains("loadData", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("fa_home", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("fa_loadWorkspace", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("fa_getPublishedForms", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("/forms", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("/search", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("/workspaces/", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("container", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("graphql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the three patterns in order and returns the first match whose digits parse to a
    /// non-zero long. For example, "/b/form/123" gives 123, "formId=0" gives null because zero is
    /// rejected, and a run of digits too long for a long fails to parse, so the next pattern is
    /// tried.
    /// </summary>
    private static long? ExtractFormId(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;
        foreach (var pattern in new[] { @"/b/form/(\d+)", @"/forms?/(\d+)", @"formId=(\d+)" })
        {
            var m = Regex.Match(href, pattern, RegexOptions.IgnoreCase);
            if (m.Success &&
                long.TryParse(m.Groups[1].Value, out var id) &&
                id != 0)
                return id;
        }
        return null;
    }

    /// <summary>
    /// The key combines sheet, name and id, compared without case, so the same name under two
    /// different ids is kept twice. A form named exactly like its linked sheet is dropped; one whose
    /// sheet cannot be found, or whose LinkedSheetId is null, is kept.
    /// </summary>
    private static List<SheetFormInfo> Dedup(
        List<SheetFormInfo> forms,
        IReadOnlyList<SheetItem> sheets)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<SheetFormInfo>();
        foreach (var f in forms)
        {
            // The first occurrence wins, in input order. Two captures of "Intake Survey" for sheet
            // 5 with id 0 keep one entry, while id 0 and id 77 for the same name keep both. A null
            // LinkedSheetId formats as an empty segment.
            var key = $"{f.LinkedSheetId}|{f.Name}|{f.Id}";
            if (!seen.Add(key))
                continue;
            var parent = f.LinkedSheetId is { } pid
                ? sheets.FirstOrDefault(s => s.Id == pid)
                : null;
            if (parent == null || !string.Equals(f.Name, parent.Name, StringComparison.OrdinalIgnoreCase))
                result.Add(f);
        }
        return result;
    }

    /// <summary>
    /// Prefers, in order, a captured URL that looks like a web sheet URL, then the permalink and
    /// then the open URL when they do, then any non-blank permalink or open URL, and last a URL
    /// built from the numeric id. That built URL never passes LooksLikeWebSheetUrl, because the id
    /// part starts with a digit.
    /// </summary>
    private static string ResolveSheetBrowseUrl(SheetItem sheet, ConcurrentDictionary<long, string> webUrls)
    {
        if (webUrls.TryGetValue(sheet.Id, out var captured) && LooksLikeWebSheetUrl(captured))
            return captured;
        if (LooksLikeWebSheetUrl(sheet.Permalink))
            return sheet.Permalink!;
        if (LooksLikeWebSheetUrl(sheet.OpenUrl))
            return sheet.OpenUrl!;
        if (!string.IsNullOrWhiteSpace(sheet.Permalink))
            return sheet.Permalink!;
        if (!string.IsNullOrWhiteSpace(sheet.OpenUrl))
            return sheet.OpenUrl!;
        return $"https://app.smartsheet.com/sheets/{sheet.Id}";
    }

    /// <summary>
    /// Requires "/sheets/" followed by a letter and at least 8 more letters or digits; a numeric
    /// path such as "/sheets/12345" fails.
    /// </summary>
    private static bool LooksLikeWebSheetUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        return Regex.IsMatch(url, @"/sheets/[A-Za-z][A-Za-z0-9]{8,}", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Evaluates a synchronous script over the first 12000 characters of body text. The page is
    /// ready when that text is longer than 160 characters and the URL has a web sheet path, the
    /// text contains the sheet name of at least 2 characters, or it shows workspace or forms-panel
    /// wording. A short loading page is therefore never ready even when its URL already matches.
    /// The script returns a JSON string that ExecuteScriptAsync encodes again, so the outer layer
    /// is unwrapped before parsing; a parse failure counts as not ready.
    /// </summary>
    private static async Task<bool> IsSheetUiReadyAsync(CoreWebView2 core, string sheetName, CancellationToken cancellationToken)
    {
        var nameJson = JsonSerializer.Serialize(sheetName ?? "");
        var js =
            "(() => {\r\n" +
            $"  const want = String({nameJson} || '').trim().toLowerCase();\r\n" +
            "  const href = location.href || '';\r\n" +
            "  const text = ((document.body && document.body.innerText) || '').slice(0, 12000);\r\n" +
            "  const hashSheet = /\\/sheets\\/[A-Za-z][A-Za-z0-9]{8,}/.test(href);\r\n" +
            "  const named = want.length >= 2 && text.toLowerCase().includes(want);\r\n" +
            "  const chrome = /workspace items|manage forms|create form|\\d+\\s+submissions/i.test(text);\r\n" +
            "  return JSON.stringify({\r\n" +
            "    ready: (hashSheet || named || chrome) && text.length > 160,\r\n" +
            "    href, len: text.length, hashSheet, named, chrome\r\n" +
            "  });\r\n" +
            "})()";
        var raw = UnwrapScriptResult(await core.ExecuteScriptAsync(js));
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var ready = doc.RootElement.TryGetProperty("ready", out var r) && r.GetBoolean();
            if (ready)
                CrashLog.Write("Sidebar forms UI ready :: " + TrimLog(raw));
            return ready;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls up to 16 times, 500 ms apart, about 8 seconds plus script time. On timeout it only
    /// logs and returns, so callers check readiness again themselves before choosing a fallback.
    /// </summary>
    private static async Task WaitForSheetUiAsync(CoreWebView2 core, string sheetName, CancellationToken cancellationToken)
    {
        for (var i = 0; i < 16; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await IsSheetUiReadyAsync(core, sheetName, cancellationToken))
                return;
            await Task.Delay(500, cancellationToken);
        }
        CrashLog.Write($"Sidebar forms UI not ready for '{sheetName}'");
    }

    /// <summary>
    /// Uses the same shortest-matching-element rule as the form activation script, but searches
    /// only the document body and its shadow roots, allows texts up to 160 characters and reports
    /// no result. The 800 ms pause afterwards gives a click-triggered navigation time to start
    /// before the caller begins polling.
    /// </summary>
    private static async Task ClickNamedAsync(CoreWebView2 core, string name, CancellationToken cancellationToken)
    {
        var nameJson = JsonSerializer.Serialize(name);
        await core.ExecuteScriptAsync(
            $"(() => {{\r\n" +
            $"  const want = String({nameJson} || '').trim().toLowerCase();\r\n" +
            "  let best = null;\r\n" +
            "  let bestLen = 1e9;\r\n" +
            "  const walk = (root) => {\r\n" +
            "    if (!root) return;\r\n" +
            "    try {\r\n" +
            "      const walker = document.createTreeWalker(root, NodeFilter.SHOW_ELEMENT);\r\n" +
            "      let el;\r\n" +
            "      while ((el = walker.nextNode())) {\r\n" +
            "        const t = String(el.innerText || el.textContent || '').trim();\r\n" +
            "        const first = t.split('\\n')[0].trim();\r\n" +
            "        if (first.toLowerCase() === want && t.length < bestLen && t.length <= 160) {\r\n" +
            "          best = el;\r\n" +
            "          bestLen = t.length;\r\n" +
            "        }\r\n" +
            "        if (el.shadowRoot) walk(el.shadowRoot);\r\n" +
            "      }\r\n" +
            "    } catch {}\r\n" +
            "  };\r\n" +
            "  walk(document.body);\r\n" +
            "  if (best) {\r\n" +
            "    best.click();\r\n" +
            "    best.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, view: window }));\r\n" +
            "  }\r\n" +
            "})()");
        await Task.Delay(800, cancellationToken);
    }

    /// <summary>
    /// Only bodies that start like a JSON object or array are parsed; parse errors are swallowed,
    /// since plenty of matching responses are not JSON.
    /// </summary>
    private static void HarvestWebSheetUrls(
        string body,
        IReadOnlyList<SheetItem> sheets,
        ConcurrentDictionary<long, string> urls)
    {
        if (sheets.Count == 0 || string.IsNullOrWhiteSpace(body) ||
            (!body.TrimStart().StartsWith('{') && !body.TrimStart().StartsWith('[')))
            return;
        try
        {
            using var doc = JsonDocument.Parse(body);
            WalkSheetUrlJson(doc.RootElement, sheets, urls);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Recursively visits every object and array. An object is matched to a sheet by a numeric id,
    /// read from several keys as a number or a numeric string, or by a name equal to the sheet's
    /// name without case. The first sheet in list order that satisfies either test is used. Other
    /// value kinds end the recursion.
    /// </summary>
    private static void WalkSheetUrlJson(
        JsonElement el,
        IReadOnlyList<SheetItem> sheets,
        ConcurrentDictionary<long, string> urls)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var name = ReadJsonString(el, "name") ?? ReadJsonString(el, "title");
                var direct = ReadJsonString(el, "displayObjectDirectId") ??
                             ReadJsonString(el, "directId") ??
                             ReadJsonString(el, "sheetDirectId");
                var displayId = ReadJsonLong(el, "displayObjectID") ??
                                ReadJsonLong(el, "displayObjectId") ??
                                ReadJsonLong(el, "id") ??
                                ReadJsonLong(el, "objectId");
                var permalink = ReadJsonString(el, "permalink");
                var sheet = sheets.FirstOrDefault(s =>
                    (displayId is { } id && s.Id == id) ||
                    (!string.IsNullOrWhiteSpace(name) &&
                     string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)));
                if (sheet != null)
                {
                    // A permalink that looks like a web sheet URL wins; otherwise a direct id of
                    // at least 10 characters that is not all digits is turned into a sheet URL.
                    // TryAdd keeps the first URL found for each sheet, so later responses do not
                    // replace it.
                    if (LooksLikeWebSheetUrl(permalink))
                        urls.TryAdd(sheet.Id, permalink!);
                    else if (!string.IsNullOrWhiteSpace(direct) && direct!.Length >= 10 &&
                             !direct.All(char.IsDigit))
                        urls.TryAdd(sheet.Id, $"https://app.smartsheet.com/sheets/{direct}");
                }

                foreach (var prop in el.EnumerateObject())
                {
                    // The subtrees under these keys are not searched, so a cell value that happens
                    // to equal a sheet name cannot map a URL to that sheet.
                    if (prop.Name is "rows" or "columns" or "cells")
                        continue;
                    WalkSheetUrlJson(prop.Value, sheets, urls);
                }

                break;
            }
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                    WalkSheetUrlJson(item, sheets, urls);
                break;
        }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? ReadJsonString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    /// <summary>
    /// Accepts a JSON number that fits in a long or a string that parses as one; for example 123
    /// and "123" both give 123, while "abc" and 1.5 give null.
    /// </summary>
    private static long? ReadJsonLong(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var p))
            return p;
        return null;
    }

    private static async Task NavigateAsync(CoreWebView2 core, string url, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so completing the source from inside the
        // NavigationCompleted event does not run the awaiting code inline within the event.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? _, CoreWebView2NavigationCompletedEventArgs e) => tcs.TrySetResult(e.IsSuccess);
        // The handler is attached before Navigate, so a navigation that completes quickly is not
        // missed.
        core.NavigationCompleted += Handler;
        try
        {
            core.Navigate(url);
            using var reg = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            // The 12-second delay caps each navigation, so a page that never raises
            // NavigationCompleted does not stall the loop. The navigation result is not checked;
            // callers decide readiness by polling the page. Cancellation ends the wait without
            // throwing.
            await Task.WhenAny(tcs.Task, Task.Delay(12000, cancellationToken));
        }
        finally
        {
            core.NavigationCompleted -= Handler;
        }
    }

    /// <summary>
    /// ExecuteScriptAsync returns its result as JSON, so a JavaScript string comes back as a quoted
    /// literal; this returns the inner string, for example "pending" from the quoted form.
    /// Non-string JSON such as an object or null is returned unchanged as text, text that does not
    /// parse has its surrounding quotes trimmed, and null or blank input is returned as it is.
    /// </summary>
    private static string? UnwrapScriptResult(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return raw;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.String
                ? doc.RootElement.GetString() ?? raw
                : raw;
        }
        catch
        {
            return raw.Trim('"');
        }
    }

    /// <summary>
    /// Caps log text at 700 characters followed by an ellipsis; blank input gives an empty string.
    /// </summary>
    private static string TrimLog(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return string.Empty;
        return body.Length <= 700 ? body : body[..700] + "…";
    }
}
