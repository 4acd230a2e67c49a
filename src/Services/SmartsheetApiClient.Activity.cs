/*
 * Builds one sheet's activity history from two remote API sources and also updates the access
 * level of a single share. ListSheetActivityAsync collects entries from the paged event stream,
 * which it narrows to this sheet. It then adds a fallback set built from the sheet body and its
 * discussions, attachments and automation-rules endpoints, each mapped into ActivityEntry records.
 * MergeActivityEntries folds entries that describe the same action by the same collaborator in the
 * same second into one. The result is then cut to the time window and sorted newest first. A
 * failure in one source is logged and leaves the other source's entries in place.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public sealed partial class SmartsheetApiClient : ISmartsheetApiClient
{
    /// <summary>
    /// Sends a PUT to the share under the item's target path with a JSON body holding only the new
    /// access level, and returns nothing on success.
    /// </summary>
    public async Task UpdateShareAsync(
        SheetItem item,
        bool useWorkspace,
        string shareId,
        string accessLevel,
        CancellationToken cancellationToken = default)
    {
        // The sheet or workspace form of the path is chosen from useWorkspace and the item.
        var path = GetShareTargetPath(item, useWorkspace);

        // The anonymous object serializes to {"accessLevel":"..."}, with the property name taken
        // from the variable.
        var body = new { accessLevel };
        using var payload = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        // The share id is escaped so that any reserved characters cannot change the URL path.
        using var response = await SendAsync(HttpMethod.Put, $"{path}/shares/{Uri.EscapeDataString(shareId)}", cancellationToken, payload);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is read before the check so that EnsureSuccess gets the response text along
        // with the status.
        EnsureSuccess(response, text);
    }

    /// <summary>
    /// Returns entries from both sources, merged and limited to the window, newest first. Either
    /// source may add nothing, and an empty list is a normal result.
    /// </summary>
    public async Task<IReadOnlyList<ActivityEntry>> ListSheetActivityAsync(
        SheetItem item,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        CancellationToken cancellationToken = default)
    {
        // Without arguments the window runs from 7 days before now to 1 day after it. The later
        // end leaves room for entries stamped with the current time or slightly ahead.
        var start = from ?? DateTimeOffset.UtcNow.AddDays(-7);
        var end = to ?? DateTimeOffset.UtcNow.AddDays(1);

        var events = new List<ActivityEntry>();

        // Each source is tried on its own, so a failing event feed still leaves the sheet-based
        // history, and the other way round. Failures are only logged, which means the result may
        // be empty rather than an error; a cancellation of this call is passed on.
        try
        {
            events.AddRange(await ListFilteredEventsAsync(item.Id, start, cancellationToken));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            CrashLog.Write($"activity events: {ex.Message}");
        }

        try
        {
            events.AddRange(await ListSheetFallbackActivityAsync(item, start, end, cancellationToken));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            CrashLog.Write($"activity fallback: {ex.Message}");
        }

        // The merge runs before the window filter, and both bounds are inclusive. The event feed
        // is only cut at the start, so this filter is what drops events after the end.
        return MergeActivityEntries(events)
            .Where(e => e.Timestamp >= start && e.Timestamp <= end)
            .OrderByDescending(e => e.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Groups entries by action, lower-cased collaborator, timestamp to the whole second and title
    /// without its "(n)" suffix, and keeps one entry per group. For example, the same discussion
    /// read from both the sheet body and the discussions endpoint gets the same key and becomes one
    /// entry.
    /// </summary>
    internal static List<ActivityEntry> MergeActivityEntries(IEnumerable<ActivityEntry> events) => events
        .GroupBy(e => $"{e.Action}|{NormalizeCollaborator(e.Collaborator)}|{e.Timestamp:yyyyMMddHHmmss}|{NormalizeActivityTitle(e)}")
        .Select(g =>
        {
            // The kept entry is the one whose details have the most characters in total, with ties
            // broken by the number of details. Its title, collaborator and timestamp stand for the
            // whole group.
            var pick = g.OrderByDescending(e => e.Details.Sum(d => d.Length))
                .ThenByDescending(e => e.Details.Count)
                .First();
            if (g.Count() > 1)
            {
                // Details from every entry in the group are pooled, with blanks dropped and
                // case-insensitive duplicates removed, keeping the first spelling seen, then
                // sorted longest first. For example, ["a.pdf"] and ["A.PDF","b.docx"] become
                // ["b.docx","a.pdf"].
                var unionDetails = g.SelectMany(e => e.Details)
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(d => d.Length)
                    .ToList();
                // The kept entry's Details list is replaced in place, so the input object itself
                // changes. An all-blank union leaves its own details as they were.
                if (unionDetails.Count > 0)
                    pick.Details = unionDetails;
            }

            return pick;
        })
        .ToList();

    /// <summary>
    /// Collaborator must not be null here, since Trim is called on it directly.
    /// </summary>
    private static string NormalizeCollaborator(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Uses the part of the title before the first "(", so "Comments Created (3)" and "Comments
    /// Created (1)" both give "comments created". When RawTitle is null, Action is used instead.
    /// </summary>
    private static string NormalizeActivityTitle(ActivityEntry entry) =>
        (entry.RawTitle ?? entry.Action)
        .Split('(', 2)[0]
        .Trim()
        .ToLowerInvariant();

    /// <summary>
    /// Pages through the account-wide event stream from since onward and keeps only events that
    /// map, are not older than since and concern this sheet. The end of the window is not applied
    /// here.
    /// </summary>
    private async Task<List<ActivityEntry>> ListFilteredEventsAsync(
        long sheetId,
        DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        var list = new List<ActivityEntry>();
        string? streamPosition = null;
        var startTime = DateTime.UtcNow;

        // At most 40 pages of up to 1000 events each are read.
        const int maxPages = 40;

        for (var page = 0; page < maxPages; page++)
        {
            // The 45-second budget is checked only before each request, so one slow request can
            // still run past it. Events gathered so far are returned when the budget ends the
            // loop.
            if ((DateTime.UtcNow - startTime).TotalSeconds > 45)
                break;

            // since goes on every page, and from the second page on the stream position from the
            // previous reply is added too.
            var path = "events?since=" + Uri.EscapeDataString(since.UtcDateTime.ToString("o")) + "&maxCount=1000";
            if (!string.IsNullOrWhiteSpace(streamPosition))
                path += "&streamPosition=" + Uri.EscapeDataString(streamPosition);

            using var response = await SendAsync(HttpMethod.Get, path, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-success page throws, which drops the pages already read; the caller logs this
            // and carries on with the fallback source.
            EnsureSuccess(response, text);

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in data.EnumerateArray())
                {
                    if (!TryMapEvent(el, out var mapped) || mapped is null)
                        continue;

                    // Events whose timestamp is missing take the current time in TryMapEvent, so
                    // they pass this check.
                    if (mapped.Timestamp < since)
                        continue;

                    if (!MatchesSheetScope(el, sheetId))
                        continue;

                    list.Add(mapped);
                }
            }

            // Only a JSON true counts as more; a missing flag, a string or any other kind ends
            // paging.
            var more = root.TryGetProperty("moreAvailable", out var ma) && (ma.ValueKind == JsonValueKind.True || ma.ValueKind == JsonValueKind.False) && ma.GetBoolean();
            streamPosition = ReadString(root, "nextStreamPosition");

            // Paging also stops when the reply gives no next position, even if more is reported.
            if (!more || string.IsNullOrWhiteSpace(streamPosition))
                break;
        }

        return list;
    }

    /// <summary>
    /// Turns one raw event into an ActivityEntry, picking a collaborator, a timestamp, a category
    /// and title, and detail lines. Every path through it ends by returning true with a new entry.
    /// </summary>
    internal static bool TryMapEvent(JsonElement el, out ActivityEntry? entry)
    {
        entry = new ActivityEntry();

        // A missing action reads as UPDATE and a missing object type as SHEET before categorising.
        var action = ReadString(el, "action") ?? "UPDATE";
        var objectType = ReadString(el, "objectType") ?? "SHEET";

        // Falls back from eventTimestamp to timestamp and then to the local current time.
        var timestamp = TryReadDate(el, "eventTimestamp")
            ?? TryReadDate(el, "timestamp")
            ?? DateTimeOffset.Now;

        var collaborator = "";
        // userEmail and email on the event itself are read only when the event carries a userId.
        if (el.TryGetProperty("userId", out _))
            collaborator = ReadString(el, "userEmail") ?? ReadString(el, "email") ?? "";

        // An address found in additionalDetails replaces the one from the top level, whether it is
        // an explicit email field or any nested string containing '@'.
        if (el.TryGetProperty("additionalDetails", out var ad) && ad.ValueKind == JsonValueKind.Object)
        {
            collaborator = ReadString(ad, "email")
                ?? ReadString(ad, "userEmail")
                ?? FindEmailInElement(ad)
                ?? collaborator;
        }

        // As a last resort the whole event is searched for a string containing '@'. If none is
        // found the collaborator is "Unknown".
        if (string.IsNullOrWhiteSpace(collaborator))
            collaborator = FindEmailInElement(el) ?? "Unknown";

        var (normalized, title) = MapEventAction(objectType, action);
        var details = FormatEventDetails(el, normalized, title);

        // A view with at most one detail keeps its bare title "Sheet Viewed". Every other title
        // gets its detail count, with a minimum of 1, as in "Rows Inserted (1)".
        entry = new ActivityEntry
        {
            Action = normalized,
            RawTitle = details.Count <= 1 && title.Contains("Viewed", StringComparison.OrdinalIgnoreCase)
                ? title
                : $"{title} ({Math.Max(1, details.Count)})",
            Collaborator = collaborator,
            Timestamp = timestamp,
            Details = details,
            IsExpanded = false
        };

        return true;
    }

    /// <summary>
    /// Maps the upper-cased object type and action to a category and a display title by substring
    /// tests, where the first match wins. The order of the tests therefore decides overlaps, and
    /// anything unmatched counts as changed cells.
    /// </summary>
    private static (string Normalized, string Title) MapEventAction(string objectType, string action)
    {
        var o = objectType.ToUpperInvariant();
        var a = action.ToUpperInvariant();

        if (o.Contains("CELL"))
            return ("Cell Changes", a.Contains("INSERT") ? "Cells Inserted" : "Cells Changed");

        if (o.Contains("COLUMN"))
        {
            if (a.Contains("INSERT") || a.Contains("CREATE")) return ("Column Changes", "Columns Inserted");
            if (a.Contains("DELETE")) return ("Column Changes", "Columns Deleted");
            return ("Column Changes", "Columns Changed");
        }

        if (o.Contains("ROW"))
        {
            // UNLOCK contains LOCK, so it is excluded here and handled on the next line.
            if (a.Contains("LOCK") && !a.Contains("UNLOCK")) return ("Row Changes", "Rows Locked");
            if (a.Contains("UNLOCK")) return ("Row Changes", "Rows Unlocked");
            if (a.Contains("INSERT") || a.Contains("CREATE")) return ("Row Changes", "Rows Inserted");
            if (a.Contains("DELETE")) return ("Row Changes", "Rows Deleted");
            return ("Row Changes", "Rows Changed");
        }

        if (o.Contains("ATTACH"))
            return ("Attachments", a.Contains("CREATE") ? "Attachments Added" : "Attachments");

        if (o.Contains("COMMENT") || o.Contains("DISCUSSION"))
            return ("Comments", a.Contains("DELETE") ? "Comments Deleted" : "Comments Created");

        if (o.Contains("SHARE")) return ("Sharing", "Sharing Changes");
        if (o.Contains("FORM")) return ("Forms", "Forms");
        if (o.Contains("PUBLISH")) return ("Publishing", "Publishing Changes");
        if (o.Contains("FILTER")) return ("Shared Filters", "Shared Filters");

        if (o.Contains("EXPORT") || a.Contains("PRINT") || a.Contains("EXPORT"))
            return ("Export & Print", "Export & Print");

        if (o.Contains("AUTOMATION") || o.Contains("WORKFLOW"))
            return ("Automation", "Automated Workflow Created");

        if (o.Contains("FORMAT") || a.Contains("FORMAT")) return ("Conditional Formatting", "Conditional Formatting");
        if (o.Contains("SUMMARY")) return ("Sheet Summary Changes", "Sheet Summary Changes");
        if (o.Contains("PROJECT")) return ("Project Settings", "Project Settings");

        // View-like actions are tested only after every object-type category above, so for example
        // a COMMENT object with a VIEW action still maps to Comments.
        if (a.Contains("LOAD") || a.Contains("ACCESS") || a.Contains("VIEW") || o.Contains("VIEW"))
            return ("Views", "Sheet Viewed");

        if (a.Contains("CREATE") || o.Contains("WORKSPACE") || a.Contains("MOVE"))
            return ("Sheet Creation & Location", "Sheet Creation & Location");

        return ("Cell Changes", "Cells Changed");
    }

    /// <summary>
    /// Turns underscores and dots into spaces and title-cases each word, so "SOME_KIND" becomes
    /// "Some Kind". Null or blank input is returned unchanged.
    /// </summary>
    private static string PrettyKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        return string.Join(' ', value
            .Replace('_', ' ')
            .Replace('.', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Searches depth first in property order and returns the first non-blank string containing
    /// '@'. It descends into nested objects but not into arrays, and gives null for anything that
    /// is not an object.
    /// </summary>
    private static string? FindEmailInElement(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in el.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.String)
            {
                var s = prop.Value.GetString();
                if (!string.IsNullOrWhiteSpace(s) && s.Contains('@'))
                    return s;
            }
            else if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                var nested = FindEmailInElement(prop.Value);
                if (nested is not null) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds entries without the event feed: sheet creation, then discussions and attachments from
    /// the sheet body, then the discussions, attachments and automation-rules endpoints. The same
    /// comment or file can appear twice here, and MergeActivityEntries folds such pairs.
    /// </summary>
    private async Task<List<ActivityEntry>> ListSheetFallbackActivityAsync(
        SheetItem item,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var list = new List<ActivityEntry>();
        // Unlike the three endpoint calls below, a failure on this request throws out of the
        // method, so nothing from this source is returned.
        using var response = await SendAsync(HttpMethod.Get, $"sheets/{item.Id}?include=discussions,attachments,columns", cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, text);

        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // The lookup parses the same text again and maps row ids to row number and primary text,
        // which are used to prefix comment details.
        var rowsById = BuildRowLookup(item.Id, text);

        // A creation entry is added only when the sheet's createdAt falls inside the window.
        if (TryReadDate(root, "createdAt") is { } createdAt && createdAt >= start && createdAt <= end)
        {
            // The source is taken as a plain fromSource or source string first. When neither read
            // gives a value, the type field of a fromSource object is used.
            var sourceType = ReadString(root, "fromSource") ?? ReadString(root, "source")
                ?? (root.TryGetProperty("fromSource", out var fs) && fs.ValueKind == JsonValueKind.Object
                    ? ReadString(fs, "type")
                    : null);

            // Counts rows stamped within 5 seconds of the sheet's creation, which serve as the
            // rows the sheet was created with.
            var rowCount = 0;
            var hasRows = root.TryGetProperty("rows", out _);
            if (hasRows)
                rowCount = CountRowsCreatedNear(root, createdAt);

            // With no such rows the entry reads "Sheet was created". An import-like source gives
            // for example "Sheet created from csv with 12 rows", and any other source gives "Cells
            // added (12)" under Cell Changes.
            var isEmptyTemplate = rowCount == 0;
            var normalized = isEmptyTemplate || LooksLikeImportSource(sourceType ?? "")
                ? "Sheet Creation & Location"
                : "Cell Changes";

            list.Add(new ActivityEntry
            {
                Action = normalized,
                RawTitle = normalized,
                Collaborator = "",
                Timestamp = createdAt,
                Details = isEmptyTemplate
                    ? new List<string> { "Sheet was created" }
                    : normalized == "Sheet Creation & Location"
                    ? new List<string> { DescribeSheetCreation(sourceType, rowCount) }
                    : new List<string> { $"Cells added ({Math.Max(1, rowCount)})" },
                IsExpanded = true
            });
        }

        // Discussions and attachments embedded in the sheet body are read first, so the list holds
        // them before the endpoint results.
        AddDiscussionEntries(root, start, end, list, rowsById);
        AddAttachmentEntries(root, start, end, list);

        // Each of these calls logs and swallows its own failures, so one failing endpoint leaves
        // the others' entries in place.
        await AddDiscussionCommentsAsync(item.Id, start, end, list, rowsById, cancellationToken);
        await AddAllAttachmentsAsync(item.Id, start, end, list, cancellationToken);
        await AddAutomationActivityAsync(item.Id, start, end, list, cancellationToken);

        return list;
    }

    /// <summary>
    /// Adds one entry per discussion in the parent's discussions array. A given row is passed on to
    /// every discussion, and without one each discussion resolves its own row.
    /// </summary>
    private static void AddDiscussionEntries(
        JsonElement parent,
        DateTimeOffset start,
        DateTimeOffset end,
        List<ActivityEntry> list,
        IReadOnlyDictionary<long, ActivityRowInfo> rowsById,
        ActivityRowInfo? row = null)
    {
        if (!parent.TryGetProperty("discussions", out var discs) || discs.ValueKind != JsonValueKind.Array)
            return;

        foreach (var d in discs.EnumerateArray())
            AddCommentsFromDiscussion(d, start, end, list, rowsById, row);
    }

    /// <summary>
    /// Adds at most one entry per discussion, covering its comments that fall inside the window.
    /// </summary>
    private static void AddCommentsFromDiscussion(
        JsonElement discussion,
        DateTimeOffset start,
        DateTimeOffset end,
        List<ActivityEntry> list,
        IReadOnlyDictionary<long, ActivityRowInfo> rowsById,
        ActivityRowInfo? row = null)
    {
        // An explicit row wins. Otherwise only a discussion whose parent is a known row gets a row
        // prefix.
        row ??= ResolveDiscussionRow(discussion, rowsById);

        var comments = new List<(DateTimeOffset Created, string Collaborator, string Text)>();

        if (discussion.TryGetProperty("comments", out var cmts) && cmts.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cmts.EnumerateArray())
            {
                // A comment without createdAt takes the local current time, which lies inside the
                // default window.
                var created = TryReadDate(c, "createdAt") ?? DateTimeOffset.Now;
                if (created < start || created > end)
                    continue;

                var who = "";
                if (c.TryGetProperty("createdBy", out var cb))
                    who = ReadString(cb, "email") ?? ReadString(cb, "name") ?? "";

                var txt = ReadString(c, "text") ?? ReadString(c, "comment") ?? "";
                // Comments with blank text are dropped even when their time fits.
                if (!string.IsNullOrWhiteSpace(txt))
                    comments.Add((created, who, txt));
            }
        }

        // With no usable comment, the discussion itself is reported once, using its last comment
        // time or creation time and its title, or "Comment added" when it has no title.
        if (comments.Count == 0)
        {
            var created = TryReadDate(discussion, "lastCommentedAt")
                ?? TryReadDate(discussion, "createdAt")
                ?? DateTimeOffset.Now;
            if (created < start || created > end)
                return;

            var who = "";
            if (discussion.TryGetProperty("createdBy", out var cb))
                who = ReadString(cb, "email") ?? ReadString(cb, "name") ?? "";

            var title = ReadString(discussion, "title") ?? "Comment added";
            comments.Add((created, who, title));
        }

        if (comments.Count == 0)
            return;

        // Sorted oldest first, so the entry takes the collaborator and timestamp of the earliest
        // comment. For example, comments at 09:00 "hi" and 10:00 "ok" on row 5 give a 09:00 entry
        // titled "Comments Created (2)".
        var ordered = comments.OrderBy(c => c.Created).ToList();

        list.Add(new ActivityEntry
        {
            Action = "Comments",
            RawTitle = ordered.Count == 1 ? "Comments Created (1)" : $"Comments Created ({ordered.Count})",
            Collaborator = ordered[0].Collaborator,
            Timestamp = ordered[0].Created,
            Details = ordered.Select(c => FormatCommentDetail(c.Text, row)).ToList(),
            IsExpanded = true
        });
    }

    /// <summary>
    /// Adds one entry per element of the parent's attachments array, and does nothing when the
    /// array is missing.
    /// </summary>
    private static void AddAttachmentEntries(JsonElement parent, DateTimeOffset start, DateTimeOffset end, List<ActivityEntry> list)
    {
        if (!parent.TryGetProperty("attachments", out var atts) || atts.ValueKind != JsonValueKind.Array)
            return;

        foreach (var a in atts.EnumerateArray())
            AddOneAttachment(a, start, end, list);
    }

    /// <summary>
    /// Reports one attachment as its own entry when its creation time is inside the window.
    /// </summary>
    private static void AddOneAttachment(JsonElement attachment, DateTimeOffset start, DateTimeOffset end, List<ActivityEntry> list)
    {
        // A missing createdAt becomes the local current time here, whereas AddAllAttachmentsAsync
        // skips such attachments.
        var created = TryReadDate(attachment, "createdAt") ?? DateTimeOffset.Now;
        if (created < start || created > end)
            return;

        var who = "";
        if (attachment.TryGetProperty("createdBy", out var cb))
            who = ReadString(cb, "email") ?? ReadString(cb, "name") ?? "";

        var name = ReadString(attachment, "name") ?? "file";
        var type = ReadString(attachment, "attachmentType") ?? "FILE";

        list.Add(new ActivityEntry
        {
            Action = "Attachments",
            RawTitle = "Attachment Added (1)",
            Collaborator = who,
            Timestamp = created,
            Details = [FormatAttachmentDetail(name, type)],
            IsExpanded = true
        });
    }

    /// <summary>
    /// Treats a source as imported when it contains one of five substrings, such as import, file or
    /// csv, ignoring case. Blank means not imported.
    /// </summary>
    private static bool LooksLikeImportSource(string sourceType)
    {
        if (string.IsNullOrWhiteSpace(sourceType)) return false;
        return sourceType.Contains("import", StringComparison.OrdinalIgnoreCase)
            || sourceType.Contains("file", StringComparison.OrdinalIgnoreCase)
            || sourceType.Contains("excel", StringComparison.OrdinalIgnoreCase)
            || sourceType.Contains("csv", StringComparison.OrdinalIgnoreCase)
            || sourceType.Contains("google", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts rows whose createdAt lies within 5 seconds either side of the sheet's, and rows
    /// without createdAt are skipped. For example, with the sheet at 12:00:00, rows at 12:00:03 and
    /// 12:00:06 give 1.
    /// </summary>
    private static int CountRowsCreatedNear(JsonElement sheet, DateTimeOffset createdAt)
    {
        if (!sheet.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
            return 0;

        var count = 0;
        foreach (var r in rows.EnumerateArray())
        {
            if (TryReadDate(r, "createdAt") is not { } rowCreated)
                continue;
            if (Math.Abs((rowCreated - createdAt).TotalSeconds) <= 5)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Reads up to 200 discussions with their comments from the discussions endpoint and adds one
    /// entry per discussion in the window. The row comes from parentType and parentId.
    /// </summary>
    private async Task AddDiscussionCommentsAsync(
        long sheetId,
        DateTimeOffset start,
        DateTimeOffset end,
        List<ActivityEntry> list,
        IReadOnlyDictionary<long, ActivityRowInfo> rowsById,
        CancellationToken cancellationToken)
    {
        try
        {
            var path = $"sheets/{sheetId}/discussions?include=comments,attachments&pageSize=200";
            using var response = await SendAsync(HttpMethod.Get, path, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-success status adds nothing and is not logged, unlike an exception.
            if (!response.IsSuccessStatusCode)
                return;

            using var doc = JsonDocument.Parse(text);
            if (!TryGetDataArray(doc.RootElement, out var data))
                return;

            foreach (var disc in data.EnumerateArray())
                AddCommentsFromDiscussion(disc, start, end, list, rowsById);
        }
        catch (Exception ex)
        {
            CrashLog.Write($"activity discussions: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one Automation entry per rule created inside the window, with the rule name as the
    /// detail or "Workflow" when it has none.
    /// </summary>
    private async Task AddAutomationActivityAsync(
        long sheetId,
        DateTimeOffset start,
        DateTimeOffset end,
        List<ActivityEntry> list,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(
                HttpMethod.Get,
                $"sheets/{sheetId}/automationrules?includeAll=true",
                cancellationToken);

            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return;

            using var doc = JsonDocument.Parse(text);
            // The rules may come wrapped in data or as a bare root array, and anything else adds
            // nothing.
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            if (data.ValueKind != JsonValueKind.Array)
                return;

            foreach (var rule in data.EnumerateArray())
            {
                // Rules without createdAt are skipped, since they cannot be placed in time.
                if (TryReadDate(rule, "createdAt") is not { } created)
                    continue;
                if (created < start || created > end)
                    continue;

                var who = "";
                if (rule.TryGetProperty("createdBy", out var cb) && cb.ValueKind == JsonValueKind.Object)
                    who = ReadString(cb, "email") ?? ReadString(cb, "name") ?? "";

                var name = ReadString(rule, "name") ?? "Workflow";
                list.Add(new ActivityEntry
                {
                    Action = "Automation",
                    RawTitle = "Automated Workflow Created",
                    Collaborator = who,
                    Timestamp = created,
                    Details = [name],
                    IsExpanded = true
                });
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write($"activity automations: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads up to 500 attachments from the attachments endpoint. Those created in the window get
    /// an entry that matches AddOneAttachment's, so copies also read from the sheet body merge
    /// later.
    /// </summary>
    private async Task AddAllAttachmentsAsync(
        long sheetId,
        DateTimeOffset start,
        DateTimeOffset end,
        List<ActivityEntry> list,
        CancellationToken cancellationToken)
    {
        try
        {
            var path = $"sheets/{sheetId}/attachments?pageSize=500&includeAll=true";
            using var response = await SendAsync(HttpMethod.Get, path, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return;

            using var doc = JsonDocument.Parse(text);
            if (!TryGetDataArray(doc.RootElement, out var data))
                return;

            foreach (var att in data.EnumerateArray())
            {
                // Unlike AddOneAttachment, a missing createdAt skips the attachment instead of
                // using the current time.
                if (TryReadDate(att, "createdAt") is not { } created)
                    continue;
                if (created < start || created > end)
                    continue;

                var who = "";
                if (att.TryGetProperty("createdBy", out var cb))
                    who = ReadString(cb, "email") ?? ReadString(cb, "name") ?? "";

                var name = ReadString(att, "name") ?? "file";
                var type = ReadString(att, "attachmentType") ?? "FILE";
                list.Add(new ActivityEntry
                {
                    Action = "Attachments",
                    RawTitle = "Attachment Added (1)",
                    Collaborator = who,
                    Timestamp = created,
                    Details = [FormatAttachmentDetail(name, type)],
                    IsExpanded = true
                });
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write($"activity attachments: {ex.Message}");
        }
    }

    /// <summary>A sheet row as the activity details name it: "Row 5 (Task A)".</summary>
    private sealed record ActivityRowInfo(long RowId, int RowNumber, string? PrimaryText);

    /// <summary>The event concerns the sheet itself, or names it as its sheet in the details.</summary>
    private static bool MatchesSheetScope(JsonElement evt, long sheetId)
    {
        // A missing objectType counts as SHEET, so such an event matches when its objectId equals
        // the sheet id.
        if (string.Equals(ReadString(evt, "objectType") ?? "SHEET", "SHEET", StringComparison.OrdinalIgnoreCase)
            && ReadLong(evt, "objectId") == sheetId)
            return true;

        // Otherwise the event matches only when additionalDetails names this sheet's id.
        return evt.TryGetProperty("additionalDetails", out var ad) && ReadLong(ad, "sheetId") == sheetId;
    }

    /// <summary>
    /// One "Pretty Key: value" line per plain value in the event's additional details; ids and
    /// e-mail addresses are left out (the collaborator column shows who). With nothing to show, the
    /// title is the one detail.
    /// </summary>
    private static List<string> FormatEventDetails(JsonElement evt, string normalizedAction, string title)
    {
        var details = new List<string>();
        if (evt.TryGetProperty("additionalDetails", out var ad) && ad.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in ad.EnumerateObject())
            {
                // Any name ending in id is skipped regardless of case, so "sheetId" and "userId"
                // never appear.
                if (prop.Name.EndsWith("id", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Numbers and booleans keep their raw JSON text, for example "5" or "true".
                // Objects, arrays and nulls give no line.
                var value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => prop.Value.GetRawText(),
                    _ => null
                };
                // camelCase keys are split first, so "rowNumber" reads "Row Number".
                if (!string.IsNullOrWhiteSpace(value) && !value.Contains('@'))
                    details.Add($"{PrettyKey(Regex.Replace(prop.Name, "(?<=[a-z0-9])(?=[A-Z])", "_"))}: {value}");
            }
        }

        // This guarantees at least one detail, which TryMapEvent's "(n)" title counts.
        if (details.Count == 0)
            details.Add(string.IsNullOrWhiteSpace(title) ? normalizedAction : title);
        return details;
    }

    /// <summary>
    /// Maps row ids to row info from the sheet JSON. Malformed JSON is logged and gives an empty
    /// lookup, so comments then carry no row prefix.
    /// </summary>
    private IReadOnlyDictionary<long, ActivityRowInfo> BuildRowLookup(long sheetId, string sheetJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(sheetJson);
            return MapActivityRows(doc.RootElement);
        }
        catch (JsonException ex)
        {
            CrashLog.Write($"activity rows for {sheetId}: {ex.Message}");
            return new Dictionary<long, ActivityRowInfo>();
        }
    }

    /// <summary>
    /// Gives row info only for a discussion whose parentType is ROW and whose parentId is in the
    /// lookup. Any other discussion gets null.
    /// </summary>
    private static ActivityRowInfo? ResolveDiscussionRow(JsonElement discussion, IReadOnlyDictionary<long, ActivityRowInfo> rowsById) =>
        string.Equals(ReadString(discussion, "parentType"), "ROW", StringComparison.OrdinalIgnoreCase)
        && rowsById.TryGetValue(ReadLong(discussion, "parentId"), out var row)
            ? row
            : null;

    /// <summary>
    /// Uses "1 row" for one and "n rows" otherwise, and trims and lower-cases the source name. For
    /// example, source " CSV " with 3 rows gives "Sheet created from csv with 3 rows".
    /// </summary>
    private static string DescribeSheetCreation(string? sourceType, int rowCount)
    {
        var rows = rowCount == 1 ? "1 row" : $"{rowCount} rows";
        return string.IsNullOrWhiteSpace(sourceType)
            ? $"Sheet created with {rows}"
            : $"Sheet created from {sourceType.Trim().ToLowerInvariant()} with {rows}";
    }

    /// <summary>
    /// Without a row the trimmed text is returned alone. A row with blank primary text gives "Row
    /// 5: text".
    /// </summary>
    private static string FormatCommentDetail(string text, ActivityRowInfo? row)
    {
        if (row is null)
            return text.Trim();
        var where = string.IsNullOrWhiteSpace(row.PrimaryText) ? $"Row {row.RowNumber}" : $"Row {row.RowNumber} ({row.PrimaryText})";
        return $"{where}: {text.Trim()}";
    }

    /// <summary>A file shows its name; a link or cloud file also its kind, e.g. "plan (Google Drive)".</summary>
    private static string FormatAttachmentDetail(string name, string attachmentType) =>
        string.Equals(attachmentType, "FILE", StringComparison.OrdinalIgnoreCase)
            ? name
            : $"{name} ({PrettyKey(attachmentType)})";
}
