// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Shares (items and workspaces), publish settings, the event log and search.
using System.Globalization;

namespace SmartsheetApi;

internal sealed record ShareBody(string? Email, string? AccessLevel);
internal sealed record PublishBody(bool? ReadOnlyLiteEnabled, bool? ReadOnlyFullEnabled, bool? ReadWriteEnabled, string? ReadOnlyFullAccessibleBy);

internal static partial class Endpoints
{
    /// <summary>What shares hang on: an item (scope ITEM, may inherit its workspace's shares) or a workspace.</summary>
    private sealed record ShareTarget(long Id, string IdKey, List<Share> Shares, string OwnerEmail, Workspace? Parent, string Scope)
    {
        public string OwnerShareId => $"owner-{Id}";
    }

    private static ShareTarget Target(Store s, ItemKind? kind, long id, bool write)
    {
        if (kind is ItemKind k)
        {
            var it = write ? s.Writable(id, k, "ADMIN") : s.Readable(id, k);
            return new(it.Id, IdKey(k), it.Shares, it.OwnerEmail, s.WorkspaceOf(it), "ITEM");
        }
        var ws = write ? s.WritableWorkspace(id, "ADMIN") : s.ReadableWorkspace(id);
        return new(ws.Id, "workspaceId", ws.Shares, ws.OwnerEmail, null, "WORKSPACE");
    }

    private static string IdKey(ItemKind k) => k switch { ItemKind.Sheet => "sheetId", ItemKind.Report => "reportId", _ => "sightId" };

    private static object ShareJson(Store s, string id, string email, string level, string scope)
    {
        var p = s.GetPersonLocked(email);
        return new { id, type = "USER", userId = p.Id, email = p.Email, name = p.Name, accessLevel = level, scope };
    }

    private static string ValidLevel(string? level) =>
        level?.ToUpperInvariant() is { } l && Store.Rank(l) >= 0 && l != "OWNER"
            ? l : throw ApiException.BadRequest("accessLevel must be VIEWER, COMMENTER, EDITOR, EDITOR_SHARE or ADMIN.");

    private static object PublishJson(PublishSettings p) => new
    {
        readOnlyLiteEnabled = p.ReadOnlyLiteEnabled, readOnlyFullEnabled = p.ReadOnlyFullEnabled, readWriteEnabled = p.ReadWriteEnabled,
        readOnlyFullAccessibleBy = p.ReadOnlyFullAccessibleBy, readWriteAccessibleBy = p.ReadWriteAccessibleBy,
        readOnlyFullDefaultView = p.ReadOnlyFullDefaultView, readWriteDefaultView = p.ReadWriteDefaultView,
    };

    public static void MapSharing(RouteGroupBuilder api)
    {
        var targets = Kinds.Select(k => (k.Collection, (ItemKind?)k.Kind)).Append(("workspaces", null));
        foreach (var (coll, kind) in targets)
        {
            api.MapGet($"/{coll}/{{id:long}}/shares", (long id, HttpRequest r, Store s) =>
            {
                lock (s.Gate)
                {
                    var t = Target(s, kind, id, write: false);
                    var list = new List<object> { ShareJson(s, t.OwnerShareId, t.OwnerEmail, "OWNER", t.Scope) };
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { t.OwnerEmail };
                    foreach (var sh in t.Shares.Where(x => seen.Add(x.Email))) list.Add(ShareJson(s, sh.Id, sh.Email, sh.AccessLevel, t.Scope));
                    foreach (var sh in t.Parent?.Shares.Where(x => seen.Add(x.Email)) ?? []) list.Add(ShareJson(s, sh.Id, sh.Email, sh.AccessLevel, "WORKSPACE"));
                    return Api.Page(r, list);
                }
            });

            // Only user shares named by email are read here, and the result is always type USER;
            // the Smartsheet API can also share with a group by groupId, which this body has no
            // field for, so such an entry fails the email check.
            api.MapPost($"/{coll}/{{id:long}}/shares", async (long id, HttpRequest r, Store s) =>
            {
                var wanted = await Api.Body<List<ShareBody>>(r);
                var checkedShares = wanted.Select(w => (
                    Email: w.Email?.Trim() is { Length: > 2 } e && e.Contains('@') ? e : throw ApiException.BadRequest("A valid email is required."),
                    Level: ValidLevel(w.AccessLevel))).ToList();
                lock (s.Gate)
                {
                    var t = Target(s, kind, id, write: true);
                    if (checkedShares.Any(c => Store.SameEmail(c.Email, t.OwnerEmail))) throw ApiException.BadRequest("The owner's access cannot be changed.");
                    var result = new List<object>();
                    foreach (var (email, level) in checkedShares)
                    {
                        var share = t.Shares.FirstOrDefault(x => Store.SameEmail(x.Email, email));
                        string action = share == null ? "CREATE" : "UPDATE";
                        string? previous = share?.AccessLevel;
                        if (share == null) t.Shares.Add(share = new Share { Id = Store.RandomToken(12), Email = email });
                        share.AccessLevel = level;
                        s.RecordLocked("SHARE", action, t.Id, ShareDetails(t, share, previous));
                        result.Add(ShareJson(s, share.Id, share.Email, share.AccessLevel, t.Scope));
                    }
                    return Api.Ok(result);
                }
            });

            api.MapPut($"/{coll}/{{id:long}}/shares/{{shareId}}", async (long id, string shareId, HttpRequest r, Store s) =>
            {
                var body = await Api.Body<ShareBody>(r);
                lock (s.Gate)
                {
                    var (t, share) = FindShare(s, kind, id, shareId);
                    var previous = share.AccessLevel;
                    share.AccessLevel = ValidLevel(body.AccessLevel);
                    s.RecordLocked("SHARE", "UPDATE", t.Id, ShareDetails(t, share, previous));
                    return Api.Ok(ShareJson(s, share.Id, share.Email, share.AccessLevel, t.Scope));
                }
            });

            api.MapDelete($"/{coll}/{{id:long}}/shares/{{shareId}}", (long id, string shareId, Store s) =>
            {
                lock (s.Gate)
                {
                    var (t, share) = FindShare(s, kind, id, shareId);
                    t.Shares.Remove(share);
                    s.RecordLocked("SHARE", "DELETE", t.Id, ShareDetails(t, share, null));
                    return Api.Ok();
                }
            });

            if (kind is not ItemKind itemKind) continue;

            api.MapGet($"/{coll}/{{id:long}}/publish", (long id, Store s) =>
            {
                lock (s.Gate) return Results.Json(PublishJson(s.Readable(id, itemKind).Publish));
            });

            api.MapPut($"/{coll}/{{id:long}}/publish", async (long id, HttpRequest r, Store s) =>
            {
                var body = await Api.Body<PublishBody>(r);
                lock (s.Gate)
                {
                    // Only the three enabled flags and readOnlyFullAccessibleBy are taken from the
                    // body; readWriteAccessibleBy and the two default views are always returned
                    // unchanged, whereas the Smartsheet publish PUT can set them as well.
                    var it = s.Writable(id, itemKind, "ADMIN");
                    var p = it.Publish;
                    p.ReadOnlyLiteEnabled = body.ReadOnlyLiteEnabled ?? p.ReadOnlyLiteEnabled;
                    p.ReadOnlyFullEnabled = body.ReadOnlyFullEnabled ?? p.ReadOnlyFullEnabled;
                    p.ReadWriteEnabled = body.ReadWriteEnabled ?? p.ReadWriteEnabled;
                    p.ReadOnlyFullAccessibleBy = body.ReadOnlyFullAccessibleBy ?? p.ReadOnlyFullAccessibleBy;
                    s.RecordLocked("PUBLISH", "UPDATE", it.Id, new Dictionary<string, object?>
                    {
                        [IdKey(itemKind)] = it.Id, ["readOnlyLiteEnabled"] = p.ReadOnlyLiteEnabled, ["readOnlyFullEnabled"] = p.ReadOnlyFullEnabled,
                        ["readWriteEnabled"] = p.ReadWriteEnabled,
                    });
                    return Api.Ok(PublishJson(p));
                }
            });
        }

        api.MapGet("/events", (HttpRequest r, Store s) =>
        {
            int max = Math.Clamp(Api.Int(r, "maxCount") ?? 100, 1, 10_000);
            string position = r.Query["streamPosition"].ToString(), since = r.Query["since"].ToString();
            long? from = position.Length == 0 ? null
                : long.TryParse(position, out var p) && p > 0 ? p : throw ApiException.BadRequest("Invalid streamPosition.");
            DateTime? after = from != null ? null
                : DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime
                : throw ApiException.BadRequest("since (ISO-8601) or streamPosition is required.");
            lock (s.Gate)
            {
                var matching = s.Events.Where(e => from != null ? e.Sequence >= from : e.Timestamp >= after).ToList();
                var page = matching.Take(max).ToList();
                long next = page.Count > 0 ? page[^1].Sequence + 1 : Math.Max(from ?? 1, s.Events.Count > 0 ? s.Events[^1].Sequence + 1 : 1);
                return Results.Json(new
                {
                    data = page.Select(e => new
                    {
                        eventId = e.EventId, objectType = e.ObjectType, action = e.Action, objectId = e.ObjectId,
                        eventTimestamp = e.Timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                        userId = e.UserId, userEmail = e.UserEmail, additionalDetails = new Dictionary<string, object?>(e.Details),
                    }).ToList(),
                    moreAvailable = matching.Count > page.Count,
                    nextStreamPosition = next.ToString(CultureInfo.InvariantCulture),
                });
            }
        });

        api.MapGet("/search", (HttpRequest r, Store s) =>
        {
            var query = r.Query["query"].ToString().Trim();
            if (query.Length == 0) throw ApiException.BadRequest("query is required.");
            bool Hit(string name) => name.Contains(query, StringComparison.OrdinalIgnoreCase);
            lock (s.Gate)
            {
                // Only item names and form names are matched here; the Smartsheet search also
                // matches cell contents and returns row hits, which this stub never produces.
                var live = s.Items.Values.Where(i => i.DeletedAt == null && s.AccessOf(i) != null).OrderBy(i => i.Name, ByName).ToList();
                var results = live.Where(i => Hit(i.Name))
                    .Select(i => (object)new { text = i.Name, objectType = i.Kind.ToString().ToLowerInvariant(), objectId = i.Id })
                    .Concat(live.SelectMany(i => i.Forms.Where(f => Hit(f.Name)).Select(f => (object)new
                    {
                        text = f.Name, objectType = "form", objectId = f.Id, parentObjectType = "sheet", parentObjectId = i.Id, parentObjectName = i.Name,
                    })))
                    .ToList();
                return Results.Json(new { totalCount = results.Count, results });
            }
        });
    }

    private static (ShareTarget Target, Share Share) FindShare(Store s, ItemKind? kind, long id, string shareId)
    {
        var t = Target(s, kind, id, write: true);
        if (shareId == t.OwnerShareId) throw ApiException.BadRequest("The owner's share cannot be changed or removed.");
        return (t, t.Shares.FirstOrDefault(x => x.Id == shareId) ?? throw ApiException.NotFound());
    }

    /// <summary>Event details for a share change: ids and levels only, never the recipient's e-mail.</summary>
    private static Dictionary<string, object?> ShareDetails(ShareTarget t, Share share, string? previousLevel)
    {
        var d = new Dictionary<string, object?> { [t.IdKey] = t.Id, ["shareId"] = share.Id, ["type"] = "USER", ["accessLevel"] = share.AccessLevel };
        if (previousLevel != null) d["previousAccessLevel"] = previousLevel;
        return d;
    }
}
