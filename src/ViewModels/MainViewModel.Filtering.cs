/*
 * Filtering half of the main view model: it builds the location dropdown, fills in per-item paths,
 * indicators and details through API calls that run concurrently behind a semaphore, and turns the
 * loaded items plus the user's filter selections into FilteredSheets and the owner/workspace
 * groups of the visual view. ApplyFilters is the hub. It picks _allSheets or _trashSheets, narrows
 * them by the selected filters, pulls in linked parent and form items, and orders them with forms
 * nested. It then refills FilteredSheets and rebuilds the visual groups unless _deferVisualRebuild
 * is set. The loaders write into the same SheetItem objects that ApplyFilters later reads, and
 * they share StatusText or a progress reporter with the UI.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the options as "All" followed by the distinct root names of all locations plus
    /// known workspace names, sorted case-insensitively, then restores the previous selection if it
    /// still exists.
    /// </summary>
    private void RebuildLocationOptions()
    {
        var previous = SelectedLocation;
        var locations = _allSheets
            .Select(s => s.Location)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Trim())
            .Select(l =>
            {
                // Keeps only the root before the first " /", so "Marketing / Q3 / Plans" becomes
                // "Marketing", matching the prefix rule used by the location filter.
                var idx = l.IndexOf(" /", StringComparison.Ordinal);
                return idx > 0 ? l[..idx].Trim() : l;
            })
            .Concat(_knownWorkspaceNames)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
            .ToList();
        LocationOptions.Clear();
        LocationOptions.Add("All");
        foreach (var location in locations)
            LocationOptions.Add(location);
        // Reuses the option's own casing rather than the previous value; falls back to "All" when
        // the old location vanished.
        SelectedLocation = LocationOptions.Any(option => string.Equals(option, previous, StringComparison.OrdinalIgnoreCase))
            ? LocationOptions.First(option => string.Equals(option, previous, StringComparison.OrdinalIgnoreCase))
            : "All";
    }

    /// <summary>
    /// Resolves each item's Location with at most six requests in flight; any failure or
    /// cancellation faults the WhenAll and propagates to the caller.
    /// </summary>
    private async Task LoadLocationsAsync(IReadOnlyList<SheetItem> sheets, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(6);
        var done = 0;
        await Task.WhenAll(sheets.Select(async item =>
        {
            // The wait sits outside the try, so a cancellation here never releases a slot it did
            // not take and is not counted as done.
            await gate.WaitAsync(cancellationToken);
            try
            {
                item.Location = await _api.GetItemPathAsync(item, cancellationToken);
            }
            finally
            {
                gate.Release();
                // Completions finish concurrently, hence the atomic counter; with 12 sheets,
                // progress is reported at 5, 10 and 12, failed items included.
                var n = Interlocked.Increment(ref done);
                if (n % 5 == 0 || n == sheets.Count)
                    progress?.Report($"Loading locations ({n} of {sheets.Count})…");
            }
        }));
    }

    /// <summary>
    /// Fetches attachment, conversation, link and workflow flags for sheets only, four at a time;
    /// the flags are assigned through the application dispatcher, and a failing item is logged and
    /// skipped so the others still finish.
    /// </summary>
    private async Task EnrichSheetIndicatorsAsync(CancellationToken cancellationToken)
    {
        var sheets = _allSheets.Where(s => s.IsSheet).ToList();
        if (sheets.Count == 0)
            return;

        StatusText = "Checking attachments and conversations…";
        var dispatcher = Application.Current.Dispatcher;
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(sheets.Select(async item =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                var indicators = await _api.GetSheetIndicatorsAsync(item.Id, cancellationToken);
                await dispatcher.InvokeAsync(() =>
                {
                    item.HasAttachments = indicators.HasAttachments;
                    item.HasConversations = indicators.HasConversations;
                    item.HasSheetLinks = indicators.HasSheetLinks;
                    item.HasWorkflows = indicators.HasWorkflows;
                });
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the whole pass instead of being logged as a
                // per-item failure by the catch below.
                throw;
            }
            catch (Exception ex)
            {
                CrashLog.Write($"Sheet indicators failed for {item.Id}: {ex.Message}");
            }
            finally
            {
                gate.Release();
            }
        }));

        // Clears the status only if it still shows this method's message, leaving any text set
        // meanwhile by other code.
        if (StatusText.StartsWith("Checking attachments", StringComparison.Ordinal))
            StatusText = string.Empty;
    }

    /// <summary>
    /// Same bounded pattern as LoadLocationsAsync with four slots; errors from
    /// EnrichItemDetailsAsync are not caught and fault the whole call.
    /// </summary>
    private async Task EnrichDetailsAsync(IReadOnlyList<SheetItem> sheets, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(4);
        var done = 0;
        // Only sheets are enriched, and progress counts against them.
        var targets = sheets.Where(s => s.IsSheet).ToList();
        await Task.WhenAll(targets.Select(async item =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                await _api.EnrichItemDetailsAsync(item, cancellationToken);
            }
            finally
            {
                gate.Release();
                var n = Interlocked.Increment(ref done);
                if (n % 5 == 0 || n == targets.Count)
                    progress?.Report($"Loading view details ({n} of {targets.Count})…");
            }
        }));
    }

    /// <summary>Include matched forms by showing their hosting sheet (and vice versa).</summary>
    private List<SheetItem> WithLinkedFormPairs(List<SheetItem> matched)
    {
        // First() per Id keeps ToDictionary from throwing when the same Id appears twice.
        var byId = _allSheets
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First());
        var visible = matched.Select(s => s.Id).ToHashSet();

        // Iterates a snapshot because matched grows inside the loop; appended items are not
        // revisited, so pairing goes one level deep. E.g. a matched form whose ParentItemId is 10
        // adds item 10, and a matched item 10 adds every item whose ParentItemId or LinkedSheetId
        // is 10.
        foreach (var item in matched.ToList())
        {
            if (item.ParentItemId is { } parentId &&
                byId.TryGetValue(parentId, out var parent) &&
                visible.Add(parent.Id))
                matched.Add(parent);

            // visible.Add doubles as the duplicate check: it returns false for Ids already shown,
            // so each item is added once.
            foreach (var related in _allSheets.Where(s =>
                         (s.ParentItemId == item.Id || s.LinkedSheetId == item.Id) &&
                         visible.Add(s.Id)))
                matched.Add(related);
        }

        return matched;
    }

    /// <summary>
    /// Sorts by group name, then NestLevel, then non-forms before forms, then name, so a child
    /// lands beside its parent: a form under "Budget" sorts with key "Budget" right after the sheet
    /// itself.
    /// </summary>
    private static List<SheetItem> OrderWithFormNesting(List<SheetItem> items)
    {
        var names = items
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        return items
            .OrderBy(s => GroupSortName(s, names), StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.NestLevel)
            .ThenBy(s => s.IsForm ? 1 : 0)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Falls back to the item's own name when its parent is not among the visible items.
    /// </summary>
    private static string GroupSortName(SheetItem item, IReadOnlyDictionary<long, string> names)
    {
        if (item.ParentItemId is { } parentId && names.TryGetValue(parentId, out var parentName))
            return parentName;
        return item.Name;
    }

    /// <summary>
    /// The Where clauses below are deferred and run only when the source is materialised; in trash
    /// view only the name search applies.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<SheetItem> source = IsTrashView ? _trashSheets : _allSheets;

        if (IsTrashView)
        {
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var term = SearchText.Trim();
                source = source.Where(s => s.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
            }
        }
        else
        {
            if (IsFavoritesView)
                source = source.Where(s => s.IsFavorite);

            if (!string.Equals(SelectedItemType, "All", StringComparison.OrdinalIgnoreCase))
            {
                var type = SelectedItemType;
                // Choosing "Sheet" also keeps forms, and choosing "Form" also keeps any item with
                // a positive ParentItemId; a null ParentItemId compares as false.
                source = source.Where(s =>
                    string.Equals(s.ItemType, type, StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(type, "Sheet", StringComparison.OrdinalIgnoreCase) &&
                     s.IsForm) ||
                    (string.Equals(type, "Form", StringComparison.OrdinalIgnoreCase) &&
                     s.ParentItemId > 0));
            }

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var term = SearchText.Trim();
                // The Id is matched as text, so typing digits finds an item by part of its number.
                source = source.Where(s =>
                    s.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (s.Owner?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (s.Location?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (s.CreatedBy?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    s.Id.ToString().Contains(term, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.Equals(SelectedAccessLevel, "All", StringComparison.OrdinalIgnoreCase))
                source = source.Where(s => string.Equals(s.AccessLevel, SelectedAccessLevel, StringComparison.OrdinalIgnoreCase));

            // With "Marketing" selected, "Marketing" and "Marketing / Q3" match but "Marketing
            // Ops" does not, because the prefix includes the " /" separator.
            if (!string.Equals(SelectedLocation, "All", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(SelectedLocation))
            {
                // Matches an exact location or any sub-path under it.
                source = source.Where(s =>
                    string.Equals(s.Location, SelectedLocation, StringComparison.OrdinalIgnoreCase) ||
                    (s.Location?.StartsWith(SelectedLocation + " /", StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // When OwnerId is unknown, ownership falls back to whether the item grants owner
            // access; the two branches split items the same way.
            if (string.Equals(SelectedOwnership, "Owned by me", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Where(s => s.IsOwnedBy(_currentUserId) ||
                    (s.OwnerId is null && s.IsOwnerAccess));
            }
            else if (string.Equals(SelectedOwnership, "Shared with me", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Where(s => (s.OwnerId is { } && !s.IsOwnedBy(_currentUserId)) ||
                    (s.OwnerId is null && !s.IsOwnerAccess));
            }

            // Any other ModifiedWithin value means no date filter; once a cutoff is set, items
            // with no ModifiedAt are excluded.
            DateTimeOffset? cutoff = ModifiedWithin switch
            {
                "Last 7 days" => DateTimeOffset.UtcNow.AddDays(-7),
                "Last 30 days" => DateTimeOffset.UtcNow.AddDays(-30),
                "Last 90 days" => DateTimeOffset.UtcNow.AddDays(-90),
                _ => null
            };
            if (cutoff is { } modifiedAfter)
                source = source.Where(s => s.ModifiedAt is { } modified && modified >= modifiedAfter);
        }

        var visible = source.ToList();
        if (!IsTrashView)
        {
            // Pairing runs after filtering, so a parent or form can appear even though it failed
            // the filters itself.
            visible = WithLinkedFormPairs(visible);
            visible = OrderWithFormNesting(visible);
        }

        FilteredSheets.Clear();
        foreach (var s in visible)
            FilteredSheets.Add(s);

        // Grouping is deferred while a load holds the visual map, to avoid rebuilding the groups
        // each time.
        if (!_deferVisualRebuild)
            RebuildVisualGroups();
        RefreshSelectionCount();
        if (IsTrashView)
            StatusText = $"Trash · {FilteredSheets.Count} item(s)";
        else if (IsFavoritesView)
            StatusText = $"Favorites · {FilteredSheets.Count} item(s)";
        else
            StatusText = _allSheets.Count == 0
                ? "No items loaded"
                : $"{FilteredSheets.Count} of {_allSheets.Count} items shown";
    }

    /// <summary>
    /// Groups FilteredSheets by owner: the current user's group comes first, then other owners
    /// ordered case-insensitively by key, each split by workspace.
    /// </summary>
    private void RebuildVisualGroups()
    {
        var currentUserItems = new List<SheetItem>();
        var ownerClusters = new Dictionary<string, List<SheetItem>>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in FilteredSheets)
        {
            if (IsCurrentUserItem(item))
            {
                currentUserItems.Add(item);
                continue;
            }

            var key = OwnerClusterKey(item);
            if (!ownerClusters.TryGetValue(key, out var bucket))
            {
                bucket = [];
                ownerClusters[key] = bucket;
            }

            bucket.Add(item);
        }

        VisualOwnerGroups.Clear();
        if (currentUserItems.Count > 0)
        {
            // Prefers the trimmed email, then the user label; the shown label becomes "My items"
            // only when both are blank.
            var ownerKey = string.IsNullOrWhiteSpace(UserEmail) ? _currentUserLabel : UserEmail.Trim();
            VisualOwnerGroups.Add(new VisualOwnerGroup
            {
                OwnerKey = ownerKey,
                OwnerLabel = string.IsNullOrWhiteSpace(ownerKey) ? "My items" : ownerKey,
                IsCurrentUser = true,
                Workspaces = GroupByWorkspace(currentUserItems, ownerKey)
            });
        }

        foreach (var owner in ownerClusters.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            VisualOwnerGroups.Add(new VisualOwnerGroup
            {
                OwnerKey = owner.Key,
                OwnerLabel = owner.Key,
                IsCurrentUser = false,
                Workspaces = GroupByWorkspace(owner.Value, owner.Key)
            });
        }
    }

    /// <summary>
    /// Checks, in order, the owner Id, owner access on items without an OwnerId, and a
    /// case-insensitive match of Owner against the email or the user label.
    /// </summary>
    private bool IsCurrentUserItem(SheetItem item)
    {
        if (item.IsOwnedBy(_currentUserId))
            return true;
        if (item.OwnerId is null && item.IsOwnerAccess)
            return true;
        if (!string.IsNullOrWhiteSpace(UserEmail) &&
            string.Equals(item.Owner, UserEmail, StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.IsNullOrWhiteSpace(_currentUserLabel) &&
               string.Equals(item.Owner, _currentUserLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers values containing '@', so an item whose Owner has no '@' but whose CreatedBy does is
    /// clustered under CreatedBy; items with neither field land in "Shared with me".
    /// </summary>
    private string OwnerClusterKey(SheetItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Owner) && item.Owner.Contains('@'))
            return item.Owner.Trim();
        if (!string.IsNullOrWhiteSpace(item.CreatedBy) && item.CreatedBy.Contains('@'))
            return item.CreatedBy.Trim();
        if (!string.IsNullOrWhiteSpace(item.Owner))
            return item.Owner.Trim();
        if (!string.IsNullOrWhiteSpace(item.CreatedBy))
            return item.CreatedBy.Trim();
        return "Shared with me";
    }

    /// <summary>
    /// Groups by workspace root, else raw location, else "Deleted Items" in trash or "Sheets
    /// (Personal)" otherwise; groups whose key counts as a sheets folder go last, and each group
    /// takes the first positive WorkspaceId among its items.
    /// </summary>
    private List<VisualWorkspaceGroup> GroupByWorkspace(IReadOnlyList<SheetItem> items, string ownerKey)
    {
        return items
            .GroupBy(s => WorkspaceRootName(s.Location) ??
                          (!string.IsNullOrWhiteSpace(s.Location)
                              ? s.Location
                              : (IsTrashView ? "Deleted Items" : "Sheets (Personal)")),
                StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => LocationNames.IsSheetsFolder(g.Key) ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new VisualWorkspaceGroup
            {
                Name = string.IsNullOrWhiteSpace(g.Key) ? "Sheets (Personal)" : g.Key,
                OwnerKey = ownerKey,
                WorkspaceId = g.Select(s => s.WorkspaceId).FirstOrDefault(id => id is > 0),
                Icon = ItemTypeIcons.Get("Workspace"),
                Items = g.ToList()
            })
            .ToList();
    }

    /// <summary>
    /// Returns the path unchanged if free, otherwise tries "report (2).xlsx" up to "report
    /// (999).xlsx"; if all are taken it returns the original, existing path.
    /// </summary>
    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }
        return path;
    }
}
