using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using StjDocument = System.Text.Json.JsonDocument;
using StjElement = System.Text.Json.JsonElement;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public sealed partial class SmartsheetApiClient : ISmartsheetApiClient
{
    /// <summary>
    /// Depth-first search for the first non-Table view value under any property whose name mentions
    /// a view-like word. A matching key with a Table value does not stop the search; its siblings
    /// and nested values are still checked.
    /// </summary>
    private static string? FindViewHintInJson(StjElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty prop in element.EnumerateObject())
                {
                    string name = prop.Name;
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

                    // Recursion runs even when the property name matched, so a Table at this level
                    // can still yield a deeper Board or Gantt hint.
                    string? nested = FindViewHintInJson(prop.Value);
                    if (nested != null && !string.Equals(nested, "Table", StringComparison.OrdinalIgnoreCase))
                    {
                        return nested;
                    }
                }

                break;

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
    /// Streams the Excel rendering straight to disk so large sheets are not buffered in memory.
    /// </summary>
    public async Task ExportSheetToExcelAsync(long sheetId, string destinationPath, CancellationToken cancellationToken = default)
    {
        string atoken = await _auth.GetValidAccessTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_settings.ApiBaseUrl.TrimEnd('/')}/sheets/{sheetId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", atoken);
        // Accept is replaced, not appended, so the server returns the spreadsheet format rather
        // than JSON.
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.ms-excel"));
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The error body is read only on failure; on success the stream must stay unread for the
        // copy below.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, body);
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The file is created only after a successful status, so a failed export leaves no empty
        // file behind.
        await using FileStream file = File.Create(destinationPath);
        await stream.CopyToAsync(file, cancellationToken);
    }

    public async Task DeleteSheetAsync(long sheetId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, $"sheets/{sheetId}", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task DeleteItemAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        // Dashboards live under the sights collection; any unknown item type is treated as a
        // sheet.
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

    public async Task<bool> ItemExistsAsync(SheetItem item, CancellationToken cancellationToken = default)
    {
        string path = item.ItemType switch
        {
            "Report" => $"reports/{item.Id}",
            "Dashboard" => $"sights/{item.Id}",
            _ => $"sheets/{item.Id}?pageSize=1"
        };

        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, path, cancellationToken);
        // Any non-success status, including auth or server errors, reads as "does not exist".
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

        // Tried in order and stopped at the first success; each attempt sends an empty JSON object
        // as its body.
        var attempts = new List<(HttpMethod Method, string Path, object? Body)>
        {
            (HttpMethod.Post, $"{collection}/{item.Id}/restore", new { }),
            (HttpMethod.Post, $"{collection}/{item.Id}/undelete", new { }),
            (HttpMethod.Put, $"{collection}/{item.Id}/restore", new { })
        };
        // The move back into the workspace is tried last and only for items with a positive
        // workspace id.
        if (item.WorkspaceId is { } workspaceId && workspaceId > 0)
        {
            attempts.Add((HttpMethod.Post, $"{collection}/{item.Id}/move",
                new { destinationId = workspaceId, destinationType = "workspace" }));
        }

        foreach ((HttpMethod method, string path, object? body) in attempts)
        {
            // Exceptions per attempt are logged and swallowed so the remaining shapes still get
            // tried; cancellation is caught here too.
            try
            {
                using HttpContent? content = body is null
                    ? null
                    : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await SendAsync(method, path, cancellationToken, content);
                string resultBody = await response.Content.ReadAsStringAsync(cancellationToken);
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
    /// Caps logged bodies at 240 characters plus an ellipsis, e.g. a 1000-character body logs as
    /// 241 characters.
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
        // The whole file is read once, and fresh content is built from these bytes for each
        // attempt, since content is disposed after sending.
        byte[] bytes = await File.ReadAllBytesAsync(excelPath, cancellationToken);
        string ext = Path.GetExtension(excelPath);
        // A path with no extension is uploaded as .xlsx.
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".xlsx";
        }

        string escaped = Uri.EscapeDataString(sheetName);
        // Two endpoint shapes are tried in order; the first success wins.
        var attempts = new[]
        {
            $"workspaces/{workspaceId}/sheets/import?sheetName={escaped}",
            $"sheets/import?workspaceId={workspaceId}&sheetName={escaped}"
        };

        string lastBody = "Import failed.";
        HttpResponseMessage? lastResponse = null;
        foreach (string path in attempts)
        {
            // Only the last response is kept alive so its body can feed the final error.
            lastResponse?.Dispose();
            using ByteArrayContent content = CreateExcelImportContent(bytes, sheetName, ext);
            lastResponse = await SendAsync(HttpMethod.Post, path, cancellationToken, content);
            lastBody = await lastResponse.Content.ReadAsStringAsync(cancellationToken);
            CrashLog.Write($"Import {(int)lastResponse.StatusCode} {path} :: {Trim(lastBody)}");
            if (lastResponse.IsSuccessStatusCode)
            {
                using HttpResponseMessage created = lastResponse;
                return ParseCreatedItem(lastBody, "Sheet");
            }
        }

        // Reached only when every attempt failed, so EnsureSuccess is expected to throw with the
        // last response's body.
        using (lastResponse)
        {
            EnsureSuccess(lastResponse!, lastBody);
        }

        return ParseCreatedItem(lastBody, "Sheet");
    }

    private static ByteArrayContent CreateExcelImportContent(byte[] bytes, string sheetName, string ext)
    {
        var content = new ByteArrayContent(bytes);
        // Only .xls gets the legacy Excel type; every other extension is sent as the Open XML
        // workbook type.
        content.Headers.ContentType = new MediaTypeHeaderValue(
            string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase)
                ? "application/vnd.ms-excel"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        string fileName = SanitizeFileName(sheetName);
        // The extension is appended unless already present, e.g. "Budget" with ".xlsx" becomes
        // "Budget.xlsx".
        if (!fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        {
            fileName += ext.StartsWith('.') ? ext : "." + ext;
        }

        content.Headers.TryAddWithoutValidation(
            "Content-Disposition",
            "attachment; filename=\"" + fileName + "\"");
        return content;
    }

    public Task UploadSheetAttachmentAsync(long sheetId, string filePath, CancellationToken cancellationToken = default)
        => UploadAttachmentAsync(sheetId, filePath, rowId: null, uploadName: null, cancellationToken);

    public async Task RestoreImportedAttachmentsAsync(
        long sheetId,
        IReadOnlyList<string> attachmentPaths,
        CancellationToken cancellationToken = default)
    {
        if (attachmentPaths.Count == 0)
        {
            return;
        }

        // Row ids are fetched once for the whole batch rather than per file.
        Dictionary<int, long> rows = await GetRowIdsByNumberAsync(sheetId, cancellationToken);

        foreach (string path in attachmentPaths)
        {
            // Missing files are skipped silently.
            if (!File.Exists(path))
            {
                continue;
            }

            ParseBackupAttachmentName(path, out int? rowNumber, out string originalName);
            long? rowId = null;
            // A row number that has no id in the map falls back to a sheet-level upload.
            if (rowNumber is int row && rows.TryGetValue(row, out long id))
            {
                rowId = id;
            }

            CrashLog.Write($"Restore attachment {Path.GetFileName(path)} as {originalName} row={rowNumber} rowId={rowId}");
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
        // The upload name defaults to the file's own name.
        string name = string.IsNullOrWhiteSpace(uploadName) ? Path.GetFileName(filePath) : uploadName!;
        if (string.IsNullOrWhiteSpace(name) || !File.Exists(filePath))
        {
            return;
        }

        // Strips any directory part so only a bare file name reaches the header.
        name = Path.GetFileName(name);
        await using FileStream stream = File.OpenRead(filePath);
        using StreamContent fileContent = new(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"" + name.Replace("\"", "", StringComparison.Ordinal) + "\""
        };

        using MultipartFormDataContent content = new();
        content.Add(fileContent);
        // Only a positive row id targets a row; null or zero goes to the sheet.
        string target = rowId is > 0
            ? $"sheets/{sheetId}/rows/{rowId}/attachments"
            : $"sheets/{sheetId}/attachments";

        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, target, cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            CrashLog.Write($"Attachment upload failed {name} -> {target}: {Trim(body)}");
            // Row-level attachments are not always accepted for imported
            // sheets; the sheet-level attachment is the backstop.
            if (rowId is > 0)
            {
                // Retries once at sheet level; that call has no row id, so it cannot recurse
                // further. A sheet-level failure is only logged.
                await UploadAttachmentAsync(sheetId, filePath, rowId: null, name, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Maps 1-based row numbers to row ids, 500 rows per page. A failed page or an unexpected shape
    /// ends the walk with whatever was mapped so far.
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
            if (!response.IsSuccessStatusCode)
            {
                CrashLog.Write("Import row map failed: " + Trim(body));
                break;
            }

            using StjDocument document = StjDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("rows", out StjElement rows)
                || rows.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            int count = 0;
            foreach (StjElement row in rows.EnumerateArray())
            {
                count++;
                long id = ReadLong(row, "id");
                // Rows with a zero id or non-positive number are skipped, and a later duplicate
                // number overwrites an earlier one.
                int number = (int)ReadLong(row, "rowNumber");
                if (id != 0 && number > 0)
                {
                    map[number] = id;
                }
            }

            // A short page is taken as the last one; a sheet with an exact multiple of 500 rows
            // costs one extra empty request.
            if (count < 500)
            {
                break;
            }

            page++;
        }

        CrashLog.Write($"Import row map for {sheetId}: {map.Count} row(s)");
        return map;
    }

    private static void ParseBackupAttachmentName(string filePath, out int? rowNumber, out string originalName)
    {
        string fileName = Path.GetFileName(filePath) ?? "file";
        // Backup names look like Row_12_report.pdf, which gives row 12 and the name report.pdf.
        Match match = Regex.Match(fileName, @"^Row_(\d+)_(.+)$", RegexOptions.IgnoreCase);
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
            // "Sheet_" is six characters, so Sheet_notes.txt restores as notes.txt.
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
        if (comments.Count == 0)
        {
            return;
        }

        string first = comments[0];
        string? title = discussion.Title?.Trim();
        // The title is omitted when blank or when it just repeats the first comment, ignoring
        // case.
        if (string.IsNullOrWhiteSpace(title) || string.Equals(title, first, StringComparison.OrdinalIgnoreCase))
        {
            title = null;
        }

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
        if (!response.IsSuccessStatusCode)
        {
            CrashLog.Write("Discussion create failed: " + Trim(responseBody));
            return;
        }

        long discussionId = 0;
        try
        {
            using StjDocument doc = StjDocument.Parse(responseBody);
            // The id may sit under "result" or at the root.
            StjElement root = doc.RootElement.TryGetProperty("result", out StjElement r) ? r : doc.RootElement;
            discussionId = ReadLong(root, "id");
        }
        catch
        {
            return;
        }

        // Replies are posted only when a nonzero discussion id came back; each failure is logged
        // and the rest continue.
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
            using StjDocument doc = StjDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out StjElement data) || data.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            foreach (StjElement w in data.EnumerateArray())
            {
                if (!w.TryGetProperty("id", out StjElement idEl) || !w.TryGetProperty("name", out StjElement nameEl))
                {
                    continue;
                }

                string? name = nameEl.GetString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string access = w.TryGetProperty("accessLevel", out StjElement al) ? al.GetString() ?? string.Empty : string.Empty;
                list.Add(new WorkspaceInfo
                {
                    Id = idEl.GetInt64(),
                    Name = name,
                    AccessLevel = access,
                    Permalink = w.TryGetProperty("permalink", out StjElement p) ? p.GetString() : null
                });
            }

            // Without totalPages the current page counts as the last. An empty page also stops the
            // loop.
            int totalPages = doc.RootElement.TryGetProperty("totalPages", out StjElement tp) ? tp.GetInt32() : page;
            if (page >= totalPages || data.GetArrayLength() == 0)
            {
                break;
            }

            page++;
        }

        // Results are sorted by name, ignoring case, across all pages.
        return list.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<WorkspaceInfo> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default)
    {
        string json = JsonSerializer.Serialize(new { name });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, "workspaces", cancellationToken, content);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using StjDocument doc = StjDocument.Parse(body);
        StjElement root = doc.RootElement;
        // Uses the "result" object when present, otherwise the root.
        StjElement target = root.TryGetProperty("result", out StjElement result) && result.ValueKind == JsonValueKind.Object ? result : root;
        long id = ReadLong(target, "id");
        if (id == 0)
        {
            // A zero id means no usable id came back, so the workspace cannot be referenced.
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
        string target = GetShareTargetPath(item, useWorkspace);
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, target + "/shares?includeAll=true", cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using StjDocument doc = StjDocument.Parse(body);
        StjElement root = doc.RootElement;
        // The share array is looked for under "data", then "result", then the root itself;
        // anything else yields an empty list.
        StjElement data = root.TryGetProperty("data", out StjElement arr) && arr.ValueKind == JsonValueKind.Array
            ? arr
            : root.TryGetProperty("result", out StjElement result) && result.ValueKind == JsonValueKind.Array
                ? result
                : root;
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<ShareInfo>();
        }

        var list = new List<ShareInfo>();
        foreach (StjElement e in data.EnumerateArray())
        {
            // A missing access level is treated as VIEWER, so only an explicit OWNER sets IsOwner.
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

        // Entries with neither email nor name are dropped; owners come first, then display name
        // ignoring case.
        return list
            .Where(s => !string.IsNullOrWhiteSpace(s.Email) || !string.IsNullOrWhiteSpace(s.Name))
            .OrderByDescending(s => s.IsOwner)
            .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task AddShareAsync(SheetItem item, bool useWorkspace, string email, string accessLevel, CancellationToken cancellationToken = default)
    {
        string target = GetShareTargetPath(item, useWorkspace);
        // The API takes an array of shares; a single entry is sent, and sendEmail=true notifies
        // the recipient.
        string body = JsonSerializer.Serialize(new[]
        {
            new { email, accessLevel }
        });
        using StringContent content = new(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, target + "/shares?sendEmail=true", cancellationToken, content);
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, responseBody);
    }
}
