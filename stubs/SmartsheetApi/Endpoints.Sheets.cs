// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Sheet contents: GET sheets/{id} (JSON or .xlsx), creating sheets and dashboards in a workspace,
// .xlsx import, attachments (and the token-free /files download), discussions and comments,
// cross-sheet references, automation rules and forms.
using System.Globalization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace SmartsheetApi;

internal sealed record ColumnBody(string? Title, string? Type, bool? Primary, List<string>? Options);
internal sealed record CreateSheetBody(string? Name, List<ColumnBody>? Columns);
internal sealed record CommentBody(string? Text);
internal sealed record DiscussionBody(string? Title, CommentBody? Comment);

internal static partial class Endpoints
{
    private static readonly string[] ColumnTypes =
        ["TEXT_NUMBER", "DATE", "DATETIME", "ABSTRACT_DATETIME", "CONTACT_LIST", "MULTI_CONTACT_LIST", "CHECKBOX", "PICKLIST", "MULTI_PICKLIST", "DURATION", "PREDECESSOR"];

    private static readonly FileExtensionContentTypeProvider MimeTypes = new();

    // ---------------------------------------------------------------- shapes (call under the lock)

    private static object ColumnJson(Column c, int index) =>
        new { id = c.Id, index, title = c.Title, type = c.Type, primary = c.Primary, options = c.Options?.ToList() };

    private static string? Display(object? v) => v switch
    {
        null => null,
        double d => d.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => v.ToString(),
    };

    private static object RowJson(Store s, Item sheet, Row row, int rowNumber, bool attachments) => new
    {
        id = row.Id, rowNumber, createdAt = Api.Iso(row.CreatedAt), modifiedAt = Api.Iso(row.ModifiedAt),
        createdBy = Person(s, row.CreatedBy),
        cells = sheet.Columns.Select(c => (c.Id, v: row.Cells.GetValueOrDefault(c.Id)))
            .Select(x => new { columnId = x.Id, value = x.v, displayValue = Display(x.v) }).ToList(),
        attachments = attachments ? AttachmentsOf(s, sheet, "ROW", row.Id) : null,
    };

    /// <summary>As the service answers include=attachments: the sheet's own at the top, each row's in its row.</summary>
    private static List<object> AttachmentsOf(Store s, Item sheet, string parentType, long parentId) =>
        sheet.Attachments.Where(a => a.ParentType == parentType && a.ParentId == parentId).Select(a => AttachmentJson(s, a)).ToList();

    private static object AttachmentJson(Store s, Attachment a) => new
    {
        id = a.Id, name = a.Name, attachmentType = "FILE", mimeType = a.MimeType, sizeInKb = (a.Bytes.LongLength + 1023) / 1024,
        parentType = a.ParentType, parentId = a.ParentId, createdAt = Api.Iso(a.CreatedAt), createdBy = Person(s, a.CreatedBy),
    };

    private static object CommentJson(Store s, Comment c) =>
        new { id = c.Id, text = c.Text, createdAt = Api.Iso(c.CreatedAt), createdBy = Person(s, c.CreatedBy) };

    private static object DiscussionJson(Store s, Discussion d, bool withComments) => new
    {
        id = d.Id, title = d.Title, parentType = d.ParentType, parentId = d.ParentId, createdAt = Api.Iso(d.CreatedAt),
        lastCommentedAt = Api.Iso(d.Comments.Count > 0 ? d.Comments[^1].CreatedAt : d.CreatedAt),
        createdBy = Person(s, d.CreatedBy),
        comments = withComments ? d.Comments.Select(c => CommentJson(s, c)).ToList() : null,
    };

    private static object SheetJson(Store s, Item it, HttpRequest r)
    {
        var ws = s.WorkspaceOf(it);
        var rows = it.Rows.Select((row, i) => (row, number: i + 1));
        if (Api.Int(r, "pageSize") is int size && size > 0)
            rows = rows.Skip((Math.Max(1, Api.Int(r, "page") ?? 1) - 1) * size).Take(size);
        return new
        {
            id = it.Id, name = it.Name, accessLevel = s.AccessOf(it), permalink = Permalink(it),
            createdAt = Api.Iso(it.CreatedAt), modifiedAt = Api.Iso(it.ModifiedAt), totalRowCount = it.Rows.Count,
            owner = it.OwnerEmail, ownerId = s.GetPersonLocked(it.OwnerEmail).Id,
            workspace = ws == null ? null : new { id = ws.Id, name = ws.Name },
            columns = it.Columns.Select(ColumnJson).ToList(),
            rows = rows.Select(x => RowJson(s, it, x.row, x.number, Api.Includes(r, "attachments"))).ToList(),
            discussions = Api.Includes(r, "discussions") ? it.Discussions.Select(d => DiscussionJson(s, d, true)).ToList() : null,
            attachments = Api.Includes(r, "attachments") ? AttachmentsOf(s, it, "SHEET", it.Id) : null,
        };
    }

    private static Dictionary<string, object?> Details(Item sheet, params (string Key, object? Value)[] more)
    {
        var d = new Dictionary<string, object?> { ["sheetId"] = sheet.Id };
        foreach (var (k, v) in more) if (v != null) d[k] = v;
        return d;
    }

    // ---------------------------------------------------------------- routes

    public static void MapSheets(RouteGroupBuilder api)
    {
        api.MapGet("/sheets/{id:long}", (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate)
            {
                var sheet = s.Readable(id, ItemKind.Sheet);
                // Only the Excel Accept header gets a file here, and any other Accept value, such
                // as text/csv or application/pdf, falls through to JSON; the Smartsheet API also
                // answers those two with CSV and PDF exports.
                if (r.Headers.Accept.ToString().Contains("application/vnd.ms-excel", StringComparison.OrdinalIgnoreCase))
                    return Results.File(Excel.Export(sheet), "application/vnd.ms-excel", sheet.Name + ".xlsx");
                return Results.Json(SheetJson(s, sheet, r));
            }
        });

        api.MapPost("/workspaces/{id:long}/sheets", async (long id, HttpRequest r, Store s) =>
        {
            var body = await Api.Body<CreateSheetBody>(r);
            if (string.IsNullOrWhiteSpace(body.Name)) throw ApiException.BadRequest("name is required.");
            var columns = body.Columns ?? [];
            if (columns.Count(c => c.Primary == true) != 1) throw ApiException.BadRequest("Exactly one column must be primary.");
            if (columns.Any(c => string.IsNullOrWhiteSpace(c.Title))) throw ApiException.BadRequest("Every column needs a title.");
            if (columns.Select(c => c.Title!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count)
                throw ApiException.BadRequest("Column titles must be unique.");
            if (columns.FirstOrDefault(c => !ColumnTypes.Contains((c.Type ?? "TEXT_NUMBER").ToUpperInvariant())) is { } bad)
                throw ApiException.BadRequest($"Unknown column type \"{bad.Type}\".");
            lock (s.Gate)
            {
                var ws = s.WritableWorkspace(id, "ADMIN");
                var sheet = s.NewItem(ItemKind.Sheet, body.Name.Trim(), ws.Id, null, Store.UserEmail);
                foreach (var c in columns)
                    sheet.Columns.Add(new Column
                    {
                        Id = s.NextId(), Title = c.Title!.Trim(), Type = (c.Type ?? "TEXT_NUMBER").ToUpperInvariant(), Primary = c.Primary == true, Options = c.Options,
                    });
                s.RecordLocked("SHEET", "CREATE", sheet.Id, Details(sheet, ("source", "API"), ("rowCount", 0)));
                return Api.Ok(new
                {
                    id = sheet.Id, name = sheet.Name, accessLevel = s.AccessOf(sheet), permalink = Permalink(sheet),
                    columns = sheet.Columns.Select(ColumnJson).ToList(),
                });
            }
        });

        api.MapPost("/workspaces/{id:long}/sights", async (long id, HttpRequest r, Store s) =>
        {
            var body = await Api.Body<NameBody>(r);
            if (string.IsNullOrWhiteSpace(body.Name)) throw ApiException.BadRequest("name is required.");
            lock (s.Gate)
            {
                var ws = s.WritableWorkspace(id, "ADMIN");
                return Api.Ok(Created(s, s.NewItem(ItemKind.Sight, body.Name.Trim(), ws.Id, null, Store.UserEmail)));
            }
        });

        api.MapPost("/workspaces/{id:long}/sheets/import", async (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate) s.WritableWorkspace(id, "ADMIN");
            var buffer = new MemoryStream();
            await r.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) throw ApiException.BadRequest("The request body is empty.");
            buffer.Position = 0;
            var (titles, rows) = Excel.Import(buffer);
            string? fileName = ContentDispositionHeaderValue.TryParse(r.Headers.ContentDisposition.ToString(), out var cd)
                ? HeaderUtilities.RemoveQuotes(cd.FileNameStar.HasValue ? cd.FileNameStar : cd.FileName).ToString() : null;
            string name = !string.IsNullOrWhiteSpace(r.Query["sheetName"]) ? r.Query["sheetName"].ToString().Trim()
                : !string.IsNullOrWhiteSpace(fileName) ? Path.GetFileNameWithoutExtension(fileName) : "Imported Sheet";
            lock (s.Gate)
            {
                var ws = s.WritableWorkspace(id, "ADMIN");
                var sheet = s.NewItem(ItemKind.Sheet, name, ws.Id, null, Store.UserEmail);
                for (int i = 0; i < titles.Count; i++) sheet.Columns.Add(new Column { Id = s.NextId(), Title = titles[i], Primary = i == 0 });
                foreach (var values in rows) s.AddRowLocked(sheet, values, Store.UserEmail);
                s.RecordLocked("SHEET", "CREATE", sheet.Id, Details(sheet, ("source", "IMPORT"), ("rowCount", sheet.Rows.Count)));
                return Api.Ok(Created(s, sheet));
            }
        });

        api.MapGet("/sheets/{id:long}/attachments", (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate) return Api.Page(r, s.Readable(id, ItemKind.Sheet).Attachments.Select(a => AttachmentJson(s, a)).ToList());
        });

        api.MapPost("/sheets/{id:long}/attachments", (long id, HttpRequest r, Store s) => Attach(id, null, r, s));
        api.MapPost("/sheets/{id:long}/rows/{rowId:long}/attachments", (long id, long rowId, HttpRequest r, Store s) => Attach(id, rowId, r, s));

        api.MapGet("/sheets/{id:long}/attachments/{attachmentId:long}", (long id, long attachmentId, HttpRequest r, Store s) =>
        {
            lock (s.Gate)
            {
                var a = s.Readable(id, ItemKind.Sheet).Attachments.FirstOrDefault(x => x.Id == attachmentId) ?? throw ApiException.NotFound();
                return Results.Json(new
                {
                    id = a.Id, name = a.Name, mimeType = a.MimeType, sizeInKb = (a.Bytes.LongLength + 1023) / 1024,
                    url = $"{r.Scheme}://{r.Host}/files/{a.Id}?key={a.Key}", urlExpiresInMillis = 120_000,
                });
            }
        });

        api.MapGet("/sheets/{id:long}/discussions", (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate)
                return Api.Page(r, s.Readable(id, ItemKind.Sheet).Discussions.Select(d => DiscussionJson(s, d, Api.Includes(r, "comments"))).ToList());
        });

        api.MapPost("/sheets/{id:long}/discussions", async (long id, HttpRequest r, Store s) =>
        {
            var body = await Api.Body<DiscussionBody>(r);
            var text = body.Comment?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) throw ApiException.BadRequest("comment.text is required.");
            lock (s.Gate)
            {
                var sheet = s.Writable(id, ItemKind.Sheet, "EDITOR");
                var d = s.DiscussLocked(sheet, body.Title?.Trim(), text, null, Store.UserEmail);
                s.RecordLocked("DISCUSSION", "CREATE", d.Id, Details(sheet, ("discussionId", d.Id), ("commentId", d.Comments[0].Id)));
                return Api.Ok(DiscussionJson(s, d, true));
            }
        });

        api.MapPost("/sheets/{id:long}/discussions/{discussionId:long}/comments", async (long id, long discussionId, HttpRequest r, Store s) =>
        {
            var text = (await Api.Body<CommentBody>(r)).Text?.Trim();
            if (string.IsNullOrEmpty(text)) throw ApiException.BadRequest("text is required.");
            lock (s.Gate)
            {
                var sheet = s.Writable(id, ItemKind.Sheet, "EDITOR");
                var d = sheet.Discussions.FirstOrDefault(x => x.Id == discussionId) ?? throw ApiException.NotFound();
                var c = s.CommentLocked(d, text, Store.UserEmail);
                s.Touch(sheet);
                s.RecordLocked("DISCUSSION", "CREATE", d.Id, Details(sheet, ("discussionId", d.Id), ("commentId", c.Id)));
                return Api.Ok(CommentJson(s, c));
            }
        });

        api.MapGet("/sheets/{id:long}/crosssheetreferences", (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate)
                return Api.Page(r, s.Readable(id, ItemKind.Sheet).CrossSheetReferences.Select(x => new { id = x.Id, name = x.Name }).ToList());
        });

        api.MapGet("/sheets/{id:long}/automationrules", (long id, HttpRequest r, Store s) =>
        {
            lock (s.Gate)
                return Api.Page(r, s.Readable(id, ItemKind.Sheet).AutomationRules
                    .Select(x => new { id = x.Id, name = x.Name, enabled = x.Enabled, createdAt = Api.Iso(x.CreatedAt), createdBy = Person(s, x.CreatedBy) }).ToList());
        });

        api.MapGet("/sheets/{id:long}/forms", (long id, Store s) =>
        {
            lock (s.Gate)
                return Results.Json(new { data = s.Readable(id, ItemKind.Sheet).Forms.Select(f => new { id = f.Id, name = f.Name, url = f.Url }).ToList() });
        });
    }

    /// <summary>GET /files/{id}?key=…: an attachment's bytes, without a bearer token (the key is the check).</summary>
    public static void MapFiles(IEndpointRouteBuilder app)
    {
        app.MapGet("/files/{id:long}", (long id, string? key, Store s) =>
        {
            lock (s.Gate)
            {
                var a = s.Items.Values.Where(i => i.DeletedAt == null).SelectMany(i => i.Attachments).FirstOrDefault(x => x.Id == id);
                if (a == null || key != a.Key) throw ApiException.NotFound();
                return Results.File(a.Bytes, a.MimeType, a.Name);
            }
        });
    }

    /// <summary>POST a multipart "file" part to a sheet or one of its rows.</summary>
    private static async Task<IResult> Attach(long sheetId, long? rowId, HttpRequest r, Store s)
    {
        if (!r.HasFormContentType) throw ApiException.BadRequest("Expected multipart/form-data with a \"file\" part.");
        var form = await r.ReadFormAsync();
        var file = form.Files.GetFile("file") ?? throw ApiException.BadRequest("Expected a part named \"file\".");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var name = string.IsNullOrWhiteSpace(file.FileName) ? "file" : Path.GetFileName(file.FileName);
        var mime = string.IsNullOrEmpty(file.ContentType) || file.ContentType == "application/octet-stream"
            ? MimeTypes.TryGetContentType(name, out var guess) ? guess : "application/octet-stream"
            : file.ContentType;
        lock (s.Gate)
        {
            var sheet = s.Writable(sheetId, ItemKind.Sheet, "EDITOR");
            var a = s.AttachLocked(sheet, name, buffer.ToArray(), mime, rowId, Store.UserEmail);
            s.RecordLocked("ATTACHMENT", "CREATE", a.Id, Details(sheet, ("rowId", rowId), ("attachmentType", "FILE")));
            return Api.Ok(AttachmentJson(s, a));
        }
    }
}
