/*
 * Restores items from the trash view, drops them from the local trash list, and loads the item
 * list from Smartsheet in two phases. LoadDataAsync fetches the user, items, favorites and
 * workspaces, then rebuilds _allSheets. FinishLoadInBackgroundAsync then loads locations,
 * discovers forms and enriches indicators. Both phases share _loadCts: a load whose token is no
 * longer _loadCts.Token has been superseded and leaves IsLoading and the visual map hold to the
 * newer load. Discovered forms become extra rows nested under the sheet they resolve to.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Restores in layers: the web callback first, then the API, then polling for existence, and
    /// finally treating absence from the refreshed trash as success. On success the item moves to
    /// the top of All Items with every filter reset.
    /// </summary>
    [RelayCommand]
    private async Task UndeleteItemAsync(SheetItem? item)
    {
        // Without a parameter the current selection is used, and the command does nothing outside
        // the trash view.
        item ??= SelectedSheet;
        if (item is null || !IsTrashView)
        {
            return;
        }

        try
        {
            IsLoading = true;
            LoadingMessage = $"Restoring “{item.Name}”…";

            // The restore paths use the trash identifiers, so when either is missing the trash
            // list is refreshed and the identity is copied from the matching entry. A refresh
            // failure is only logged, and the restore goes on with whatever the item already
            // holds.
            if (string.IsNullOrWhiteSpace(item.TrashUniqueId) || item.TrashItemId is null)
            {
                try
                {
                    await RefreshTrashAsync(false, false);
                    var fromTrash = _trashSheets.FirstOrDefault(s => IsTrashTwin(s, item));
                    if (fromTrash is not null)
                    {
                        CopyTrashIdentity(item, fromTrash);
                    }
                }
                catch (Exception exRefresh)
                {
                    CrashLog.Write($"undelete resolve: {exRefresh.Message}");
                }
            }

            var restored = false;
            if (UndeleteFromWebRequested is not null)
            {
                restored = await UndeleteFromWebRequested(item, CancellationToken.None);
            }

            // The API restore is tried when there is no web callback or the callback returned
            // false.
            if (!restored)
            {
                restored = await _api.TryRestoreDeletedItemAsync(item);
            }

            // The condition calls ItemExistsAsync on every pass, so there are at most 8 checks 300
            // ms apart (about 2.4 s) before the final check below.
            for (var attempt = 0; attempt < 8 && !await _api.ItemExistsAsync(item); attempt++)
            {
                await Task.Delay(300);
            }

            // Existence forces success; otherwise restored keeps the value the callback or API
            // returned, and the trash check below can only turn it to true.
            if (await _api.ItemExistsAsync(item))
            {
                restored = true;
            }
            else
            {
                try
                {
                    await RefreshTrashAsync(false, false);
                    if (!_trashSheets.Any(s => IsTrashTwin(s, item)))
                    {
                        restored = true;
                        CrashLog.Write(
                            $"Undelete “{item.Name}” left Deleted Items; treating as restored.");
                    }
                }
                catch (Exception exTrashCheck)
                {
                    CrashLog.Write($"undelete trash check: {exTrashCheck.Message}");
                }
            }

            if (!restored)
            {
                // The overlay is cleared before the modal dialog so it is not left showing behind
                // it; the finally block clears it again.
                IsLoading = false;
                StatusText = $"Could not restore “{item.Name}”.";
                MessageBox.Show(
                    $"Smartsheet did not restore “{item.Name}”. Try Refresh, then Undelete again.",
                    "Undelete failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            LoadingMessage = $"Updating “{item.Name}”…";
            // The item is removed from the trash store and both lists before it is reinserted, so
            // it appears exactly once.
            TrashStore.Remove(item.Id);
            _trashSheets.RemoveAll(s => s.Id == item.Id);
            _allSheets.RemoveAll(s => s.Id == item.Id);

            // FinalizeNewItem then fills any blank creation data, owner and access level,
            // deselects the item and hooks its selection handler.
            item.DeletedAt = null;
            item.IsFavorite = false;
            FinalizeNewItem(item);
            try
            {
                // A null path or a failed lookup keeps the existing Location.
                item.Location = await _api.GetItemPathAsync(item) ?? item.Location;
            }
            catch (Exception exPath)
            {
                CrashLog.Write($"undelete path: {exPath.Message}");
            }

            _allSheets.Insert(0, item);

            // Every filter goes back to its widest value so the restored row cannot be hidden by a
            // leftover search or filter.
            SetViewMode("All Items");
            SearchText = string.Empty;
            SelectedAccessLevel = "All";
            SelectedOwnership = "All sheets";
            SelectedItemType = "All";
            SelectedLocation = "All";
            ModifiedWithin = "Any time";
            NotifyFilterModeChanged();
            RebuildLocationOptions();
            ApplyFilters();
            HighlightItem(item);
            NavigateHomeRequested?.Invoke(this, EventArgs.Empty);

            StatusText = $"Restored “{item.Name}”.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.Message, "Undelete failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// This only drops the item from the app's own trash list and trash store; no Smartsheet call
    /// is made. It needs CanDelete and an explicit Yes, and No is the default button.
    /// </summary>
    [RelayCommand]
    private async Task PermanentlyDeleteItemAsync(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item is null || !IsTrashView || !item.CanDelete)
        {
            return;
        }

        var confirm = MessageBox.Show(
            $"Remove “{item.Name}” from SheetExplorer Trash?\n\nIf it is still in Smartsheet Deleted Items, use Smartsheet to permanently erase it.",
            "Remove from Trash",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        TrashStore.Remove(item.Id);
        _trashSheets.RemoveAll(s => s.Id == item.Id);
        ApplyFilters();
        StatusText = $"Removed “{item.Name}” from Trash list.";
        // The method has no other await, so this keeps the async command signature without
        // changing behaviour.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Clears IsSelected on every loaded item, selects only this one and asks the view to focus it.
    /// Each IsSelected change also fires the item's selection-count handler.
    /// </summary>
    private void HighlightItem(SheetItem item)
    {
        foreach (var i in _allSheets)
        {
            i.IsSelected = false;
        }

        item.IsSelected = true;
        SelectedSheet = item;
        RefreshSelectionCount();
        FocusItemRequested?.Invoke(this, item);
    }

    /// <summary>
    /// quiet marks a background refresh: it is skipped while a load is running, keeps the current
    /// selection, and shows progress only in the status bar, with no overlay or error dialog.
    /// </summary>
    private async Task LoadDataAsync(bool prefetchTrash = true, bool quiet = false)
    {
        if (quiet && IsLoading)
        {
            return;
        }

        // Cancelling the previous source makes the older load's token differ from _loadCts.Token,
        // which is how the finally blocks detect a superseded load.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        var sheets = new List<SheetItem>();
        // The selection is captured by Id before the list is replaced, because the refreshed list
        // holds new item objects.
        var selectedIds = quiet
            ? _allSheets.Where(s => s.IsSelected).Select(s => s.Id).ToHashSet()
            : new HashSet<long>();
        long? selectedId = quiet ? SelectedSheet?.Id : null;

        try
        {
            if (!quiet)
            {
                IsLoading = true;
                LoadingMessage = "Connecting to Smartsheet…";
                StatusText = string.Empty;
                if (IsVisualLayout)
                {
                    SetVisualMapHold(true);
                }
            }
            else
            {
                StatusText = "Refreshing from Smartsheet…";
            }

            // Progress<T> posts back to the context it was created on, so overlay updates reach
            // the UI thread; quiet loads drop them.
            var progress = new Progress<string>(msg =>
            {
                if (!quiet)
                {
                    LoadingMessage = msg;
                }
            });

            if (!quiet)
            {
                LoadingMessage = "Loading your profile…";
            }

            var user = await _api.GetCurrentUserAsync(token);
            _currentUserId = user.Id;
            _currentUserLabel = user.DisplayName;
            UserDisplayName = user.DisplayName;
            UserEmail = user.Email;
            UserPrefs.SaveLastEmail(user.Email);
            ActivityEntry.SetDisplayZone(user.TimeZone);

            var items = await _api.ListAllItemsAsync(progress, token);
            sheets = items.ToList();
            token.ThrowIfCancellationRequested();

            if (!quiet)
            {
                LoadingMessage = "Loading favorites…";
            }

            var favs = await _api.GetFavoriteKeysAsync(token);
            // Ids in the local trash store are excluded from _allSheets further down, even though
            // the API still lists them.
            var trashIds = TrashStore.GetIds();

            foreach (var item in sheets)
            {
                // A blank owner is filled with the current user's label only when the user owns
                // the item or has owner access.
                if (string.IsNullOrWhiteSpace(item.Owner)
                    && (item.IsOwnedBy(_currentUserId) || item.IsOwnerAccess))
                {
                    item.Owner = _currentUserLabel;
                    item.OwnerId ??= _currentUserId;
                }

                if (item.IsSheet)
                {
                    item.DefaultView = ItemTypes.InferViewFromName(item.Name);
                }

                // CreatedBy mirrors Owner, and a blank Owner gives null.
                item.CreatedBy = string.IsNullOrWhiteSpace(item.Owner) ? null : item.Owner;
                // Favorites match on the pair of API type and object id, not on the item Id alone.
                item.IsFavorite = favs.Contains((item.FavoriteApiType, item.FavoriteObjectId));
                item.IsSelected = quiet && selectedIds.Contains(item.Id);
                item.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(SheetItem.IsSelected))
                    {
                        RefreshSelectionCount();
                    }
                };
            }

            if (!quiet)
            {
                LoadingMessage = "Loading workspaces…";
            }
            try
            {
                // Both workspace caches are cleared only after the fetch succeeds, so a failure
                // keeps the previous names; the sheet list still loads.
                var workspaces = await _api.ListWorkspacesAsync(token);
                _knownWorkspaceNames.Clear();
                _workspaces.Clear();
                foreach (var workspace in workspaces)
                {
                    RememberWorkspaceInfo(workspace);
                }
            }
            catch (Exception exWorkspaces)
            {
                CrashLog.Write($"Workspace list for filters: {exWorkspaces.Message}");
            }
            // A newer load may have cancelled this one during the workspace fetch; it then exits
            // before the sheet list is replaced.
            token.ThrowIfCancellationRequested();

            _allSheets.Clear();
            // The new list leaves out trashed ids and is sorted by name, ignoring case.
            foreach (var item in sheets.Where(s => !trashIds.Contains(s.Id)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                _allSheets.Add(item);
            }

            // The hold is set again before the location rebuild so the map does not render from
            // partial data.
            if (!quiet && IsVisualLayout)
            {
                SetVisualMapHold(true);
                LoadingMessage = "Loading locations…";
            }

            RebuildLocationOptions();
            ApplyFilters();

            // A quiet refresh reselects the new object with the same Id; if it is gone, the old
            // reference stays selected.
            if (quiet && selectedId is { } keepId)
            {
                SelectedSheet = _allSheets.FirstOrDefault(s => s.Id == keepId) ?? SelectedSheet;
            }

            LastRefreshedText = $"Last refreshed {DateTime.Now:g}";
            // The trash prefetch flags are reset so the next prefetch runs again against the new
            // data.
            _trashPrefetched = false;
            _trashPrefetchStarted = false;
            RestartAutoRefreshTimer();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            StatusText = quiet ? "Background refresh failed." : "Failed to load items.";
            CrashLog.Write(ex);
            if (!quiet)
            {
                MessageBox.Show(ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            // A load superseded by a newer one leaves IsLoading and the visual map hold to that
            // load.
            var superseded = _loadCts?.Token != token;
            // A foreground load clears the overlay itself unless the visual map hold is active, in
            // which case the background phase clears it, or unless a newer load owns it.
            if (!quiet && !_holdLoadingForVisualMap && !superseded)
            {
                IsLoading = false;
            }

            // Only an uncancelled load starts the background phase, sharing the same token. A
            // cancelled load that is still current releases the hold here, since nothing else
            // would.
            if (!token.IsCancellationRequested)
            {
                _ = FinishLoadInBackgroundAsync(sheets, token, prefetchTrash);
            }
            else if (_holdLoadingForVisualMap && !superseded)
            {
                SetVisualMapHold(false);
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Runs locations, then form discovery, then indicator enrichment, in that order. heldVisual is
    /// read once at the start, so progress goes to the overlay when the map is held and to the
    /// status bar otherwise.
    /// </summary>
    private async Task FinishLoadInBackgroundAsync(
        List<SheetItem> sheets,
        CancellationToken cancellationToken,
        bool prefetchTrash)
    {
        var heldVisual = _holdLoadingForVisualMap;
        try
        {
            var progress = heldVisual
                ? new Progress<string>(msg => LoadingMessage = msg)
                : new Progress<string>(msg => StatusText = msg);
            if (!heldVisual)
            {
                StatusText = "Loading locations…";
            }

            await LoadLocationsAsync(sheets, progress, cancellationToken);

            RebuildLocationOptions();
            // Clearing the defer flag lets the next ApplyFilters rebuild the visual map from the
            // loaded locations.
            _deferVisualRebuild = false;
            if (!IsTrashView)
            {
                ApplyFilters();
            }

            if (heldVisual)
            {
                LoadingMessage = "Arranging visual map…";
                // After the hold is released, the two empty dispatcher calls at Loaded and then
                // ContextIdle priority wait until queued layout and rendering work has run, so the
                // overlay is removed only once the map is drawn.
                _holdLoadingForVisualMap = false;
                OnPropertyChanged(nameof(ShowVisualMap));
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is not null)
                {
                    await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                    await dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                }
            }
            else if (StatusText.StartsWith("Loading ", StringComparison.Ordinal))
            {
                StatusText = string.Empty;
            }

            await DiscoverFormsAsync(sheets, cancellationToken);
            if (!IsTrashView)
            {
                ApplyFilters();
            }

            await EnrichSheetIndicatorsAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Background load: {ex.Message}");
        }
        finally
        {
            // A newer load that superseded this one holds the map itself, so it is left held.
            if (heldVisual && _loadCts?.Token == cancellationToken)
            {
                SetVisualMapHold(false);
                IsLoading = false;
            }

            if (prefetchTrash)
            {
                EnsureTrashPrefetch();
            }
        }
    }

    /// <summary>
    /// Both flags always change together: while held, visual rebuilds are deferred and
    /// ShowVisualMap is re-evaluated.
    /// </summary>
    private void SetVisualMapHold(bool hold)
    {
        _holdLoadingForVisualMap = hold;
        _deferVisualRebuild = hold;
        OnPropertyChanged(nameof(ShowVisualMap));
    }

    /// <summary>
    /// Adds forms supplied by a caller. Candidates are every non-form sheet in _allSheets,
    /// including nested ones, unlike discovery. Returns the number of rows added and refilters only
    /// when rows were added.
    /// </summary>
    public int MergeDiscoveredForms(IReadOnlyList<SheetFormInfo> forms)
    {
        var candidates = _allSheets.Where(s => s.IsSheet && !s.IsForm).ToList();
        var byId = candidates.ToDictionary(s => s.Id);
        var added = AddFormRows(forms, candidates, byId);
        if (added > 0 && !IsTrashView)
        {
            ApplyFilters();
        }

        return added;
    }

    /// <summary>
    /// Only top-level, non-form sheets from the loaded list are candidates. A failed search is
    /// logged, and zero rows are added.
    /// </summary>
    private async Task DiscoverFormsAsync(
        IReadOnlyList<SheetItem> sheets,
        CancellationToken cancellationToken)
    {
        var candidates = sheets
            .Where(s => s.IsSheet && !s.IsForm && s.ParentItemId is null)
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        var byId = candidates.ToDictionary(s => s.Id);
        var discovered = new List<SheetFormInfo>();
        try
        {
            var searched = await _api.ListLinkedFormsAsync(_workspaces, candidates, cancellationToken);
            discovered.AddRange(searched);
            CrashLog.Write($"Form discover search => {searched.Count} form(s)");
        }
        catch (Exception exSearch)
        {
            CrashLog.Write($"Form discover search: {exSearch.Message}");
        }
        var added = AddFormRows(discovered, candidates, byId);
        CrashLog.Write($"Form discover added {added} row(s) from {discovered.Count} form object(s)");
    }

    /// <summary>
    /// For each form this resolves a parent sheet and skips the form if none is found. It also
    /// skips names containing '@' or the whole word "ago" in any case, and any form already present
    /// by form Id or by the same linked sheet and name. Otherwise it appends one row.
    /// </summary>
    private int AddFormRows(
        IReadOnlyList<SheetFormInfo> discovered,
        IReadOnlyList<SheetItem> candidates,
        IReadOnlyDictionary<long, SheetItem> byId)
    {
        var added = 0;
        foreach (var form in discovered)
        {
            var sheet = ResolveFormSheet(form, candidates, byId);
            if (sheet is null)
            {
                continue;
            }

            if (form.Name.Contains('@', StringComparison.Ordinal)
                || Regex.IsMatch(form.Name, "\\bago\\b", RegexOptions.IgnoreCase))
            {
                continue;
            }

            if (_allSheets.Any(s =>
                    (s.IsForm && s.Id == form.Id)
                    || (s.IsForm
                        && s.LinkedSheetId == sheet.Id
                        && string.Equals(s.Name, form.Name, StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            // The parent sheet is reset to the top level because the new form row nests under it
            // at level 1.
            sheet.ParentItemId = null;
            sheet.NestLevel = 0;
            sheet.IsFormDataSheet = false;
            _allSheets.Add(CreateFormRow(sheet, form));
            added++;
        }

        return added;
    }

    /// <summary>
    /// A linked id that points at this sheet or any other candidate settles the match by id alone.
    /// Otherwise either name may prefix the other, ignoring case, so the form "Budget Intake"
    /// matches the sheet "Budget".
    /// </summary>
    private static bool MatchesSheet(
        SheetFormInfo form,
        SheetItem sheet,
        IReadOnlyDictionary<long, SheetItem> byId)
    {
        if (form.LinkedSheetId is { } linked && (linked == sheet.Id || byId.ContainsKey(linked)))
        {
            return linked == sheet.Id;
        }

        return !string.IsNullOrWhiteSpace(form.Name)
            && (form.Name.StartsWith(sheet.Name, StringComparison.OrdinalIgnoreCase)
                || sheet.Name.StartsWith(form.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A linked id found among the candidates wins. Otherwise the longest sheet name of at least 3
    /// characters that prefixes the form name is chosen; for the form "Budget Intake Form" with
    /// sheets "Bud" and "Budget Intake", "Budget Intake" wins. The last fallback is an exact name
    /// match, which also catches short names such as "AB".
    /// </summary>
    private static SheetItem? ResolveFormSheet(
        SheetFormInfo form,
        IReadOnlyList<SheetItem> sheets,
        IReadOnlyDictionary<long, SheetItem> byId)
    {
        if (form.LinkedSheetId is { } linked && byId.TryGetValue(linked, out var linkedSheet))
        {
            return linkedSheet;
        }

        return sheets
                   .Where(s => !string.IsNullOrWhiteSpace(form.Name)
                               && form.Name.StartsWith(s.Name, StringComparison.OrdinalIgnoreCase)
                               && s.Name.Length >= 3)
                   .OrderByDescending(s => s.Name.Length)
                   .FirstOrDefault()
               ?? sheets.FirstOrDefault(s => string.Equals(s.Name, form.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The form's own Id is kept unless it is 0, equals the sheet's Id, or collides with a non-form
    /// item. In those cases it is XORed from the sheet Id, the marker and the unsigned
    /// case-insensitive name hash. The uint widens without sign extension, and the string hash
    /// varies per process, so the id is stable only within one run.
    /// </summary>
    private SheetItem CreateFormRow(SheetItem sheet, SheetFormInfo form)
    {
        var id = form.Id;
        if (id == 0 || id == sheet.Id || _allSheets.Any(s => s.Id == id && !s.IsForm))
        {
            id = sheet.Id ^ (SyntheticFormIdMarker | (uint)StringComparer.OrdinalIgnoreCase.GetHashCode(form.Name));
        }

        // The row copies ownership, dates and location from its sheet. A URL that looks like a
        // form URL becomes both FormUrl and Permalink; otherwise FormUrl is null and the sheet's
        // permalink is used.
        var row = new SheetItem
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(form.Name) ? sheet.Name : form.Name,
            ItemType = "Form",
            AccessLevel = sheet.AccessLevel,
            Owner = sheet.Owner,
            OwnerId = sheet.OwnerId,
            CreatedBy = sheet.CreatedBy,
            CreatedAt = sheet.CreatedAt,
            ModifiedAt = sheet.ModifiedAt,
            Location = sheet.Location,
            WorkspaceId = sheet.WorkspaceId,
            LinkedSheetId = sheet.Id,
            ParentItemId = sheet.Id,
            FormUrl = SmartsheetSidebarFormsLoader.LooksLikeFormUrl(form.Url) ? form.Url : null,
            Permalink = SmartsheetSidebarFormsLoader.LooksLikeFormUrl(form.Url) ? form.Url : sheet.Permalink,
            NestLevel = 1,
            IsFavorite = sheet.IsFavorite
        };

        // This is the same handler that loaded items get, so ticking a form row updates the
        // selection count.
        row.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SheetItem.IsSelected))
            {
                RefreshSelectionCount();
            }
        };

        return row;
    }

    /// <summary>
    /// Fills only blank values. CreatedAt becomes now, ModifiedAt becomes CreatedAt, AccessLevel
    /// becomes "OWNER", and Owner becomes the current label or the email when the label is blank.
    /// OwnerId is filled only for a positive user id, and CreatedBy copies Owner.
    /// </summary>
    private void FinalizeNewItem(SheetItem item)
    {
        var now = DateTimeOffset.Now;
        item.CreatedAt ??= now;
        item.ModifiedAt ??= item.CreatedAt ?? now;
        if (string.IsNullOrWhiteSpace(item.AccessLevel))
        {
            item.AccessLevel = "OWNER";
        }

        if (string.IsNullOrWhiteSpace(item.Owner))
        {
            item.Owner = string.IsNullOrWhiteSpace(_currentUserLabel) ? UserEmail : _currentUserLabel;
        }

        item.OwnerId ??= _currentUserId > 0 ? _currentUserId : null;
        if (string.IsNullOrWhiteSpace(item.CreatedBy))
        {
            item.CreatedBy = item.Owner;
        }

        item.IsSelected = false;
        item.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SheetItem.IsSelected))
            {
                RefreshSelectionCount();
            }
        };
    }
}
