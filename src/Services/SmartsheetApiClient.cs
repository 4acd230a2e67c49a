/*
 * Wraps the sheet service's REST API over one HttpClient. Nearly every call goes through
 * SendAsync, which asks the auth service for a bearer token and joins the configured base URL with
 * a relative path; most callers then read the body and hand it to EnsureSuccess, which turns a
 * failure status into an HttpRequestException. Answers are read by hand with tolerant helpers
 * (ReadString, ReadLong, TryReadDate) or deserialized into model types, and list calls page until
 * the reported page count or an empty page. BackupSheetsAsync writes each sheet's workbook,
 * attachments and discussions into a zipped folder layout that ImportSheetFromExcelAsync,
 * RestoreImportedAttachmentsAsync and AddSheetDiscussionAsync read back. Best-effort steps write
 * their failures to CrashLog instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public sealed partial class SmartsheetApiClient : ISmartsheetApiClient
{
    /// <summary>
    /// Used for every API call and also for the pre-signed attachment downloads, which are sent
    /// without the bearer header.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Asked for a token before each request; no token is kept in this class.
    /// </summary>
    private readonly IAuthService _auth;
    /// <summary>
    /// Supplies ApiBaseUrl, which every request URL is built from.
    /// </summary>
    private readonly SmartsheetSettings _settings;

    public SmartsheetApiClient(HttpClient http, IAuthService auth, SmartsheetSettings settings)
    {
        _http = http;
        _auth = auth;
        _settings = settings;
    }

    /// <summary>
    /// Sends one request to ApiBaseUrl + relativePath with a valid bearer token. The response is
    /// returned whatever its status, for the caller to check or pass to EnsureSuccess.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string relativePath,
        CancellationToken cancellationToken,
        HttpContent? content = null)
    {
        // The token is requested anew on every call rather than cached here, so each request
        // carries whatever the auth service currently considers valid.
        string token = await _auth.GetValidAccessTokenAsync(cancellationToken);
        // A trailing '/' on the base is trimmed so that exactly one slash joins it to
        // relativePath; the path carries its own query string, already escaped by the caller where
        // needed.
        var request = new HttpRequestMessage(method, $"{_settings.ApiBaseUrl.TrimEnd('/')}/{relativePath}")
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // JSON is always requested here, which is why ExportSheetToExcelAsync builds its own
        // request when it needs the Excel media type instead.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await _http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns on a success status; otherwise throws an HttpRequestException carrying the status
    /// and the service's own message, which the windows show as it is.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Both stay at their empty values (null and 0) when the body is empty, not JSON, or JSON
        // that is not an object.
        string? message = null;
        long errorCode = 0;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                message = ReadString(doc.RootElement, "message");
                errorCode = ReadLong(doc.RootElement, "errorCode");
            }
        }
        catch (JsonException)
        {
            // Not JSON: the status alone describes the failure.
        }

        // Example: a 404 whose body has errorCode 7 gives "(404, error 7)"; with no code, or a
        // code of 0, just "(404)".
        string detail = errorCode != 0 ? $"{(int)response.StatusCode}, error {errorCode}" : $"{(int)response.StatusCode}";
        // The service's own message, trimmed, leads the text; without one the HTTP reason phrase,
        // and failing that "Request failed". The status code is also set on the exception, which
        // is what IsForbiddenError tests.
        throw new HttpRequestException(
            $"{(string.IsNullOrWhiteSpace(message) ? response.ReasonPhrase ?? "Request failed" : message.Trim())} ({detail})",
            null,
            response.StatusCode);
    }

    /// <summary>True when the service refused the call for lack of permission (HTTP 403).</summary>
    public static bool IsForbiddenError(Exception ex)
    {
        // Walks the whole InnerException chain, so a 403 wrapped inside another exception is still
        // recognised.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is HttpRequestException { StatusCode: HttpStatusCode.Forbidden })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The string value of a property; null when it is missing, null or not a string.</summary>
    private static string? ReadString(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>A number, or a string holding one; 0 when missing or unreadable.</summary>
    private static long ReadLong(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out JsonElement v))
        {
            return 0;
        }

        // TryGetInt64 fails for fractions and for values outside the long range; such numbers then
        // fall through to the string test below and give 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n))
        {
            return n;
        }

        // Ids sent as strings, such as "123", still parse; booleans, objects, arrays and
        // unparsable strings give 0, which callers treat as no id.
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out long s) ? s : 0;
    }

    /// <summary>
    /// An ISO-8601 string, or epoch time as a number (above 1e10 it is taken as milliseconds);
    /// null otherwise.
    /// </summary>
    private static DateTimeOffset? TryReadDate(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out JsonElement v))
        {
            return null;
        }

        // A string with no offset is read as UTC because of AssumeUniversal, and the invariant
        // culture keeps parsing independent of the machine's locale.
        if (v.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
        {
            return parsed;
        }

        // Zero, negative numbers and numbers that do not fit a long give null, as do booleans and
        // objects.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long epoch) && epoch > 0)
        {
            // Example: 1700000000 has ten digits and is read as seconds; 1700000000000 is above
            // 10_000_000_000 and is read as milliseconds.
            return epoch > 10_000_000_000
                ? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
                : DateTimeOffset.FromUnixTimeSeconds(epoch);
        }

        return null;
    }

    /// <summary>A response body for the log: on one line and capped like TrimLog.</summary>
    private static string Trim(string body) =>
        TrimLog(Regex.Replace(body ?? string.Empty, @"\s+", " ").Trim());

    /// <summary>The list under "data", or the root when it is itself the list.</summary>
    private static bool TryGetDataArray(JsonElement root, out JsonElement data)
    {
        // Handles both the wrapped form {"data": [...]} and a bare array at the root.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out data)
            && data.ValueKind == JsonValueKind.Array)
        {
            return true;
        }

        // The out value must be assigned on every path, so it is set to the root; callers only use
        // it when the method returns true.
        data = root;
        return root.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// The item's collection path: reports, sights (dashboards) or sheets; a form stands for its
    /// sheet.
    /// </summary>
    private static string GetItemPath(SheetItem item) => item.ItemType switch
    {
        "Report" => $"reports/{item.Id}",
        "Dashboard" => $"sights/{item.Id}",
        "Form" => $"sheets/{item.LinkedSheetId ?? item.Id}",
        _ => $"sheets/{item.Id}"
    };

    /// <summary>The item itself, or its workspace when asked for and the item has one.</summary>
    private static string GetShareTargetPath(SheetItem item, bool useWorkspace) =>
        useWorkspace && item.WorkspaceId is > 0 ? $"workspaces/{item.WorkspaceId}" : GetItemPath(item);

    /// <summary>The new item from a create, import or copy answer ("result", else the root).</summary>
    private static SheetItem ParseCreatedItem(string body, string itemType)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // Accepts both a wrapped answer {"result": {...}} and the bare object at the root; a
        // "result" that is not an object is ignored.
        JsonElement target = root.TryGetProperty("result", out JsonElement result) && result.ValueKind == JsonValueKind.Object ? result : root;
        long id = ReadLong(target, "id");
        // ReadLong gives 0 for a missing or unreadable id, and no usable item can be built without
        // one, so this throws instead of returning an item with id 0.
        if (id == 0)
        {
            throw new InvalidOperationException($"Smartsheet did not return an id for the new {itemType.ToLowerInvariant()}.");
        }

        return new SheetItem
        {
            Id = id,
            Name = ReadString(target, "name") ?? string.Empty,
            ItemType = itemType,
            AccessLevel = ReadString(target, "accessLevel") ?? "OWNER",
            Permalink = ReadString(target, "permalink"),
            CreatedAt = TryReadDate(target, "createdAt"),
            ModifiedAt = TryReadDate(target, "modifiedAt")
        };
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with '_', then trims; a blank or
    /// whitespace-only result becomes "sheet". On Windows, "Q1: Plan" becomes "Q1_ Plan". Used for
    /// export folders and workbooks, backup attachment names and import upload names.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "sheet" : name.Trim();
    }

    /// <summary>The app's view name for a view token of the service (GRID, CARD, GANTT...); null when unknown.</summary>
    private static string? MapApiViewValue(string? apiValue) => apiValue?.Trim().ToUpperInvariant() switch
    {
        "GRID" or "TABLE" => "Table",
        "CARD" or "BOARD" => "Board",
        "GANTT" => "Gantt",
        "TIMELINE" => "Timeline",
        _ => null
    };

    /// <summary>
    /// Depth-first search of a JSON tree for the first non-Table view: a string property whose name
    /// mentions view, board, card, gantt or timeline and whose value maps through MapApiViewValue.
    /// Table hints are passed over so that a deeper Board, Gantt or Timeline hint can still win. A
    /// null result means no such hint was found, and EnrichItemDetailsAsync then leaves the default
    /// view as it was.
    /// </summary>
    private static string? FindViewHintInJson(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty prop in element.EnumerateObject())
                {
                    string name = prop.Name;
                    // The name test ignores case, so "defaultView", "cardView" and "GanttSettings"
                    // all qualify; the value must still be a string that maps to a known view.
                    if ((name.Contains("view", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("board", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("card", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("gantt", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("timeline", StringComparison.OrdinalIgnoreCase))
                        && prop.Value.ValueKind == JsonValueKind.String
                        && MapApiViewValue(prop.Value.GetString()) is string hinted
                        && !string.Equals(hinted, "Table", StringComparison.OrdinalIgnoreCase))
                    {
                        return hinted;
                    }

                    // Every property value is searched further, including one that passed the name
                    // test but only gave Table or an unknown token.
                    string? nested = FindViewHintInJson(prop.Value);
                    if (nested != null && !string.Equals(nested, "Table", StringComparison.OrdinalIgnoreCase))
                    {
                        return nested;
                    }
                }

                break;

            // Array entries are searched in order and the first one holding a non-Table hint wins.
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    string? nested = FindViewHintInJson(item);
                    if (nested != null && !string.Equals(nested, "Table", StringComparison.OrdinalIgnoreCase))
                    {
                        return nested;
                    }
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Fetches the sheet as a workbook by asking the ordinary sheet URL for the Excel media type,
    /// and streams the answer into destinationPath.
    /// </summary>
    public async Task ExportSheetToExcelAsync(long sheetId, string destinationPath, CancellationToken cancellationToken = default)
    {
        string token = await _auth.GetValidAccessTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_settings.ApiBaseUrl.TrimEnd('/')}/sheets/{sheetId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Accept is cleared first so only the Excel type is requested; SendAsync cannot be used
        // here because it always adds a JSON Accept header.
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.ms-excel"));
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Only a failure body is read as text, for the error message; a successful body is
        // streamed so a large workbook is never held in memory whole.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, body);
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create creates the file or overwrites an existing one at the same path.
        await using FileStream file = File.Create(destinationPath);
        await stream.CopyToAsync(file, cancellationToken);
    }

    public async Task DeleteSheetAsync(long sheetId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, $"sheets/{sheetId}", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    /// <summary>
    /// Unlike GetItemPath, a Form is not mapped to its linked sheet here; every type other than
    /// Report and Dashboard goes to sheets/{item.Id}.
    /// </summary>
    public async Task DeleteItemAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        string path = item.ItemType switch
        {
            "Report" => $"reports/{item.Id}",
            "Dashboard" => $"sights/{item.Id}",
            _ => $"sheets/{item.Id}"
        };

        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, path, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    /// <summary>
    /// Any non-success status, not only 404, reads as "does not exist"; a sheet is requested with
    /// pageSize=1 so that at most one row per page comes back.
    /// </summary>
    public async Task<bool> ItemExistsAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        string path = item.ItemType switch
        {
            "Report" => $"reports/{item.Id}",
            "Dashboard" => $"sights/{item.Id}",
            _ => $"sheets/{item.Id}?pageSize=1"
        };

        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, path, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> TryRestoreDeletedItemAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        // Probe several restore endpoint shapes and, for items inside a
        // workspace, a move back into it; every attempt logs its status.
        string collection = item.ItemType switch
        {
            "Report" => "reports",
            "Dashboard" => "sights",
            _ => "sheets"
        };

        // Tried in order: POST restore, POST undelete, PUT restore; the first success status ends
        // the loop and returns true.
        var attempts = new List<(HttpMethod Method, string Path, object? Body)>
        {
            (HttpMethod.Post, $"{collection}/{item.Id}/restore", new { }),
            (HttpMethod.Post, $"{collection}/{item.Id}/undelete", new { }),
            (HttpMethod.Put, $"{collection}/{item.Id}/restore", new { })
        };
        // The move back into the workspace is added last, and only when the item records a
        // workspace id above 0.
        if (item.WorkspaceId is { } workspaceId && workspaceId > 0)
        {
            attempts.Add((HttpMethod.Post, $"{collection}/{item.Id}/move",
                new { destinationId = workspaceId, destinationType = "workspace" }));
        }

        // An exception from one attempt, cancellation included, is caught and logged, and the next
        // attempt still runs; once every attempt has failed the method returns false.
        foreach ((HttpMethod method, string path, object? body) in attempts)
        {
            try
            {
                using HttpContent? content = body is null
                    ? null
                    : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await SendAsync(method, path, cancellationToken, content);
                string resultBody = await response.Content.ReadAsStringAsync(cancellationToken);
                // Each answer is logged with status, method and path, its body capped by TrimLog.
                CrashLog.Write($"API restore {(int)response.StatusCode} {method} {path} :: {TrimLog(resultBody)}");
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write($"API restore {path}: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Caps log text at 240 characters plus an ellipsis; null or empty gives "". Example: a
    /// 300-character body logs its first 240 characters followed by "…".
    /// </summary>
    private static string TrimLog(string s)
        => string.IsNullOrEmpty(s) ? "" : (s.Length > 240 ? s[..240] + "…" : s);
    public async Task DeleteWorkspaceAsync(long workspaceId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, $"workspaces/{workspaceId}", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<SheetItem> ImportSheetFromExcelAsync(long workspaceId, string sheetName, string excelPath, CancellationToken cancellationToken = default)
    {
        // The file is read once and its bytes reused, because each attempt needs a fresh content
        // object built from them.
        byte[] bytes = await File.ReadAllBytesAsync(excelPath, cancellationToken);
        string ext = Path.GetExtension(excelPath);
        // A path with no extension is sent as an .xlsx workbook.
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".xlsx";
        }

        string escaped = Uri.EscapeDataString(sheetName);
        // Two URL shapes for the same import, tried in order; the sheet name is escaped once for
        // both.
        var attempts = new[]
        {
            $"workspaces/{workspaceId}/sheets/import?sheetName={escaped}",
            $"sheets/import?workspaceId={workspaceId}&sheetName={escaped}"
        };

        // Holds the last attempt's body so that, if neither attempt succeeds, its message becomes
        // the thrown error.
        string lastBody = "Import failed.";
        HttpResponseMessage? lastResponse = null;
        foreach (string path in attempts)
        {
            // The previous failed response is disposed before the next attempt replaces it.
            lastResponse?.Dispose();
            using ByteArrayContent content = CreateExcelImportContent(bytes, sheetName, ext);
            lastResponse = await SendAsync(HttpMethod.Post, path, cancellationToken, content);
            lastBody = await lastResponse.Content.ReadAsStringAsync(cancellationToken);
            CrashLog.Write($"Import {(int)lastResponse.StatusCode} {path} :: {Trim(lastBody)}");
            if (lastResponse.IsSuccessStatusCode)
            {
                using HttpResponseMessage created = lastResponse;
                // The successful response is disposed once its body has been parsed into the new
                // sheet.
                return ParseCreatedItem(lastBody, "Sheet");
            }
        }

        // Reached only after both attempts have failed, so EnsureSuccess throws with the last
        // attempt's status and message.
        using (lastResponse)
        {
            EnsureSuccess(lastResponse!, lastBody);
        }

        return ParseCreatedItem(lastBody, "Sheet");
    }

    private static ByteArrayContent CreateExcelImportContent(byte[] bytes, string sheetName, string ext)
    {
        var content = new ByteArrayContent(bytes);
        // An .xls extension, in any case, is sent as the older Excel type; every other extension
        // as the xlsx type.
        content.Headers.ContentType = new MediaTypeHeaderValue(
            string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase)
                ? "application/vnd.ms-excel"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        string fileName = SanitizeFileName(sheetName);
        // Example: sheet "Budget" with ".xlsx" gives the file name "Budget.xlsx", while a name
        // already ending in ".xlsx" is left as it is.
        if (!fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        {
            fileName += ext.StartsWith('.') ? ext : "." + ext;
        }

        // TryAddWithoutValidation adds the header text exactly as written, quotes included,
        // without the parser checking it.
        content.Headers.TryAddWithoutValidation(
            "Content-Disposition",
            "attachment; filename=\"" + fileName + "\"");
        return content;
    }

    /// <summary>
    /// Uploads the file to the sheet itself, under the file's own name.
    /// </summary>
    public Task UploadSheetAttachmentAsync(long sheetId, string filePath, CancellationToken cancellationToken = default)
        => UploadAttachmentAsync(sheetId, filePath, rowId: null, uploadName: null, cancellationToken);

    public async Task RestoreImportedAttachmentsAsync(
        long sheetId,
        IReadOnlyList<string> attachmentPaths,
        CancellationToken cancellationToken = default)
    {
        // With no paths the sheet is not even fetched.
        if (attachmentPaths.Count == 0)
        {
            return;
        }

        // Built once for all files: maps each row number of the imported sheet to its row id, so
        // Row_n_ names can be aimed at rows.
        Dictionary<int, long> rows = await GetRowIdsByNumberAsync(sheetId, cancellationToken);

        foreach (string path in attachmentPaths)
        {
            // Paths whose file has gone are skipped without a log entry.
            if (!File.Exists(path))
            {
                continue;
            }

            ParseBackupAttachmentName(path, out int? rowNumber, out string originalName);
            long? rowId = null;
            // A Row_n_ file whose number is missing from the map keeps rowId null and goes up as a
            // sheet-level attachment.
            if (rowNumber is int row && rows.TryGetValue(row, out long id))
            {
                rowId = id;
            }

            CrashLog.Write($"Restore attachment {Path.GetFileName(path)} as {originalName} row={rowNumber} rowId={rowId}");
            // Uploads run one at a time, each awaited before the next; an upload failure is logged
            // inside and does not stop the loop.
            await UploadAttachmentAsync(sheetId, path, rowId, originalName, cancellationToken);
        }
    }

    private async Task UploadAttachmentAsync(
        long sheetId,
        string filePath,
        long? rowId,
        string? uploadName,
        CancellationToken cancellationToken)
    {
        // A given uploadName replaces the file's own name, which is how a restored file drops its
        // Row_n_ or Sheet_ prefix.
        string name = string.IsNullOrWhiteSpace(uploadName) ? Path.GetFileName(filePath) : uploadName!;
        // Nothing is sent, and nothing logged, when no name is left or the file no longer exists.
        if (string.IsNullOrWhiteSpace(name) || !File.Exists(filePath))
        {
            return;
        }

        // Reduced to a bare file name, so any directory part that came in with uploadName is
        // dropped.
        name = Path.GetFileName(name);
        await using FileStream stream = File.OpenRead(filePath);
        using StreamContent fileContent = new(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The multipart part is named "file" and its file name is quoted by hand; double quotes
        // inside the name are removed so they cannot close the quoted value early.
        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"" + name.Replace("\"", "", StringComparison.Ordinal) + "\""
        };

        using MultipartFormDataContent content = new();
        content.Add(fileContent);
        // A positive rowId targets that row's attachments; null or 0 targets the sheet.
        string target = rowId is > 0
            ? $"sheets/{sheetId}/rows/{rowId}/attachments"
            : $"sheets/{sheetId}/attachments";

        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, target, cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A failure is logged rather than thrown, so one bad file does not stop a restore.
        if (!response.IsSuccessStatusCode)
        {
            CrashLog.Write($"Attachment upload failed {name} -> {target}: {Trim(body)}");
            // Row-level attachments are not always accepted for imported
            // sheets; the sheet-level attachment is the backstop.
            if (rowId is > 0)
            {
                // The retry passes rowId null, which aims it at the sheet and stops any further
                // retry, so the recursion is at most one level deep.
                await UploadAttachmentAsync(sheetId, filePath, rowId: null, name, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Maps row number to row id over every page of the sheet, 500 rows per page; on any failure it
    /// returns what it has mapped so far.
    /// </summary>
    private async Task<Dictionary<int, long>> GetRowIdsByNumberAsync(long sheetId, CancellationToken cancellationToken)
    {
        var map = new Dictionary<int, long>();
        int page = 1;
        while (true)
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get,
                $"sheets/{sheetId}?pageSize=500&page={page}&include=objectValue", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A failing page ends the walk with the rows already mapped; nothing is thrown.
            if (!response.IsSuccessStatusCode)
            {
                CrashLog.Write("Import row map failed: " + Trim(body));
                break;
            }

            using JsonDocument document = JsonDocument.Parse(body);
            // An answer without a rows array also ends the walk.
            if (!document.RootElement.TryGetProperty("rows", out JsonElement rows)
                || rows.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            int count = 0;
            foreach (JsonElement row in rows.EnumerateArray())
            {
                count++;
                long id = ReadLong(row, "id");
                // Rows without an id, or with a number of 0 or less, are left out of the map.
                int number = (int)ReadLong(row, "rowNumber");
                if (id != 0 && number > 0)
                {
                    map[number] = id;
                }
            }

            // A page with fewer than 500 rows is taken as the last. Example: 1,200 rows come as
            // pages of 500, 500 and 200, and the walk stops after page 3.
            if (count < 500)
            {
                break;
            }

            page++;
        }

        CrashLog.Write($"Import row map for {sheetId}: {map.Count} row(s)");
        return map;
    }

    /// <summary>
    /// Reverses the names BackupAttachmentsAsync writes. Example: "Row_12_report.pdf" gives row 12
    /// and "report.pdf"; "Sheet_notes.txt" gives no row and "notes.txt"; any other name is kept
    /// whole with no row.
    /// </summary>
    private static void ParseBackupAttachmentName(string filePath, out int? rowNumber, out string originalName)
    {
        string fileName = Path.GetFileName(filePath) ?? "file";
        // Matching ignores case; the digits must be followed by '_' and at least one more
        // character.
        Match match = Regex.Match(fileName, @"^Row_(\d+)_(.+)$", RegexOptions.IgnoreCase);
        // A row number too large for an int fails TryParse, and the name then falls through to the
        // checks below.
        if (match.Success && int.TryParse(match.Groups[1].Value, out int row))
        {
            rowNumber = row;
            originalName = match.Groups[2].Value;
            return;
        }

        // Sheet-level file name (no row cell to target).
        if (fileName.StartsWith("Sheet_", StringComparison.OrdinalIgnoreCase) && fileName.Length > 6)
        {
            rowNumber = null;
            originalName = fileName[6..];
            return;
        }

        rowNumber = null;
        originalName = fileName;
    }

    public async Task AddSheetDiscussionAsync(
        long sheetId,
        SheetDiscussionExport discussion,
        CancellationToken cancellationToken = default)
    {
        // The first comment opens the discussion; the remaining ones are
        // added as replies.
        List<string> comments = discussion.Comments
            .Select(c => c.Text.Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Blank comments are dropped and exact duplicates collapse to their first occurrence, in
        // order; when none are left nothing is posted.
        if (comments.Count == 0)
        {
            return;
        }

        string first = comments[0];
        string? title = discussion.Title?.Trim();
        // A title equal to the first comment, ignoring case, is left out so the same text is not
        // posted twice.
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, first, StringComparison.OrdinalIgnoreCase))
        {
            title = null;
        }

        // Anonymous types serialize with their member names, giving
        // {"title":...,"comment":{"text":...}}, or the same without "title".
        object body = title is null
            ? new { comment = new { text = first } }
            : new { title, comment = new { text = first } };
        using StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Post,
            $"sheets/{sheetId}/discussions",
            cancellationToken,
            content);
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // A failed create is logged and no replies are attempted.
        if (!response.IsSuccessStatusCode)
        {
            CrashLog.Write("Discussion create failed: " + Trim(responseBody));
            return;
        }

        long discussionId = 0;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseBody);
            // The new discussion's id is read from "result" when present, else from the root.
            JsonElement root = doc.RootElement.TryGetProperty("result", out JsonElement r) ? r : doc.RootElement;
            discussionId = ReadLong(root, "id");
        }
        catch
        {
            return;
        }

        // Replies need the discussion id, so with an id of 0 none are sent; each reply failure is
        // logged and the remaining replies still go.
        for (int i = 1; i < comments.Count && discussionId != 0; i++)
        {
            string commentJson = JsonSerializer.Serialize(new { text = comments[i] });
            using StringContent commentContent = new(commentJson, Encoding.UTF8, "application/json");
            using HttpResponseMessage commentResponse = await SendAsync(
                HttpMethod.Post,
                $"sheets/{sheetId}/discussions/{discussionId}/comments",
                cancellationToken,
                commentContent);
            if (!commentResponse.IsSuccessStatusCode)
            {
                string commentBody = await commentResponse.Content.ReadAsStringAsync(cancellationToken);
                CrashLog.Write("Comment reply failed: " + Trim(commentBody));
            }
        }
    }

    public async Task<IReadOnlyList<WorkspaceInfo>> ListWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<WorkspaceInfo>();
        int page = 1;
        while (true)
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get,
                $"workspaces?pageSize=100&page={page}", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, body);
            using JsonDocument doc = JsonDocument.Parse(body);
            // A page without a data array ends the listing with what has been collected.
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            foreach (JsonElement w in data.EnumerateArray())
            {
                // Entries lacking an id or a name, or with a blank name, are skipped.
                if (!w.TryGetProperty("id", out JsonElement idEl) || !w.TryGetProperty("name", out JsonElement nameEl))
                {
                    continue;
                }

                string? name = nameEl.GetString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // A missing accessLevel becomes an empty string rather than null.
                string access = w.TryGetProperty("accessLevel", out JsonElement al) ? al.GetString() ?? string.Empty : string.Empty;
                list.Add(new WorkspaceInfo
                {
                    Id = idEl.GetInt64(),
                    Name = name,
                    AccessLevel = access,
                    Permalink = w.TryGetProperty("permalink", out JsonElement p) ? p.GetString() : null
                });
            }

            // Without totalPages the current page counts as the last, so only one page is read.
            // Example: totalPages 3 reads pages 1, 2 and 3, then stops.
            int totalPages = doc.RootElement.TryGetProperty("totalPages", out JsonElement tp) ? tp.GetInt32() : page;
            if (page >= totalPages || data.GetArrayLength() == 0)
            {
                break;
            }

            page++;
        }

        // Sorted by name, ignoring case, across all pages.
        return list.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<WorkspaceInfo> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default)
    {
        string json = JsonSerializer.Serialize(new { name });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, "workspaces", cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // Same answer shapes as ParseCreatedItem: the "result" object when there is one, else the
        // root.
        JsonElement target = root.TryGetProperty("result", out JsonElement result) && result.ValueKind == JsonValueKind.Object ? result : root;
        long id = ReadLong(target, "id");
        if (id == 0)
        {
            throw new InvalidOperationException("Smartsheet did not return a workspace id.");
        }

        return new WorkspaceInfo
        {
            Id = id,
            Name = ReadString(target, "name") ?? name,
            AccessLevel = ReadString(target, "accessLevel") ?? "OWNER"
        };
    }

    public async Task<IReadOnlyList<ShareInfo>> ListSharesAsync(SheetItem item, bool useWorkspace, CancellationToken cancellationToken = default)
    {
        // Either the item's own path or its workspace, as GetShareTargetPath decides.
        string target = GetShareTargetPath(item, useWorkspace);
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, target + "/shares?includeAll=true", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // The share list may sit under "data", under "result", or be the root itself; any other
        // shape gives an empty list.
        JsonElement data = root.TryGetProperty("data", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array
            ? arr
            : root.TryGetProperty("result", out JsonElement result) && result.ValueKind == JsonValueKind.Array
                ? result
                : root;
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<ShareInfo>();
        }

        var list = new List<ShareInfo>();
        foreach (JsonElement e in data.EnumerateArray())
        {
            // Each field has a fallback: access defaults to VIEWER, and email, id and name are
            // also read from userEmail, shareId and displayName.
            string access = ReadString(e, "accessLevel") ?? "VIEWER";
            string email = ReadString(e, "email") ?? ReadString(e, "userEmail") ?? string.Empty;
            list.Add(new ShareInfo
            {
                Id = ReadString(e, "id") ?? ReadString(e, "shareId") ?? string.Empty,
                Email = email,
                Name = ReadString(e, "name") ?? ReadString(e, "displayName"),
                AccessLevel = access,
                IsOwner = string.Equals(access, "OWNER", StringComparison.OrdinalIgnoreCase)
            });
        }

        // Entries with neither email nor name are dropped; owners come first, then the rest by
        // DisplayName, ignoring case.
        return list
            .Where(s => !string.IsNullOrWhiteSpace(s.Email) || !string.IsNullOrWhiteSpace(s.Name))
            .OrderByDescending(s => s.IsOwner)
            .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task AddShareAsync(SheetItem item, bool useWorkspace, string email, string accessLevel, CancellationToken cancellationToken = default)
    {
        string target = GetShareTargetPath(item, useWorkspace);
        // The body is an array holding one share; sendEmail=true in the query asks the service to
        // notify the recipient.
        string body = JsonSerializer.Serialize(new[]
        {
            new { email, accessLevel }
        });
        using StringContent content = new(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, target + "/shares?sendEmail=true", cancellationToken, content);
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, responseBody);
    }

    public async Task<SmartsheetUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, "users/me", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        // A body that deserializes to null, such as JSON null, throws instead of returning no
        // profile.
        return JsonSerializer.Deserialize<SmartsheetUser>(body)
            ?? throw new InvalidOperationException("Smartsheet returned no profile.");
    }

    public Task<IReadOnlyList<SheetItem>> ListReportsAsync(CancellationToken cancellationToken = default) =>
        ListCollectionAsync("reports", ItemTypes.Report, cancellationToken);

    /// <summary>
    /// Dashboards are listed from the service's sights collection.
    /// </summary>
    public Task<IReadOnlyList<SheetItem>> ListDashboardsAsync(CancellationToken cancellationToken = default) =>
        ListCollectionAsync("sights", ItemTypes.Dashboard, cancellationToken);

    /// <summary>
    /// Sheets, reports and dashboards with their owners; items found in a workspace get its id
    /// and their "Workspace / Folder" location, the rest "Sheets (Personal)".
    /// </summary>
    public async Task<IReadOnlyList<SheetItem>> ListAllItemsAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report("Loading sheets…");
        // Sheets, reports and dashboards are fetched one after another, each fully paged, and
        // reported through progress before each step.
        var items = new List<SheetItem>(await ListCollectionAsync("sheets", ItemTypes.Sheet, cancellationToken));
        progress?.Report("Loading reports…");
        items.AddRange(await ListReportsAsync(cancellationToken));
        progress?.Report("Loading dashboards…");
        items.AddRange(await ListDashboardsAsync(cancellationToken));

        progress?.Report("Loading workspaces…");
        // Keyed by item type and id, so the same id number under two types stays apart.
        var places = new Dictionary<(string, long), (long WorkspaceId, string Location)>();
        // Each workspace's full tree is read with loadAll; a workspace whose read fails is logged
        // and skipped, and its items then count as personal.
        foreach (WorkspaceInfo workspace in await ListWorkspacesAsync(cancellationToken))
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"workspaces/{workspace.Id}?loadAll=true", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                CrashLog.Write($"Workspace {workspace.Id} contents: {Trim(body)}");
                continue;
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            CollectPlaces(doc.RootElement, workspace.Id, workspace.Name, places);
        }

        foreach (SheetItem item in items)
        {
            // The items are changed in place: ones found in a workspace tree get its id and
            // location, all others the personal location.
            if (places.TryGetValue((item.ItemType, item.Id), out var place))
            {
                item.WorkspaceId = place.WorkspaceId;
                item.Location = place.Location;
            }
            else
            {
                item.Location = LocationNames.SheetsPersonal;
            }
        }

        return items;
    }

    /// <summary>Walks a workspace tree, recording where each sheet, report and dashboard sits.</summary>
    private static void CollectPlaces(
        JsonElement container,
        long workspaceId,
        string location,
        Dictionary<(string, long), (long, string)> places)
    {
        // Records the three lists at this level under the current location; a later entry with the
        // same type and id overwrites an earlier one.
        foreach ((string key, string type) in new[] { ("sheets", ItemTypes.Sheet), ("reports", ItemTypes.Report), ("sights", ItemTypes.Dashboard) })
        {
            if (container.TryGetProperty(key, out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in list.EnumerateArray())
                {
                    // An entry without a readable id is stored under id 0.
                    places[(type, ReadLong(item, "id"))] = (workspaceId, location);
                }
            }
        }

        if (container.TryGetProperty("folders", out JsonElement folders) && folders.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement folder in folders.EnumerateArray())
            {
                // Each folder appends its name to the location. Example: workspace "Ops" holding
                // folder "Plans" gives "Ops / Plans" for the items inside it.
                CollectPlaces(folder, workspaceId, $"{location} / {ReadString(folder, "name")}", places);
            }
        }
    }

    /// <summary>
    /// Pages of 500 items with owner info; every item is stamped with itemType as it is added.
    /// </summary>
    private async Task<IReadOnlyList<SheetItem>> ListCollectionAsync(string collection, string itemType, CancellationToken cancellationToken)
    {
        var list = new List<SheetItem>();
        for (int page = 1; ; page++)
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get,
                $"{collection}?include=ownerInfo&pageSize=500&page={page}", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, body);
            // A body that deserializes to null is replaced by a new, empty response object.
            PaginatedSheetsResponse result = JsonSerializer.Deserialize<PaginatedSheetsResponse>(body) ?? new();
            foreach (SheetItem item in result.Data)
            {
                item.ItemType = itemType;
                list.Add(item);
            }

            // Example: TotalPages 2 stops after page 2; TotalPages 0, or an empty page, stops
            // after page 1.
            if (page >= result.TotalPages || result.Data.Count == 0)
            {
                return list;
            }
        }
    }

    /// <summary>
    /// Reads every page of favorites into a set of keys.
    /// </summary>
    public async Task<HashSet<(string, long)>> GetFavoriteKeysAsync(CancellationToken cancellationToken = default)
    {
        var keys = new HashSet<(string, long)>();
        for (int page = 1; ; page++)
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"favorites?pageSize=500&page={page}", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, body);
            PaginatedFavoritesResponse result = JsonSerializer.Deserialize<PaginatedFavoritesResponse>(body) ?? new();
            foreach (FavoriteItem favorite in result.Data)
            {
                // Keys pair the lowercased favorite type with the object id, so lookups must
                // lowercase the type too, as IsFavoriteAsync does.
                keys.Add((favorite.Type.ToLowerInvariant(), favorite.ObjectId));
            }

            if (page >= result.TotalPages || result.Data.Count == 0)
            {
                return keys;
            }
        }
    }

    public async Task AddFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default)
    {
        // The body is an array holding a single favorite.
        string json = JsonSerializer.Serialize(new[] { new { type = favoriteType, objectId } });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, "favorites", cancellationToken, content);
        EnsureSuccess(response, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public async Task RemoveFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, $"favorites/{favoriteType}/{objectId}", cancellationToken);
        EnsureSuccess(response, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>The service has no per-item check, so the favorites list is read.</summary>
    public async Task<bool> IsFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default) =>
        (await GetFavoriteKeysAsync(cancellationToken)).Contains((favoriteType.ToLowerInvariant(), objectId));

    /// <summary>
    /// "Workspace / Folder / Subfolder" for an item in a workspace (whose id it also records), or
    /// "Sheets (Personal)". Never throws but for cancellation: on a failure the current location
    /// is kept.
    /// </summary>
    public async Task<string> GetItemPathAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get, GetItemPath(item) + "/path", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A 404 means the item is read as personal rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return LocationNames.SheetsPersonal;
            }

            EnsureSuccess(response, body);
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement level = doc.RootElement;
            var names = new List<string>();
            // Follows the first folder at each level down. Example:
            // {"name":"Ops","folders":[{"name":"Plans","folders":[]}]} gives "Ops / Plans".
            while (ReadString(level, "name") is { } name)
            {
                names.Add(name);
                if (!level.TryGetProperty("folders", out JsonElement folders)
                    || folders.ValueKind != JsonValueKind.Array
                    || folders.GetArrayLength() == 0)
                {
                    break;
                }

                level = folders[0];
            }

            // The root's id is taken as the workspace id and written onto the item when positive;
            // CopyItemAsync relies on this side effect.
            if (ReadLong(doc.RootElement, "id") is var workspaceId and > 0)
            {
                item.WorkspaceId = workspaceId;
            }

            return names.Count == 0 ? LocationNames.SheetsPersonal : string.Join(" / ", names);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CrashLog.Write($"Path for {item.Id}: {ex.Message}");
            // On failure the item's current location is returned, or the personal location when it
            // has none.
            return item.Location ?? LocationNames.SheetsPersonal;
        }
    }

    /// <summary>Fills the default view from the publish settings' view hints; failures are only logged.</summary>
    public async Task EnrichItemDetailsAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get, GetItemPath(item) + "/publish", cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A failed publish read leaves DefaultView unchanged and is not logged.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            // Only a non-Table hint is ever found, so a Table default is never written here.
            if (FindViewHintInJson(doc.RootElement) is { } view)
            {
                item.DefaultView = view;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CrashLog.Write($"Details for {item.Id}: {ex.Message}");
        }
    }

    /// <summary>Each flag is whether its list has any entry; a failing list counts as empty.</summary>
    public async Task<SheetIndicators> GetSheetIndicatorsAsync(long sheetId, CancellationToken cancellationToken = default)
    {
        // The four checks run at once; the flags come back in this order: attachments,
        // discussions, cross-sheet references, automation rules.
        Task<bool>[] checks =
        [
            HasAnyAsync($"sheets/{sheetId}/attachments?pageSize=1", cancellationToken),
            HasAnyAsync($"sheets/{sheetId}/discussions?pageSize=1", cancellationToken),
            HasAnyAsync($"sheets/{sheetId}/crosssheetreferences?pageSize=1", cancellationToken),
            HasAnyAsync($"sheets/{sheetId}/automationrules?pageSize=1", cancellationToken)
        ];
        // Task.WhenAll keeps the order of the tasks, so flags[i] matches checks[i].
        bool[] flags = await Task.WhenAll(checks);
        return new SheetIndicators(flags[0], flags[1], flags[2], flags[3]);
    }

    private async Task<bool> HasAnyAsync(string path, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, path, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        using JsonDocument doc = JsonDocument.Parse(body);
        // A positive totalCount, or a non-empty data list, counts as having entries.
        return ReadLong(doc.RootElement, "totalCount") > 0
               || (TryGetDataArray(doc.RootElement, out JsonElement data) && data.GetArrayLength() > 0);
    }

    /// <summary>The sheet's forms; empty when the service does not list them.</summary>
    public async Task<IReadOnlyList<SheetFormInfo>> ListSheetFormsAsync(long sheetId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"sheets/{sheetId}/forms", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<SheetFormInfo>();
        }

        // Forms that SheetFormJson.Parse leaves without a linked sheet are tied to the sheet they
        // were listed under.
        List<SheetFormInfo> forms = SheetFormJson.Parse(body);
        foreach (SheetFormInfo form in forms)
        {
            form.LinkedSheetId ??= sheetId;
        }

        return forms;
    }

    /// <summary>
    /// Forms of the given sheets, from each sheet's forms list and from a search on its name.
    /// The workspaces add nothing the sheets do not already lead to.
    /// </summary>
    public async Task<IReadOnlyList<SheetFormInfo>> ListLinkedFormsAsync(
        IReadOnlyList<WorkspaceInfo> workspaces,
        IReadOnlyList<SheetItem> sheets,
        CancellationToken cancellationToken = default)
    {
        // At most four sheets are queried at a time.
        using var gate = new SemaphoreSlim(4);
        // For each sheet, its own forms list plus a search on its name, whose answer goes to
        // SheetFormJson.ParseSearch with all the given sheets.
        var found = await Task.WhenAll(sheets.Select(async sheet =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                var forms = new List<SheetFormInfo>(await ListSheetFormsAsync(sheet.Id, cancellationToken));
                using HttpResponseMessage response = await SendAsync(HttpMethod.Get,
                    "search?query=" + Uri.EscapeDataString(sheet.Name), cancellationToken);
                string body = await response.Content.ReadAsStringAsync(cancellationToken);
                // A failed search adds nothing; a failing forms list already gave an empty list.
                if (response.IsSuccessStatusCode)
                {
                    forms.AddRange(SheetFormJson.ParseSearch(body, sheets));
                }

                return forms;
            }
            finally
            {
                // Released in finally so a sheet whose calls throw does not hold one of the four
                // slots.
                gate.Release();
            }
        }));

        // A form reached by both routes, or through several sheets, is kept once by Id, the first
        // occurrence winning.
        return found
            .SelectMany(forms => forms)
            .GroupBy(form => form.Id)
            .Select(group => group.First())
            .ToList();
    }

    public async Task DeleteShareAsync(SheetItem item, bool useWorkspace, string shareId, CancellationToken cancellationToken = default)
    {
        string path = GetShareTargetPath(item, useWorkspace);
        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, $"{path}/shares/{Uri.EscapeDataString(shareId)}", cancellationToken);
        EnsureSuccess(response, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>Anyone with the link can open it when a full or editable view is published to ALL, or the lite view at all.</summary>
    public async Task<PublishStatus> GetPublishStatusAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, GetItemPath(item) + "/publish", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // Null when the property is missing or not a JSON boolean.
        bool? Flag(string name) =>
            root.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        // A missing accessibleBy value counts as ALL.
        bool ToAll(string name) => string.Equals(ReadString(root, name) ?? "ALL", "ALL", StringComparison.OrdinalIgnoreCase);

        bool? full = Flag("readOnlyFullEnabled");
        bool? write = Flag("readWriteEnabled");
        bool? lite = Flag("readOnlyLiteEnabled");
        // With no flag present at all, a default PublishStatus is returned.
        if (full is null && write is null && lite is null)
        {
            return new PublishStatus();
        }

        // Example: readOnlyFullEnabled true with readOnlyFullAccessibleBy "ORG" gives false on its
        // own; readOnlyLiteEnabled true gives true whatever its audience.
        return new PublishStatus
        {
            AnyoneWithLink = (full == true && ToAll("readOnlyFullAccessibleBy"))
                             || (write == true && ToAll("readWriteAccessibleBy"))
                             || lite == true
        };
    }

    /// <summary>On: the read-only full view for anyone with the link. Off: every published view.</summary>
    public async Task SetPublishEnabledAsync(SheetItem item, bool anyoneWithLink, CancellationToken cancellationToken = default)
    {
        // Turning on sends only the full view's two fields; turning off sets all three view flags
        // to false.
        object body = anyoneWithLink
            ? new { readOnlyFullEnabled = true, readOnlyFullAccessibleBy = "ALL" }
            : new { readOnlyFullEnabled = false, readOnlyLiteEnabled = false, readWriteEnabled = false };
        using StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Put, GetItemPath(item) + "/publish", cancellationToken, content);
        EnsureSuccess(response, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// A blank sheet with a primary column, plus the columns its view needs: a Status pick list for
    /// a Board, Start and End dates for a Gantt or Timeline.
    /// </summary>
    public async Task<SheetItem> CreateSheetAsync(long workspaceId, string name, string? preferredView = null, CancellationToken cancellationToken = default)
    {
        // Either a service token or the app's own name (GRID, CARD, Board, Gantt...) maps,
        // ignoring case and surrounding spaces; null or anything else gives Table.
        string view = MapApiViewValue(preferredView) ?? "Table";
        // The primary text column always comes first; the view's own columns follow it.
        var columns = new List<object> { new { title = "Primary Column", type = "TEXT_NUMBER", primary = true } };
        if (view == "Board")
        {
            columns.Add(new { title = "Status", type = "PICKLIST", options = new[] { "Not Started", "In Progress", "Done" } });
        }
        else if (view is "Gantt" or "Timeline")
        {
            columns.Add(new { title = "Start Date", type = "DATE" });
            columns.Add(new { title = "End Date", type = "DATE" });
        }

        string json = JsonSerializer.Serialize(new { name, columns });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, $"workspaces/{workspaceId}/sheets", cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        SheetItem sheet = ParseCreatedItem(body, ItemTypes.Sheet);
        // DefaultView is set from the request, not read back from the answer.
        sheet.DefaultView = view;
        return sheet;
    }

    public async Task<SheetItem> CreateDashboardAsync(long workspaceId, string name, CancellationToken cancellationToken = default)
    {
        using StringContent content = new(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, $"workspaces/{workspaceId}/sights", cancellationToken, content);
        // Dashboards are created under the workspace's sights path.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return ParseCreatedItem(body, ItemTypes.Dashboard);
    }

    /// <summary>
    /// Without a destination the copy goes beside the source, in its workspace; an item whose
    /// workspace cannot be found (a personal one) cannot be placed that way.
    /// </summary>
    public async Task<SheetItem> CopyItemAsync(SheetItem item, long? destinationWorkspaceId = null, string? newName = null, CancellationToken cancellationToken = default)
    {
        // An explicit destination wins; otherwise the item's own workspace id, when above 0.
        long? destination = destinationWorkspaceId ?? (item.WorkspaceId is > 0 ? item.WorkspaceId : null);
        if (destination is null)
        {
            // Called for its side effect: GetItemPathAsync stores the workspace id on the item,
            // and its returned path is not needed.
            await GetItemPathAsync(item, cancellationToken);
            destination = item.WorkspaceId is > 0 ? item.WorkspaceId : null;
        }

        if (destination is null)
        {
            throw new InvalidOperationException($"Could not determine where to place the copy of “{item.Name}”: it is not in a workspace.");
        }

        // Only sheets are copied with their data, attachments and discussions.
        string include = item.IsSheet ? "?include=data,attachments,discussions" : string.Empty;
        string json = JsonSerializer.Serialize(new
        {
            destinationType = "workspace",
            destinationId = destination.Value,
            newName = string.IsNullOrWhiteSpace(newName) ? item.Name : newName
        });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, GetItemPath(item) + "/copy" + include, cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        // A form is copied through its sheet by GetItemPath, so the copy is typed as a sheet.
        return ParseCreatedItem(body, item.IsForm ? ItemTypes.Sheet : item.ItemType);
    }

    /// <summary>A null workspace moves the item to the user's personal Sheets; the name is only shown by the caller.</summary>
    public async Task MoveItemAsync(SheetItem item, long? destinationWorkspaceId, string? destinationName = null, CancellationToken cancellationToken = default)
    {
        // With no workspace the body names the home destination and carries no id.
        string json = destinationWorkspaceId is { } workspaceId
            ? JsonSerializer.Serialize(new { destinationType = "workspace", destinationId = workspaceId })
            : JsonSerializer.Serialize(new { destinationType = "home" });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, GetItemPath(item) + "/move", cancellationToken, content);
        EnsureSuccess(response, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// One folder per sheet, as the importer reads it back: the workbook, attachments/Row_n_name
    /// and attachments/Sheet_name, and comments.json. zipEachSheet puts each folder in a zip of
    /// its own inside the overall zip. A form is backed up as its sheet, once.
    /// </summary>
    public async Task BackupSheetsAsync(IReadOnlyList<SheetItem> sheets, string overallZipPath, bool zipEachSheet, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // A new temporary folder, unique by GUID, holds everything until it is zipped.
        string staging = Path.Combine(Path.GetTempPath(), "SheetExplorerBackup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var done = new HashSet<long>();
            // HashSet.Add is false for a repeated sheet id, so a form and its sheet, or a sheet
            // listed twice, are backed up once; the first occurrence wins.
            var distinct = sheets.Where(s => done.Add(s.IsForm ? s.LinkedSheetId ?? s.Id : s.Id)).ToList();
            for (int i = 0; i < distinct.Count; i++)
            {
                SheetItem sheet = distinct[i];
                long sheetId = sheet.IsForm ? sheet.LinkedSheetId ?? sheet.Id : sheet.Id;
                string name = SanitizeFileName(sheet.Name);
                // Two sheets with the same cleaned name get "Name" and "Name (2)"; the name is
                // then read back from the folder so the workbook inside matches it.
                string folder = UniquePath(Path.Combine(staging, name));
                name = Path.GetFileName(folder);
                progress?.Report($"Backing up “{sheet.Name}” ({i + 1} of {distinct.Count})…");

                Directory.CreateDirectory(folder);
                // The workbook is always saved with an .xlsx extension.
                await ExportSheetToExcelAsync(sheetId, Path.Combine(folder, name + ".xlsx"), cancellationToken);
                await BackupAttachmentsAsync(sheetId, Path.Combine(folder, "attachments"), cancellationToken);
                List<SheetDiscussionExport> discussions = await GetSheetDiscussionsAsync(sheetId, cancellationToken);
                // comments.json is written only when the sheet has discussions.
                if (discussions.Count > 0)
                {
                    await File.WriteAllTextAsync(Path.Combine(folder, "comments.json"), JsonSerializer.Serialize(discussions), cancellationToken);
                }

                if (zipEachSheet)
                {
                    // The per-sheet zip sits beside its folder in staging, and the folder is
                    // removed so the overall zip carries only the zip.
                    ZipFile.CreateFromDirectory(folder, folder + ".zip");
                    Directory.Delete(folder, recursive: true);
                }
            }

            progress?.Report("Writing the backup…");
            // Any existing file at the target is removed first, because
            // ZipFile.CreateFromDirectory throws when the destination exists.
            File.Delete(overallZipPath);
            ZipFile.CreateFromDirectory(staging, overallZipPath);
        }
        finally
        {
            // Clean-up failures are only logged, so they neither replace an exception from the
            // backup nor fail a finished one.
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch (Exception ex)
            {
                CrashLog.Write($"Backup clean-up: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Downloads each file attachment of the sheet and its rows, named after its row number, or
    /// Sheet_ for the rest.
    /// </summary>
    private async Task BackupAttachmentsAsync(long sheetId, string folder, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"sheets/{sheetId}", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using JsonDocument doc = JsonDocument.Parse(body);
        // Row id to row number, read from the full sheet, used below to name row attachments.
        var rowNumbers = new Dictionary<long, long>();
        if (doc.RootElement.TryGetProperty("rows", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement row in rows.EnumerateArray())
            {
                rowNumbers[ReadLong(row, "id")] = ReadLong(row, "rowNumber");
            }
        }

        // The sheet itself lists only its own attachments; this list holds the rows' too.
        using HttpResponseMessage listed = await SendAsync(HttpMethod.Get, $"sheets/{sheetId}/attachments?includeAll=true", cancellationToken);
        string listedBody = await listed.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(listed, listedBody);
        using JsonDocument listedDoc = JsonDocument.Parse(listedBody);
        if (!TryGetDataArray(listedDoc.RootElement, out JsonElement attachments))
        {
            return;
        }

        foreach (JsonElement attachment in attachments.EnumerateArray())
        {
            // Only FILE attachments, or ones with no type given, are downloaded; links and other
            // types are skipped.
            if (!string.Equals(ReadString(attachment, "attachmentType") ?? "FILE", "FILE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: an attachment whose parent is row id 77, row number 4, gets "Row_4_"; one
            // whose row is not in the map falls back to "Sheet_".
            string prefix = string.Equals(ReadString(attachment, "parentType"), "ROW", StringComparison.OrdinalIgnoreCase)
                            && rowNumbers.TryGetValue(ReadLong(attachment, "parentId"), out long rowNumber)
                ? $"Row_{rowNumber}_"
                : "Sheet_";
            using HttpResponseMessage detail = await SendAsync(HttpMethod.Get, $"sheets/{sheetId}/attachments/{ReadLong(attachment, "id")}", cancellationToken);
            string detailBody = await detail.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(detail, detailBody);
            using JsonDocument detailDoc = JsonDocument.Parse(detailBody);
            // The detail answer carries the download url; without one the attachment is logged and
            // skipped.
            if (ReadString(detailDoc.RootElement, "url") is not { } url)
            {
                CrashLog.Write($"Backup: no download link for attachment {ReadLong(attachment, "id")}");
                continue;
            }

            // The download link is pre-signed, so it is fetched without the bearer token.
            byte[] bytes = await _http.GetByteArrayAsync(url, cancellationToken);
            // The attachments folder is created only when a file is written, so sheets without
            // files get none.
            Directory.CreateDirectory(folder);
            string fileName = prefix + SanitizeFileName(ReadString(attachment, "name") ?? "file");
            // UniquePath stops two attachments with the same name from overwriting each other.
            await File.WriteAllBytesAsync(UniquePath(Path.Combine(folder, fileName)), bytes, cancellationToken);
        }
    }

    /// <summary>The path itself when free, else with " (2)", " (3)"… before the extension.</summary>
    private static string UniquePath(string path)
    {
        string candidate = path;
        // Example: when "a/Plan.xlsx" is taken, "a/Plan (2).xlsx" is tried, then " (3)" and so on;
        // an existing file or folder both count as taken.
        for (int n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
        {
            candidate = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
                $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        }

        return candidate;
    }
}
