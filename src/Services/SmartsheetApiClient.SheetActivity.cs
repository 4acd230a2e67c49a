/*
 * Builds a sheet's activity history for a time window from one full sheet read and several helper
 * calls, then merges similar entries. GetActivityAsync adds entries for sheet creation,
 * attachments, inserted rows, inserted columns, discussion comments, automation actions and
 * changed rows, keeping each event only when its timestamp lies between start and end inclusive.
 * MapActivityRows builds a row-id lookup that the discussion helpers receive, so comments can be
 * tied to a row. GroupSimilarActivity runs last, so it sees every entry and fixes the final titles
 * and order.
 */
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
    // Spreadsheet activity from sheet + row discussions / attachments APIs.
    public async Task<List<ActivityEntry>> GetActivityAsync(
        SheetItem item, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken)
    {
        // Entries collect here in no particular order; the final order comes only from
        // GroupSimilarActivity.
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

        // The document is disposed when the method returns, so every JsonElement read from it must
        // be used before then. GroupSimilarActivity works only on ActivityEntry objects, so it is
        // not affected.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var sheetName = ReadString(root, "name") ?? item.Name;
        var createdAt = TryReadDate(root, "createdAt");

        // Both bounds are inclusive, so a sheet created exactly at end is still listed.
        if (createdAt is { } sc && sc >= start && sc <= end)
        {
            // sourceType becomes empty when source is absent or not an object, which lets the
            // row-count test below decide.
            var sourceType = root.TryGetProperty("source", out var sourceEl) &&
                             sourceEl.ValueKind == JsonValueKind.Object
                ? (ReadString(sourceEl, "type") ?? "")
                : "";
            // With no source type, the sheet counts as imported when at least two rows were
            // created near its creation time. For example, a sheet with two such rows reads as
            // imported, but one with a single such row reads as created.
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

        // The map is built here because the discussion calls further down take it as an argument.
        var rowById = MapActivityRows(root);

        // Sheet-level attachments
        AddAttachmentEntries(root, start, end, raw);

        // Each row adds its own attachments and, if created in range, one insert entry. The title
        // always ends in "(1)", so grouping can add these up into a larger count.
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                AddAttachmentEntries(row, start, end, raw);

                // Row created event
                var rowCreated = TryReadDate(row, "createdAt");
                if (rowCreated is { } rc && rc >= start && rc <= end)
                {
                    // createdBy stays empty when the row has no createdBy value. An email is used
                    // before a name.
                    var createdBy = "";
                    if (row.TryGetProperty("createdBy", out var cbEl))
                        createdBy = ReadString(cbEl, "email") ?? ReadString(cbEl, "name") ?? "";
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
            // A column with no createdAt of its own falls back to the sheet's creation time.
            var sheetCreated = TryReadDate(root, "createdAt");
            var colEntries = new List<(DateTimeOffset when, string name)>();
            var colIndex = 0;

            foreach (var col in cols.EnumerateArray())
            {
                var colCreated = TryReadDate(col, "createdAt");
                var effective = colCreated ?? sheetCreated;
                var isPrimary = col.TryGetProperty("primary", out var pri) &&
                                pri.ValueKind == JsonValueKind.True;

                // A column is skipped when it has no usable date, falls outside the range, is
                // primary, or is the first column without its own date. For example, take a sheet
                // created in range with three undated, non-primary columns: index 0 is skipped,
                // and columns 1 and 2 are reported at the sheet's creation time.
                if (effective is null ||
                    effective < start || effective > end ||
                    isPrimary ||
                    (colCreated is null && colIndex == 0))
                {
                    // colIndex must advance on both paths so that it always matches the column's
                    // position in the array.
                    colIndex++;
                    continue;
                }

                colEntries.Add((effective.Value, ReadString(col, "title") ?? "Untitled"));
                colIndex++;
            }

            // All inserted columns form one entry, stamped with the latest of their times.
            if (colEntries.Count > 0)
            {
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

        // Comparing the count after the call shows whether AddDiscussionCommentsAsync added any
        // entry.
        var countBeforeComments = raw.Count;
        await AddDiscussionCommentsAsync(item.Id, start, end, raw, rowById, cancellationToken);

        // Fallback: if sheet-level + row-inline discussions both missed comments,
        // scan every row's discussions / comments directly.
        if (raw.Count == countBeforeComments)
        {
            // The sheet-level pass uses null row info. Each row pass then uses the row's mapped
            // info, which stays null when its id is not in the map, such as a missing id read as
            // 0.
            AddDiscussionEntries(root, start, end, raw, rowById, null);
            if (root.TryGetProperty("rows", out var sheetRows) &&
                sheetRows.ValueKind == JsonValueKind.Array)
                foreach (var r in sheetRows.EnumerateArray())
                {
                    var rowId = ReadLong(r, "id");
                    rowById.TryGetValue(rowId, out var rowInfo);
                    AddDiscussionEntries(r, start, end, raw, rowById, rowInfo);
                }
        }

        // The separate attachment call runs only when no entry collected so far has the Action
        // "Attachments".
        if (!raw.Any(e => e.Action == "Attachments"))
            await AddAllAttachmentsAsync(item.Id, start, end, raw, cancellationToken);

        // Sheet automation actions
        await AddAutomationActivityAsync(item.Id, start, end, raw, cancellationToken);

        // Cell changes from this read
        AddCellChangeActivityFromSheet(root, start, end, raw);

        // Grouping has to come after every source has been added, or same-minute entries from
        // different sources would not merge.
        return GroupSimilarActivity(raw);
    }

    /// <summary>Each row by id, with its number and the text of its primary cell.</summary>
    private static IReadOnlyDictionary<long, ActivityRowInfo> MapActivityRows(JsonElement sheetRoot)
    {
        var map = new Dictionary<long, ActivityRowInfo>();
        // 0 means no primary column. FirstOrDefault returns 0 when none is marked primary, and the
        // cell lookup below is then skipped.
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
                // When no cell matches, FirstOrDefault yields a default JsonElement whose
                // ValueKind is Undefined, which is why the Object check follows.
                var cell = cells.EnumerateArray().FirstOrDefault(c => ReadLong(c, "columnId") == primaryColumn);
                // displayValue is preferred. Otherwise the raw value's text is used, and a JSON
                // null value leaves primary null.
                if (cell.ValueKind == JsonValueKind.Object)
                    primary = ReadString(cell, "displayValue")
                              ?? (cell.TryGetProperty("value", out var v) && v.ValueKind is not JsonValueKind.Null ? v.ToString() : null);
            }

            var id = ReadLong(row, "id");
            // Rows whose id is missing or 0 are left out. A repeated id keeps the last row read,
            // and rowNumber is narrowed to int.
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
            // Rows with no modifiedAt, or modified outside the range, add nothing.
            if (TryReadDate(row, "modifiedAt") is not { } modified || modified < start || modified > end)
                continue;
            // A row whose only change is its creation is already listed as inserted.
            if (TryReadDate(row, "createdAt") is { } created && (modified - created).Duration() <= TimeSpan.FromSeconds(5))
                continue;

            // who stays empty unless modifiedBy is an object. An email is used before a name.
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
