/*
 * Fetches a sheet's activity log from the website's ajax endpoints, either through the warm web
 * session or by driving a parked WebView2 kept off-screen. Both paths post the same form (item id
 * and a UTC range) to the two endpoints in turn and stop at the first that yields entries. Every
 * answer goes through ParseActivityLog, which drops non-JSON and error answers and keeps mapped
 * events inside the range. The browser path also listens for the page's own answers from the same
 * endpoints, collects them alongside its direct fetches, then merges them and sorts newest first.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// A sheet's activity log from the website (the Activity window's web source). The site answers
/// like its other ajax calls, { errorCode, responseObj: [...] }, each entry shaped as an event.
/// </summary>
public static class SmartsheetActivityWebLoader
{
    /// <summary>
    /// Tried in this order; the second endpoint is asked only when the first gives no entries in
    /// range.
    /// </summary>
    private static readonly string[] ActivityUrls =
    [
        "https://app.smartsheet.com/b/home?formName=ajax&formAction=fa_loadActivityLog&ss_v=534.0.0",
        "https://app.smartsheet.com/b/home?formName=ajax&formAction=fa_getContainerHistory&ss_v=534.0.0"
    ];

    /// <summary>Through the warm website session only; empty when there is none, so no browser is created.</summary>
    public static async Task<IReadOnlyList<ActivityEntry>> TryLoadFromSessionAsync(
        SheetItem item,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken = default)
    {
        foreach (var url in ActivityUrls)
        {
            var body = await SmartsheetWebSession.TryFetchInSessionAsync(url, ActivityForm(item, from, to), cancellationToken);
            // A null body ends the search at once with an empty list, without trying the second
            // endpoint; an answer that parses to nothing moves on to the next URL instead.
            if (body is null)
                return [];
            var entries = ParseActivityLog(body, from, to);
            if (entries.Count > 0)
                return entries;
        }

        return [];
    }

    /// <summary>
    /// Through the parked browser the caller hands in: signs in with the saved cookies, opens the
    /// sheet and keeps any activity answer the page fetches itself; without one it asks directly.
    /// </summary>
    public static async Task<IReadOnlyList<ActivityEntry>> LoadAsync(
        WebView2? browser,
        Window owner,
        SheetItem item,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(browser);

        // Layout changes go through the owner's dispatcher because the control belongs to the UI
        // thread.
        await owner.Dispatcher.InvokeAsync(() =>
        {
            // Off-screen with a real size, so the page lays out and runs its scripts.
            browser.Visibility = Visibility.Visible;
            // A visible control pushed 5000 units out of view still gets a real layout size, which
            // a collapsed one would not.
            browser.Margin = new Thickness(-5000, -5000, 0, 0);
            browser.IsHitTestVisible = false;
        });

        // Settings and saved cookies are applied before the first navigation, so the home page can
        // load already signed in.
        var env = await SharedWebViewEnvironment.GetAsync();
        await browser.EnsureCoreWebView2Async(env);
        var core = browser.CoreWebView2;
        SmartsheetWebSession.ApplyBrowserSettings(core);
        SmartsheetCookieStore.Restore(core);

        // Both the direct fetches below and every capture task add to found, so it is a concurrent
        // bag; reads keeps the capture tasks to be awaited later.
        var found = new ConcurrentBag<ActivityEntry>();
        var reads = new ConcurrentBag<Task>();

        void OnResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var uri = e.Request.Uri ?? string.Empty;
            // Matching by endpoint name anywhere in the URI also catches the page's own requests,
            // whatever other query parameters they carry.
            if (uri.Contains("fa_loadActivityLog", StringComparison.OrdinalIgnoreCase)
                || uri.Contains("fa_getContainerHistory", StringComparison.OrdinalIgnoreCase))
                reads.Add(CaptureAsync(e, from, to, found, cancellationToken));
        }

        // Attached before navigating, so answers fetched during the home and sheet page loads are
        // caught; the finally block detaches it on every exit.
        core.WebResourceResponseReceived += OnResponse;
        try
        {
            await SmartsheetWebSession.NavigateAndWaitAsync(core, SmartsheetWebSession.HomeUrl, TimeSpan.FromSeconds(20));
            await Task.Delay(1000, cancellationToken);
            // A login screen after the home page means the restored cookies did not sign in; the
            // empty return still runs the finally block.
            if (await SmartsheetWebSession.IsLoginUiAsync(core))
            {
                CrashLog.Write("ActivityWebLoader: login UI — cannot load the activity log");
                return [];
            }

            // Only reached with a live session, so the cookie store is saved from a signed-in
            // browser.
            await SmartsheetCookieStore.CaptureAsync(core);
            // Opening the sheet gives the page the chance to request its own activity, which
            // OnResponse then captures during the two-second wait.
            if (!string.IsNullOrWhiteSpace(item.Permalink))
            {
                await SmartsheetWebSession.NavigateAndWaitAsync(core, item.Permalink!, TimeSpan.FromSeconds(20));
                await Task.Delay(2000, cancellationToken);
            }

            foreach (var url in ActivityUrls)
            {
                // Entries already captured from the page make direct fetches unnecessary; the
                // check also stops after the first endpoint that yields entries.
                if (!found.IsEmpty)
                    break;
                if (await SmartsheetWebSession.FetchInPageAsync(core, url, ActivityForm(item, from, to), cancellationToken) is { } body)
                    foreach (var entry in ParseActivityLog(body, from, to))
                        found.Add(entry);
            }

            try
            {
                // The array is a snapshot, so captures started after this point are not awaited; a
                // timeout after four seconds or a cancellation lands in the catch below.
                await Task.WhenAll(reads.ToArray()).WaitAsync(TimeSpan.FromSeconds(4), cancellationToken);
            }
            catch
            {
                // Best effort: what was read in time is used.
            }

            // The same events can arrive from both a captured answer and a direct fetch, so found
            // passes through MergeActivityEntries before sorting.
            return SmartsheetApiClient.MergeActivityEntries(found)
                .OrderByDescending(e => e.Timestamp)
                .ToList();
        }
        finally
        {
            core.WebResourceResponseReceived -= OnResponse;
            await owner.Dispatcher.InvokeAsync(() => browser.Visibility = Visibility.Collapsed);
        }
    }

    /// <summary>
    /// The entries of one answer inside the range. A page (a login screen, say) or a non-zero
    /// errorCode gives none.
    /// </summary>
    internal static List<ActivityEntry> ParseActivityLog(string body, DateTimeOffset from, DateTimeOffset to)
    {
        var list = new List<ActivityEntry>();
        // An HTML page starts with '<' and is rejected before any JSON parsing is tried.
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            return list;

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // errorCode rejects only when present, numeric and non-zero:
            // {"errorCode":0,"responseObj":[...]} and an answer without errorCode pass,
            // {"errorCode":5,...} gives none.
            if (root.ValueKind != JsonValueKind.Object
                || (root.TryGetProperty("errorCode", out var ec) && ec.ValueKind == JsonValueKind.Number && ec.GetInt32() != 0)
                || !root.TryGetProperty("responseObj", out var entries)
                || entries.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var el in entries.EnumerateArray())
            {
                // Both range ends are inclusive; non-object elements and events TryMapEvent cannot
                // map are skipped.
                if (el.ValueKind == JsonValueKind.Object
                    && SmartsheetApiClient.TryMapEvent(el, out var entry)
                    && entry is not null
                    && entry.Timestamp >= from
                    && entry.Timestamp <= to)
                    list.Add(entry);
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged and yields an empty list rather than an exception.
            CrashLog.Write("ActivityWebLoader parse: " + ex.Message);
        }

        return list;
    }

    /// <summary>
    /// Both bounds are converted to UTC, written in the round-trip "o" format and percent-escaped,
    /// so the ':' and '+' characters survive the form body.
    /// </summary>
    private static string ActivityForm(SheetItem item, DateTimeOffset from, DateTimeOffset to) =>
        $"containerID={item.Id}&startDate={Uri.EscapeDataString(from.UtcDateTime.ToString("o"))}&endDate={Uri.EscapeDataString(to.UtcDateTime.ToString("o"))}";

    private static async Task CaptureAsync(
        CoreWebView2WebResourceResponseReceivedEventArgs e,
        DateTimeOffset from,
        DateTimeOffset to,
        ConcurrentBag<ActivityEntry> sink,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only 2xx answers are read; a missing response or any other status is ignored.
            if (e.Response is not { StatusCode: >= 200 and < 300 } response)
                return;
            await using var stream = await response.GetContentAsync();
            if (stream is null)
                return;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            foreach (var entry in ParseActivityLog(await reader.ReadToEndAsync(cancellationToken), from, to))
                sink.Add(entry);
        }
        catch (Exception ex)
        {
            // Every failure is logged here, so capture tasks never fault and the WhenAll above
            // only waits for them.
            CrashLog.Write("ActivityWebLoader response: " + ex.Message);
        }
    }
}
