/*
 * Extracts form records from Smartsheet JSON responses whose shape varies. Parse walks the whole
 * document recursively and carries the id of the nearest enclosing sheet down the tree, so forms
 * found beneath a sheet are linked to it. ParseSearch reads a flat "results" array of hits and
 * hands any other shape to Parse. Both return an empty list for blank or markup bodies, swallow
 * parse errors, and pass what they collected through Dedup. MapForm turns one JSON object into a
 * SheetFormInfo for both paths, using the small Read helpers to try several alternative key
 * spellings in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>Parse Smartsheet JSON payloads that may wrap forms under loose keys.</summary>
internal static class SheetFormJson
{
    public static List<SheetFormInfo> Parse(string? body)
    {
        var list = new List<SheetFormInfo>();
        // A body that starts with '<', such as an HTML error page, is treated as non-JSON and
        // gives an empty list without a parse attempt.
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            return list;
        // Any exception is swallowed, but forms Walk added before the failure stay in the list and
        // still reach Dedup.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The walk starts with no sheet context, so only sheet objects found inside the
            // document supply link ids.
            Walk(doc.RootElement, sheetId: null, list);
        }
        catch { }
        return Dedup(list);
    }

    /// <summary>Parse a search response. Every hit carries a type and an id;
    /// form-like hits are kept. Without a "results" array the body is
    /// parsed as a generic payload.</summary>
    public static List<SheetFormInfo> ParseSearch(string? body)
        => ParseSearch(body, relatedSheets: null);

    /// <summary>Parse a search response and use <paramref name="relatedSheets"/>
    /// to link hits whose name starts with a known sheet's name to that sheet.</summary>
    public static List<SheetFormInfo> ParseSearch(string? body, IReadOnlyList<SheetItem>? relatedSheets)
    {
        var list = new List<SheetFormInfo>();
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
            return list;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Without a "results" array the body is parsed a second time by Parse, which walks it
            // as a generic payload.
            if (!doc.RootElement.TryGetProperty("results", out var results)
                || results.ValueKind != JsonValueKind.Array)
                return Parse(body);

            // The summaries are used only for the log line, which keeps at most the first 20 hits.
            var hitSummaries = new List<string>();
            foreach (var hit in results.EnumerateArray())
            {
                var type = ReadType(hit);
                var hitName = ReadString(hit, "text") ?? ReadString(hit, "name")
                           ?? ReadString(hit, "title") ?? "";
                // A hit with neither id gets 0, so a form built from it below is deduplicated by
                // sheet and name instead of by id.
                var objectId = ReadId(hit, "objectId") ?? ReadId(hit, "id") ?? 0;
                hitSummaries.Add($"{type ?? "?"}:{hitName}:{objectId}");

                var relatedSheet = MatchRelatedSheet(hitName, relatedSheets);
                // A hit is kept when its type looks like a form or its name extends a known
                // sheet's name; for example, with a sheet "Budget", a hit "Budget Intake" is kept
                // whatever its type.
                if (!IsFormType(type) && relatedSheet == null)
                    continue;
                // A parent id carried by the hit itself takes precedence over the sheet matched by
                // name.
                var form = MapForm(hit, ReadParentId(hit) ?? relatedSheet?.Id);
                // MapForm returns null when the hit has no non-zero id, so this fallback record
                // may carry id 0 and no Url.
                if (form == null && !string.IsNullOrWhiteSpace(hitName) && relatedSheet != null)
                    form = new SheetFormInfo { Id = objectId, Name = hitName, LinkedSheetId = relatedSheet.Id };
                if (form == null)
                    continue;
                if (relatedSheet != null)
                {
                    // ??= keeps any link MapForm already set and fills it only when it is still
                    // null.
                    form.LinkedSheetId ??= relatedSheet.Id;
                    if (string.IsNullOrWhiteSpace(form.Name))
                        form.Name = hitName;
                }
                list.Add(form);
            }
            if (hitSummaries.Count > 0)
                CrashLog.Write("Forms search hits :: " + string.Join(" | ", hitSummaries.Take(20)));
        }
        catch { }
        return Dedup(list);
    }

    /// <summary>
    /// Picks the sheet whose name is the longest case-insensitive prefix of the hit name. Names
    /// shorter than three characters never match, and an exact name match is excluded. With sheets
    /// "Budget" and "Budget Ops", the hit "Budget Ops Intake" matches "Budget Ops".
    /// </summary>
    private static SheetItem? MatchRelatedSheet(string? name, IReadOnlyList<SheetItem>? sheets)
    {
        if (string.IsNullOrWhiteSpace(name) || sheets is null || sheets.Count == 0)
            return null;
        return sheets
            .Where(s => !string.IsNullOrWhiteSpace(s.Name)
                     && s.Name.Length >= 3
                     && name.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(name, s.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.Name.Length)
            .FirstOrDefault();
    }

    /// <summary>Keys whose subtrees hold no sheets or forms - skipping them
    /// keeps a deep recursive walk cheap on large responses.</summary>
    private static readonly HashSet<string> SkipKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "rows", "columns", "cells", "discussions", "comments",
        "attachments", "proofs", "filters", "crossSheetReferences",
    };

    /// <summary>
    /// Recursively collects forms. An object is tested as a form itself, and then its properties
    /// are still walked, so one form can be added more than once; Dedup removes the repeats. Arrays
    /// pass the current sheet id through unchanged, and scalar values are ignored.
    /// </summary>
    private static void Walk(JsonElement el, long? sheetId, List<SheetFormInfo> forms)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                var selfType = ReadType(el);
                // Both spellings of the display id are tried before the plain id, so an object
                // with both uses the display id.
                var selfId = ReadId(el, "displayObjectID")
                             ?? ReadId(el, "displayObjectId")
                             ?? ReadId(el, "id")
                             ?? ReadId(el, "objectId");
                var childSheetId = sheetId;
                // childSheetId is local, so a sheet's id becomes the context for its own
                // descendants only, not for its siblings.
                if (IsSheetType(selfType) && selfId is > 0)
                    childSheetId = selfId;
                var parentOfFormLikeObject = ReadParentId(el);
                // An object counts as a form when its type says so, when it has a URL containing
                // "/form", or when it has a positive parent id and a name and is neither a sheet
                // nor a known container.
                if (IsFormType(selfType)
                    || HasFormUrl(el)
                    || (parentOfFormLikeObject is > 0
                        && !IsSheetType(selfType)
                        && !IsNonFormContainer(selfType)
                        && HasName(el)))
                {
                    // The enclosing sheet id wins over the object's own parent id.
                    var form = MapForm(el, childSheetId ?? parentOfFormLikeObject);
                    if (form != null)
                        forms.Add(form);
                }
                foreach (var prop in el.EnumerateObject())
                {
                    if (SkipKeys.Contains(prop.Name))
                        continue;
                    // Any key containing "form" whose value is an array is treated as a form list:
                    // each element is mapped directly, and elements without an id are walked
                    // instead. Non-array values fall through to the checks below.
                    if (prop.Name.Contains("form", StringComparison.OrdinalIgnoreCase))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in prop.Value.EnumerateArray())
                            {
                                var form = MapForm(item, childSheetId ?? ReadParentId(item));
                                if (form != null)
                                    forms.Add(form);
                                else
                                    Walk(item, childSheetId, forms);
                            }
                            continue;
                        }
                    }
                    // Only applies once a sheet id is known; for example, under a sheet with id
                    // 42, "children" items that are not sheets or containers and that carry an id
                    // become forms linked to 42.
                    if (IsChildCollection(prop.Name) && prop.Value.ValueKind == JsonValueKind.Array && childSheetId is > 0)
                    {
                        foreach (var item in prop.Value.EnumerateArray())
                        {
                            var itemType = ReadType(item);
                            if (IsSheetType(itemType) || IsNonFormContainer(itemType))
                            {
                                Walk(item, childSheetId, forms);
                                continue;
                            }
                            // Under a resolved sheet, name/id children are usually forms.
                            var form = MapForm(item, childSheetId);
                            if (form != null)
                                forms.Add(form);
                            else
                                Walk(item, childSheetId, forms);
                        }
                        continue;
                    }
                    Walk(prop.Value, childSheetId, forms);
                }
                break;
            // Array elements keep the caller's sheet id, because an array is not itself a sheet.
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                    Walk(item, sheetId, forms);
                break;
        }
    }

    /// <summary>Map a JSON object with a non-zero id to a form, falling back to
    /// a generated name and link where the object carries none.</summary>
    internal static SheetFormInfo? MapForm(JsonElement el, long? linkedSheetId)
    {
        // The first non-zero id in this order is used, so an object with both "id" and "formId" is
        // identified by "id".
        var id = ReadId(el, "id") ?? ReadId(el, "formId") ?? ReadId(el, "objectId")
              ?? ReadId(el, "displayObjectID") ?? ReadId(el, "displayObjectId")
              ?? ReadId(el, "publishedId") ?? ReadId(el, "itemID") ?? ReadId(el, "itemId");
        if (id == null || id == 0)
            return null;

        // Missing names and URLs are generated from the id, so every mapped form has a name and a
        // URL.
        var name = ReadString(el, "name") ?? ReadString(el, "title") ?? ReadString(el, "text") ?? $"Form {id}";
        var url = ReadFormUrl(el) ?? $"https://app.smartsheet.com/b/form/{id}";

        return new SheetFormInfo
        {
            Id = id.Value,
            Name = name,
            Url = url,
            LinkedSheetId = linkedSheetId ?? ReadParentId(el),
        };
    }

    private static bool IsChildCollection(string name)
        => name.Equals("children", StringComparison.OrdinalIgnoreCase)
        || name.Equals("items", StringComparison.OrdinalIgnoreCase)
        || name.Equals("nodes", StringComparison.OrdinalIgnoreCase)
        || name.Equals("contents", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring test with exclusions: "FORM" and "formItem" count, while "cellFormat" and
    /// "platform" do not.
    /// </summary>
    private static bool IsFormType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return false;
        return type.Contains("form", StringComparison.OrdinalIgnoreCase)
            && !type.Contains("format", StringComparison.OrdinalIgnoreCase)
            && !type.Contains("platform", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sheets appear as type "2" or under a name containing "sheet" or equal to "grid".</summary>
    private static bool IsSheetType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return false;
        // Numeric type fields reach here as text via ReadNumberString, so a JSON number 2 matches
        // as well as the string "2".
        if (type == "2")
            return true;
        return type.Equals("sheet", StringComparison.OrdinalIgnoreCase)
            || type.Equals("grid", StringComparison.OrdinalIgnoreCase)
            || type.Contains("sheet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Types matched here are walked into but never mapped as forms themselves.
    /// </summary>
    private static bool IsNonFormContainer(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return false;
        return type.Contains("folder", StringComparison.OrdinalIgnoreCase)
            || type.Contains("workspace", StringComparison.OrdinalIgnoreCase)
            || type.Contains("report", StringComparison.OrdinalIgnoreCase)
            || type.Contains("sight", StringComparison.OrdinalIgnoreCase)
            || type.Contains("dashboard", StringComparison.OrdinalIgnoreCase)
            || type.Contains("template", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasName(JsonElement el)
        => !string.IsNullOrWhiteSpace(ReadString(el, "name") ?? ReadString(el, "title") ?? ReadString(el, "text"));

    private static bool HasFormUrl(JsonElement el)
    {
        var url = ReadFormUrl(el);
        return !string.IsNullOrWhiteSpace(url)
            && url.Contains("/form", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadFormUrl(JsonElement el)
    {
        // Publish URLs nested under a "publish" object win over top-level links.
        if (el.TryGetProperty("publish", out var publish) && publish.ValueKind == JsonValueKind.Object)
        {
            // A blank publish URL falls back to the top-level keys below.
            var u = ReadString(publish, "url") ?? ReadString(publish, "readOnlyUrl");
            if (!string.IsNullOrWhiteSpace(u))
                return u;
        }
        return ReadString(el, "url") ?? ReadString(el, "permalink") ?? ReadString(el, "formUrl");
    }

    /// <summary>
    /// String type keys are tried before numeric ones, which are rendered as text, so a numeric
    /// homeTabItemType of 2 yields "2".
    /// </summary>
    private static string? ReadType(JsonElement el)
        => ReadString(el, "objectType")
        ?? ReadString(el, "resourceType")
        ?? ReadString(el, "itemType")
        ?? ReadString(el, "type")
        ?? ReadString(el, "homeTabItemType")
        ?? ReadNumberString(el, "homeTabItemType")
        ?? ReadNumberString(el, "iconID")
        ?? ReadNumberString(el, "iconId");

    /// <summary>
    /// The first non-zero value among these keys is returned, so "sheetId" outranks any container
    /// id.
    /// </summary>
    private static long? ReadParentId(JsonElement el)
        => ReadId(el, "sheetId") ?? ReadId(el, "parentId") ?? ReadId(el, "parentID")
        ?? ReadId(el, "parentObjectId") ?? ReadId(el, "linkedSheetId")
        ?? ReadId(el, "sourceID") ?? ReadId(el, "sourceId") ?? ReadId(el, "containerId") ?? ReadId(el, "containerID");

    /// <summary>
    /// Accepts integer numbers or numeric strings and treats 0 as absent. Fractions, values beyond
    /// the long range and non-numeric strings give null. TryGetProperty requires an object element
    /// and throws for other kinds, and the public methods' catch blocks absorb that.
    /// </summary>
    private static long? ReadId(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n != 0)
            return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s) && s != 0)
            return s;
        return null;
    }

    private static string? ReadString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static string? ReadNumberString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
            return null;
        return v.ToString();
    }

    /// <summary>
    /// Keeps the first record per key and preserves the input order. Id 123 gives "id:123", while a
    /// record with id 0, sheet 42 and name "Intake" gives "name:42|Intake", compared
    /// case-insensitively.
    /// </summary>
    private static List<SheetFormInfo> Dedup(List<SheetFormInfo> forms)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<SheetFormInfo>();
        foreach (var f in forms)
        {
            var key = f.Id != 0 ? $"id:{f.Id}" : $"name:{f.LinkedSheetId}|{f.Name}";
            if (!seen.Add(key))
                continue;
            unique.Add(f);
        }
        return unique;
    }
}
