// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Items and places: lists of sheets/reports/sights, workspaces and their trees, item paths,
// trash and restore, move, copy, favorites. Shapes shared with the other endpoint files live here.
namespace SmartsheetApi;

internal sealed record NameBody(string? Name);
internal sealed record LocationBody(string? DestinationType, long? DestinationId, string? NewName);
internal sealed record FavoriteBody(string? Type, long? ObjectId);

internal static partial class Endpoints
{
    public static readonly (string Collection, ItemKind Kind)[] Kinds =
        [("sheets", ItemKind.Sheet), ("reports", ItemKind.Report), ("sights", ItemKind.Sight)];

    private static readonly StringComparer ByName = StringComparer.OrdinalIgnoreCase;

    // ---------------------------------------------------------------- shapes (call under the lock)

    public static string Permalink(Item it) =>
        $"{Store.WebBase}/{it.Kind switch { ItemKind.Sheet => "sheets", ItemKind.Report => "reports", _ => "dashboards" }}/{it.Id}";

    public static string Permalink(Workspace ws) => $"{Store.WebBase}/workspaces/{ws.Id}";
    public static string Permalink(Folder f) => $"{Store.WebBase}/folders/{f.Id}";

    /// <summary>{id,name,accessLevel,permalink,createdAt,modifiedAt} (+ owner, ownerId).</summary>
    public static object Summary(Store s, Item it, bool ownerInfo) => new
    {
        id = it.Id, name = it.Name, accessLevel = s.AccessOf(it), permalink = Permalink(it),
        createdAt = Api.Iso(it.CreatedAt), modifiedAt = Api.Iso(it.ModifiedAt),
        owner = ownerInfo ? it.OwnerEmail : null,
        ownerId = ownerInfo ? s.GetPersonLocked(it.OwnerEmail).Id : (long?)null,
    };

    /// <summary>{id,name,accessLevel,permalink}: what create, copy and import answer.</summary>
    public static object Created(Store s, Item it) => new { id = it.Id, name = it.Name, accessLevel = s.AccessOf(it), permalink = Permalink(it) };

    public static object WorkspaceJson(Store s, Workspace ws) => new { id = ws.Id, name = ws.Name, accessLevel = s.AccessOf(ws), permalink = Permalink(ws) };

    public static object Person(Store s, string email) => new { name = s.GetPersonLocked(email).Name, email };

    private static List<object> ItemsAt(Store s, ItemKind kind, long workspaceId, long? folderId, bool ownerInfo) =>
        s.Items.Values.Where(i => i.Kind == kind && i.DeletedAt == null && i.WorkspaceId == workspaceId && i.FolderId == folderId && s.AccessOf(i) != null)
            .OrderBy(i => i.Name, ByName).Select(i => Summary(s, i, ownerInfo)).ToList();

    private static List<object> FoldersAt(Store s, long workspaceId, long? parentId, bool loadAll, bool ownerInfo) =>
        s.Folders.Values.Where(f => f.WorkspaceId == workspaceId && f.ParentFolderId == parentId).OrderBy(f => f.Name, ByName)
            .Select(f => loadAll
                ? new
                {
                    id = f.Id, name = f.Name, permalink = Permalink(f),
                    sheets = ItemsAt(s, ItemKind.Sheet, workspaceId, f.Id, ownerInfo),
                    reports = ItemsAt(s, ItemKind.Report, workspaceId, f.Id, ownerInfo),
                    sights = ItemsAt(s, ItemKind.Sight, workspaceId, f.Id, ownerInfo),
                    folders = FoldersAt(s, workspaceId, f.Id, true, ownerInfo),
                }
                : (object)new { id = f.Id, name = f.Name, permalink = Permalink(f) })
            .ToList();

    /// <summary>Resolves a move/copy destination to a workspace id (null: home); the user needs ADMIN there.</summary>
    private static long? Destination(Store s, LocationBody body)
    {
        switch (body.DestinationType?.ToLowerInvariant())
        {
            case "home":
                return null;
            case "workspace":
                return s.WritableWorkspace(body.DestinationId ?? throw ApiException.BadRequest("destinationId is required."), "ADMIN").Id;
            default:
                throw ApiException.BadRequest("destinationType must be \"workspace\" or \"home\".");
        }
    }

    private static ItemKind? FavoriteKind(string? type) => type?.ToLowerInvariant() switch
    {
        "sheet" => ItemKind.Sheet, "report" => ItemKind.Report, "sight" => ItemKind.Sight, _ => null,
    };

    // ---------------------------------------------------------------- routes

    public static void MapItems(RouteGroupBuilder api)
    {
        foreach (var (coll, kind) in Kinds)
        {
            api.MapGet($"/{coll}", (HttpRequest r, Store s) =>
            {
                lock (s.Gate)
                    return Api.Page(r, s.Items.Values.Where(i => i.Kind == kind && i.DeletedAt == null && s.AccessOf(i) != null)
                        .OrderBy(i => i.Name, ByName).Select(i => Summary(s, i, Api.Includes(r, "ownerInfo"))));
            });

            if (kind != ItemKind.Sheet) // GET sheets/{id} (JSON or Excel) is in Endpoints.Sheets.cs
                api.MapGet($"/{coll}/{{id:long}}", (long id, Store s) =>
                {
                    lock (s.Gate) return Results.Json(Summary(s, s.Readable(id, kind), false));
                });

            api.MapDelete($"/{coll}/{{id:long}}", (long id, Store s) =>
            {
                lock (s.Gate) s.Writable(id, kind, "ADMIN").DeletedAt = Store.Now();
                return Api.Ok();
            });

            api.MapPost($"/{coll}/{{id:long}}/restore", (long id, Store s) =>
            {
                lock (s.Gate)
                {
                    if (!s.Items.TryGetValue(id, out var it) || it.Kind != kind || it.DeletedAt == null || s.AccessOf(it) == null)
                        throw ApiException.NotFound();
                    if (Store.Rank(s.AccessOf(it)) < Store.Rank("ADMIN")) throw ApiException.Forbidden();
                    if (it.WorkspaceId is long w && !s.Workspaces.ContainsKey(w)) (it.WorkspaceId, it.FolderId) = (null, null);
                    if (it.FolderId is long f && !s.Folders.ContainsKey(f)) it.FolderId = null;
                    it.DeletedAt = null;
                    return Api.Ok(Summary(s, it, false));
                }
            });

            api.MapGet($"/{coll}/{{id:long}}/path", (long id, Store s) =>
            {
                lock (s.Gate)
                {
                    var it = s.Readable(id, kind);
                    var ws = s.WorkspaceOf(it) ?? throw ApiException.NotFound();
                    var chain = new List<object>();
                    for (var f = it.FolderId is long fid ? s.Folders.GetValueOrDefault(fid) : null; f != null;
                         f = f.ParentFolderId is long p ? s.Folders.GetValueOrDefault(p) : null)
                        chain = [new { id = f.Id, name = f.Name, permalink = Permalink(f), folders = chain }];
                    return Results.Json(new { id = ws.Id, name = ws.Name, permalink = Permalink(ws), accessLevel = s.AccessOf(ws), folders = chain });
                }
            });

            api.MapPost($"/{coll}/{{id:long}}/move", async (long id, HttpRequest r, Store s) =>
            {
                var body = await Api.Body<LocationBody>(r);
                lock (s.Gate)
                {
                    var it = s.Writable(id, kind, "ADMIN");
                    (it.WorkspaceId, it.FolderId) = (Destination(s, body), null);
                    s.Touch(it);
                    if (kind == ItemKind.Sheet)
                        s.RecordLocked("SHEET", "MOVE", it.Id,
                            Details(it, ("destinationType", body.DestinationType!.ToLowerInvariant()), ("destinationId", it.WorkspaceId)));
                    return Api.Ok(Summary(s, it, false));
                }
            });

            api.MapPost($"/{coll}/{{id:long}}/copy", async (long id, HttpRequest r, Store s) =>
            {
                var body = await Api.Body<LocationBody>(r);
                lock (s.Gate)
                {
                    var source = s.Readable(id, kind);
                    var copy = s.NewItem(kind, string.IsNullOrWhiteSpace(body.NewName) ? source.Name : body.NewName, Destination(s, body), null, Store.UserEmail);
                    if (kind == ItemKind.Sheet)
                    {
                        CopySheetContents(s, source, copy, Api.Includes(r, "data"), Api.Includes(r, "attachments"), Api.Includes(r, "discussions"));
                        s.RecordLocked("SHEET", "CREATE", copy.Id,
                            Details(copy, ("source", "COPY"), ("sourceSheetId", source.Id), ("rowCount", copy.Rows.Count)));
                    }
                    return Api.Ok(Created(s, copy));
                }
            });
        }

        api.MapGet("/workspaces", (HttpRequest r, Store s) =>
        {
            lock (s.Gate)
                return Api.Page(r, s.Workspaces.Values.Where(w => s.AccessOf(w) != null).OrderBy(w => w.Name, ByName).Select(w => WorkspaceJson(s, w)));
        });

        api.MapPost("/workspaces", async (HttpRequest r, Store s) =>
        {
            var body = await Api.Body<NameBody>(r);
            if (string.IsNullOrWhiteSpace(body.Name)) throw ApiException.BadRequest("name is required.");
            var ws = s.AddWorkspace(body.Name.Trim());
            lock (s.Gate) return Api.Ok(WorkspaceJson(s, ws));
        });

        api.MapGet("/workspaces/{id:long}", (long id, HttpRequest r, Store s) =>
        {
            bool loadAll = Api.Flag(r, "loadAll"), ownerInfo = Api.Includes(r, "ownerInfo");
            lock (s.Gate)
            {
                var ws = s.ReadableWorkspace(id);
                return Results.Json(new
                {
                    id = ws.Id, name = ws.Name, accessLevel = s.AccessOf(ws), permalink = Permalink(ws),
                    sheets = ItemsAt(s, ItemKind.Sheet, ws.Id, null, ownerInfo),
                    reports = ItemsAt(s, ItemKind.Report, ws.Id, null, ownerInfo),
                    sights = ItemsAt(s, ItemKind.Sight, ws.Id, null, ownerInfo),
                    folders = FoldersAt(s, ws.Id, null, loadAll, ownerInfo),
                });
            }
        });

        api.MapDelete("/workspaces/{id:long}", (long id, Store s) =>
        {
            lock (s.Gate)
            {
                var ws = s.WritableWorkspace(id, "ADMIN");
                var now = Store.Now();
                foreach (var it in s.Items.Values.Where(i => i.WorkspaceId == ws.Id && i.DeletedAt == null)) it.DeletedAt = now;
                foreach (var f in s.Folders.Values.Where(f => f.WorkspaceId == ws.Id).ToList()) s.Folders.Remove(f.Id);
                s.Workspaces.Remove(ws.Id);
            }
            return Api.Ok();
        });

        api.MapGet("/favorites", (HttpRequest r, Store s) =>
        {
            lock (s.Gate)
                return Api.Page(r, s.Favorites
                    .Where(f => s.Items.TryGetValue(f.ObjectId, out var it) && it.DeletedAt == null && s.AccessOf(it) != null)
                    .Select(f => new { type = f.Type, objectId = f.ObjectId }).ToList());
        });

        api.MapPost("/favorites", async (HttpRequest r, Store s) =>
        {
            var body = await Api.Body<List<FavoriteBody>>(r);
            lock (s.Gate)
            {
                var added = new List<object>();
                foreach (var fav in body)
                {
                    var kind = FavoriteKind(fav.Type) ?? throw ApiException.BadRequest("type must be \"sheet\", \"report\" or \"sight\".");
                    var it = s.Readable(fav.ObjectId ?? throw ApiException.BadRequest("objectId is required."), kind);
                    var key = (fav.Type!.ToLowerInvariant(), it.Id);
                    if (!s.Favorites.Contains(key)) s.Favorites.Add(key);
                    added.Add(new { type = key.Item1, objectId = it.Id });
                }
                return Api.Ok(added);
            }
        });

        api.MapDelete("/favorites/{type}/{objectId:long}", (string type, long objectId, Store s) =>
        {
            lock (s.Gate)
                if (!s.Favorites.Remove((type.ToLowerInvariant(), objectId))) throw ApiException.NotFound();
            return Api.Ok();
        });
    }

    /// <summary>Copies columns (always), rows (data), attachments and discussions from one sheet into a new one.</summary>
    private static void CopySheetContents(Store s, Item from, Item to, bool data, bool attachments, bool discussions)
    {
        var columnIds = new Dictionary<long, long>();
        foreach (var c in from.Columns)
        {
            var nc = new Column { Id = s.NextId(), Title = c.Title, Type = c.Type, Primary = c.Primary, Options = c.Options?.ToList() };
            columnIds[c.Id] = nc.Id;
            to.Columns.Add(nc);
        }
        var rowIds = new Dictionary<long, long>();
        if (data)
            foreach (var row in from.Rows)
                rowIds[row.Id] = s.AddRowLocked(to, from.Columns.Select(c => row.Cells.GetValueOrDefault(c.Id)), Store.UserEmail).Id;
        // The program asks for data whenever it asks for attachments or discussions, so every row is there.
        long? NewParent(string type, long id) => type == "SHEET" ? null : rowIds[id];
        if (attachments)
            foreach (var a in from.Attachments.ToList())
                s.AttachLocked(to, a.Name, a.Bytes, a.MimeType, NewParent(a.ParentType, a.ParentId), a.CreatedBy);
        if (discussions)
            foreach (var d in from.Discussions.Where(d => d.Comments.Count > 0).ToList())
            {
                var nd = s.DiscussLocked(to, d.Title, d.Comments[0].Text, NewParent(d.ParentType, d.ParentId), d.CreatedBy);
                foreach (var c in d.Comments.Skip(1)) s.CommentLocked(nd, c.Text, c.CreatedBy);
            }
    }
}
