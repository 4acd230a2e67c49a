using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public sealed partial class SmartsheetApiClient : ISmartsheetApiClient
{
    // -------------------------------------------------------------------------
    // Spreadsheet activity from sheet + row discussions / attachments APIs.
    // -------------------------------------------------------------------------
    public async Task<List<ActivityEntry>> GetActivityAsync(
        SheetItem item, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken)
    {
        var raw = new List<ActivityEntry>();

        // No page or pageSize is given, so the service returns every row of a large sheet.
        using var response = await SendAsync(
            HttpMethod.Get,
            $"sheets/{item.Id}?include=discussions,attachments,ownerInfo,source",
            cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // A failed response throws, so the caller can tell "no activity" apart from "request
        // failed".
        EnsureSuccess(response, json);

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var sheetName = ReadString(root, "name") ?? item.Name;
        var createdAt = TryReadDate(root, "createdAt");

        // The range check is inclusive at both ends, and the same rule is applied to row and
        // column dates.
        if (createdAt is { } sc && sc >= start && sc <= end)
        {
            var sourceType = root.TryGetProperty("source", out var sourceEl) &&
                             sourceEl.ValueKind == JsonValueKind.Object
                ? (ReadString(sourceEl, "type") ?? "")
                : "";
            // With no source type, the sheet is still treated as imported if at least two rows
            // were created near the sheet's creation time.
            var isImported = LooksLikeImportSource(sourceType) ||
                             (string.IsNullOrWhiteSpace(sourceType) &&
                              CountRowsCreatedNear(root, sc) >= 2);

            raw.Add(new ActivityEntry
            {
                Action = "Sheet Creation & Location",
                RawTitle = "Sheet Created",
                Collaborator = ReadString(root, "owner") ?? item.Owner ?? item.CreatedBy ?? "",
                Timestamp = sc,
                Details = new List<string>
                {
                    isImported
                        ? $"New Sheet: “{sheetName}” was imported."
                        : $"Sheet “{sheetName}” created",
                },
                IsExpanded = false,
            });
        }

        var rowById = MapActivityRows(root);

        // Sheet-level attachments
        AddAttachmentEntries(root, start, end, raw);

        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                AddAttachmentEntries(row, start, end, raw);

                // Row created event
                var rowCreated = TryReadDate(row, "createdAt");
                if (rowCreated is { } rc && rc >= start && rc <= end)
                {
                    var createdBy = "";
                    if (row.TryGetProperty("createdBy", out var cbEl))
                        createdBy = ReadString(cbEl, "email") ?? ReadString(cbEl, "name") ?? "";
                    // Each created row becomes its own entry with a count of 1. Merging into
                    // grouped entries happens later, in GroupSimilarActivity.
                    raw.Add(new ActivityEntry
                    {
                        Action = "Row Changes",
                        RawTitle = "Rows Inserted (1)",
                        Collaborator = createdBy,
                        Timestamp = rc,
                        Details = new List<string> { $"Row {ReadLong(row, "rowNumber")} inserted" },
                        IsExpanded = false,
                    });
                }
            }
        }

        // Column insertion events
        if (root.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
        {
            var sheetCreated = TryReadDate(root, "createdAt");
            var colEntries = new List<(DateTimeOffset when, string name)>();
            var colIndex = 0;

            foreach (var col in cols.EnumerateArray())
            {
                var colCreated = TryReadDate(col, "createdAt");
                var effective = colCreated ?? sheetCreated;
                var isPrimary = col.TryGetProperty("primary", out var pri) &&
                                pri.ValueKind == JsonValueKind.True;

                // A column is skipped when it has no effective date, falls outside the range, or
                // is the primary column. It is also skipped when it is the first column and only
                // inherits the sheet's date. Every other column without its own createdAt falls
                // back to the sheet creation time and is reported as inserted then.
                if (effective is null ||
                    effective < start || effective > end ||
                    isPrimary ||
                    (colCreated is null && colIndex == 0))
                {
                    // colIndex counts every column, skipped ones included, so the index-0 test
                    // always refers to the first column in the array.
                    colIndex++;
                    continue;
                }

                colEntries.Add((effective.Value, ReadString(col, "title") ?? "Untitled"));
                colIndex++;
            }

            if (colEntries.Count > 0)
            {
                // All inserted columns are merged into one entry stamped with the latest insertion
                // time. Example: three columns give "Columns Inserted (3)" with three detail
                // lines.
                raw.Add(new ActivityEntry
                {
                    Action = "Column Changes",
                    RawTitle = $"Columns Inserted ({colEntries.Count})",
                    Collaborator = ReadString(root, "owner") ?? item.Owner ?? "",
                    Timestamp = colEntries.Max(c => c.when),
                    Details = colEntries.Select(c => $"Column “{c.name}” inserted").ToList(),
                    IsExpanded = false,
                });
            }
        }

        var discussionCount = raw.Count;
        await AddDiscussionCommentsAsync(item.Id, start, end, raw, rowById, cancellationToken);

        // Fallback: if sheet-level + row-inline discussions both missed comments,
        // scan every row's discussions / comments directly.
        if (raw.Count == discussionCount)
        {
            // Sheet-level discussions are passed a null row, and each row's discussions are passed
            // the row found by its id in rowById. An id missing from the map also yields a null
            // row.
            AddDiscussionEntries(root, start, end, raw, rowById, null);
            if (root.TryGetProperty("rows", out var resolveRows) &&
                resolveRows.ValueKind == JsonValueKind.Array)
                foreach (var r in resolveRows.EnumerateArray())
                {
                    var apiId = ReadLong(r, "id");
                    rowById.TryGetValue(apiId, out var resolve);
                    AddDiscussionEntries(r, start, end, raw, rowById, resolve);
                }
        }

        // The separate attachments call is made only when no "Attachments" entries came from the
        // inline sheet and row data, so the same attachments are not listed twice.
        if (!raw.Any(e => e.Action == "Attachments"))
            await AddAllAttachmentsAsync(item.Id, start, end, raw, cancellationToken);

        // Sheet automation actions
        await AddAutomationActivityAsync(item.Id, start, end, raw, cancellationToken);

        // Cell changes from this read
        AddCellChangeActivityFromSheet(root, start, end, raw);

        // Entries are collected in discovery order, and grouping happens only once every source
        // has been added.
        return GroupSimilarActivity(raw);
    }

    /// <summary>Each row by id, with its number and the text of its primary cell.</summary>
    private static IReadOnlyDictionary<long, ActivityRowInfo> MapActivityRows(JsonElement sheetRoot)
    {
        var map = new Dictionary<long, ActivityRowInfo>();
        long primaryColumn = 0;
        if (sheetRoot.TryGetProperty("columns", out var columns) && columns.ValueKind == JsonValueKind.Array)
            primaryColumn = columns.EnumerateArray()
                .Where(c => c.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True)
                .Select(c => ReadLong(c, "id"))
                .FirstOrDefault();

        if (!sheetRoot.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
            return map;

        foreach (var row in rows.EnumerateArray())
        {
            string? primary = null;
            if (primaryColumn != 0 && row.TryGetProperty("cells", out var cells) && cells.ValueKind == JsonValueKind.Array)
            {
                var cell = cells.EnumerateArray().FirstOrDefault(c => ReadLong(c, "columnId") == primaryColumn);
                if (cell.ValueKind == JsonValueKind.Object)
                    primary = ReadString(cell, "displayValue")
                              ?? (cell.TryGetProperty("value", out var v) && v.ValueKind is not JsonValueKind.Null ? v.ToString() : null);
            }

            var id = ReadLong(row, "id");
            if (id != 0)
                map[id] = new ActivityRowInfo(id, (int)ReadLong(row, "rowNumber"), primary);
        }

        return map;
    }

    /// <summary>
    /// Rows changed after they were created, within the range, as one "Cells Changed" entry per
    /// row: the sheet read shows that a row changed and when, not which cells.
    /// </summary>
    private static void AddCellChangeActivityFromSheet(JsonElement sheetRoot, DateTimeOffset start, DateTimeOffset end, List<ActivityEntry> list)
    {
        if (!sheetRoot.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
            return;

        foreach (var row in rows.EnumerateArray())
        {
            if (TryReadDate(row, "modifiedAt") is not { } modified || modified < start || modified > end)
                continue;
            // A row whose only change is its creation is already listed as inserted.
            if (TryReadDate(row, "createdAt") is { } created && (modified - created).Duration() <= TimeSpan.FromSeconds(5))
                continue;

            var who = "";
            if (row.TryGetProperty("modifiedBy", out var mb) && mb.ValueKind == JsonValueKind.Object)
                who = ReadString(mb, "email") ?? ReadString(mb, "name") ?? "";

            list.Add(new ActivityEntry
            {
                Action = "Cell Changes",
                RawTitle = "Cells Changed (1)",
                Collaborator = who,
                Timestamp = modified,
                Details = new List<string> { $"Row {ReadLong(row, "rowNumber")} changed" },
                IsExpanded = false,
            });
        }
    }

    /// <summary>
    /// Entries of one action by one collaborator within the same minute become one entry: the
    /// latest time, every detail, and the title counting them, e.g. "Rows Inserted (3)". Newest first.
    /// </summary>
    private static List<ActivityEntry> GroupSimilarActivity(List<ActivityEntry> raw) => raw
        .GroupBy(e => (e.Action, Who: e.Collaborator.Trim().ToLowerInvariant(),
            Title: (e.RawTitle ?? e.Action).Split('(', 2)[0].Trim(),
            Minute: e.Timestamp.UtcDateTime.ToString("yyyyMMddHHmm")))
        .Select(g => g.Count() == 1
            ? g.First()
            : new ActivityEntry
            {
                Action = g.Key.Action,
                RawTitle = $"{g.Key.Title} ({g.Sum(e => Math.Max(1, e.Details.Count))})",
                Collaborator = g.First().Collaborator,
                Timestamp = g.Max(e => e.Timestamp),
                Details = g.SelectMany(e => e.Details).ToList(),
                IsExpanded = false,
            })
        .OrderByDescending(e => e.Timestamp)
        .ToList();
}

/// <summary>Persist Smartsheet session cookies for silent restore on next launch (last 28 days only).</summary>
public static class SmartsheetCookieStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SheetExplorer",
        "websession.dat");

    private static readonly string[] CookieUrls =
    {
        "https://app.smartsheet.com",
        "https://login.smartsheet.com",
        "https://www.smartsheet.com",
        "https://smartsheet.com",
    };

    private sealed class CookieDto
    {
        public string Name { get; set; } = string.Empty;
        public string? Value { get; set; }
        public string Domain { get; set; } = string.Empty;
        public string Path { get; set; } = "/";
        public bool HttpOnly { get; set; }
        public bool Secure { get; set; }
        public bool IsSession { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public string? SameSite { get; set; }
    }

    public static async Task CaptureAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            var jar = new Dictionary<string, CookieDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in CookieUrls)
            {
                IReadOnlyList<Microsoft.Web.WebView2.Core.CoreWebView2Cookie> cookies;
                try
                {
                    cookies = await core.CookieManager.GetCookiesAsync(url);
                }
                catch
                {
                    continue;
                }

                foreach (var c in cookies)
                {
                    if (string.IsNullOrWhiteSpace(c.Name)) continue;
                    // The key joins domain, path and name with newlines, and the jar ignores case.
                    // A cookie returned for more than one of the URLs is stored once, and the last
                    // copy read wins.
                    var key = $"{c.Domain}\n{c.Path}\n{c.Name}";
                    jar[key] = ToDto(c);
                }
            }

            // If no cookies were found, the existing file is left untouched rather than
            // overwritten with an empty list.
            if (jar.Count == 0)
            {
                CrashLog.Write("SmartsheetCookieStore.Capture: no cookies");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // floor is 28 days after capture, not before it. Any cookie expiring earlier than that
            // is extended up to it.
            var floor = now.AddDays(28);
            foreach (var dto in jar.Values)
            {
                // Session cookies and any cookie expiring within 28 days are rewritten as
                // persistent with a 28-day expiry, so the saved jar outlives the browser process.
                // Example: a cookie due to expire in 3 days is stored as expiring 28 days from
                // capture.
                if (dto.IsSession || dto.Expires is null || dto.Expires < floor)
                {
                    dto.IsSession = false;
                    dto.Expires = floor;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(jar.Values.ToList(), JsonOptions);
            // The encryption is tied to the current Windows user, so the file can only be
            // decrypted by the same user account.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, protectedBytes);
            CrashLog.Write($"SmartsheetCookieStore.Capture: saved {jar.Count} cookies");
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    public static int Restore(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                CrashLog.Write("SmartsheetCookieStore.Restore: no websession.dat");
                return 0;
            }

            var encrypted = File.ReadAllBytes(FilePath);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            var list = JsonSerializer.Deserialize<List<CookieDto>>(json, JsonOptions);
            if (list is null || list.Count == 0) return 0;

            var applied = 0;
            foreach (var dto in list)
            {
                if (string.IsNullOrWhiteSpace(dto.Name)) continue;

                var domains = new List<string>();
                if (!string.IsNullOrWhiteSpace(dto.Domain))
                {
                    domains.Add(dto.Domain);
                    // Both the dotted and bare forms of the saved domain are tried, followed by
                    // the two fixed fallbacks. Without the bare form, a host-only cookie saved
                    // with a leading dot could fail to apply.
                    var alt = dto.Domain.TrimStart('.');
                    if (!domains.Contains(alt, StringComparer.OrdinalIgnoreCase))
                        domains.Add(alt);
                    if (!domains.Contains(".smartsheet.com", StringComparer.OrdinalIgnoreCase))
                        domains.Add(".smartsheet.com");
                    if (!domains.Contains("app.smartsheet.com", StringComparer.OrdinalIgnoreCase))
                        domains.Add("app.smartsheet.com");
                }
                else
                {
                    domains.Add(".smartsheet.com");
                    domains.Add("app.smartsheet.com");
                }

                var path = string.IsNullOrWhiteSpace(dto.Path) ? "/" : dto.Path;
                // Candidate domains are tried in order and the loop stops at the first one the
                // cookie manager accepts, so each saved cookie is applied at most once. A domain
                // that makes CreateCookie or AddOrUpdateCookie throw falls through to the next
                // candidate.
                foreach (var domain in domains.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var wv = core.CookieManager.CreateCookie(dto.Name, dto.Value ?? string.Empty, domain, path);
                        wv.IsHttpOnly = dto.HttpOnly;
                        wv.IsSecure = dto.Secure;
                        wv.SameSite = ParseSameSite(dto.SameSite);
                        // An expiry already in the past at restore time is pushed out 28 days from
                        // now, so every restored cookie is persistent and unexpired.
                        if (dto.Expires is { } restoreExp && restoreExp > DateTimeOffset.UtcNow)
                            wv.Expires = restoreExp.UtcDateTime;
                        else
                            wv.Expires = DateTime.UtcNow.AddDays(28);

                        core.CookieManager.AddOrUpdateCookie(wv);
                        applied++;
                        break;
                    }
                    catch
                    {
                        // try next domain
                    }
                }
            }

            CrashLog.Write($"SmartsheetCookieStore.Restore: applied {applied} cookies");
            return applied;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return 0;
        }
    }

    /// <summary>
    /// This runs synchronously on the calling thread and only wraps the count in a completed task.
    /// </summary>
    public static Task<int> RestoreAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core) =>
        Task.FromResult(Restore(core));

    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
        }
    }

    private static CookieDto ToDto(Microsoft.Web.WebView2.Core.CoreWebView2Cookie c) => new()
    {
        Name = c.Name,
        Value = c.Value,
        Domain = c.Domain,
        Path = c.Path,
        HttpOnly = c.IsHttpOnly,
        Secure = c.IsSecure,
        IsSession = c.IsSession,
        Expires = c.IsSession ? null : new DateTimeOffset(c.Expires.ToUniversalTime()),
        SameSite = c.SameSite.ToString(),
    };

    private static Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind ParseSameSite(string? value)
    {
        // A missing or unrecognised SameSite value defaults to Lax.
        if (!Enum.TryParse(value, true, out Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind kind))
            return Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Lax;
        return kind;
    }
}
