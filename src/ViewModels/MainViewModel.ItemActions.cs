/*
 * Handles the per-item actions of the main view model: opening items, workspaces and the personal
 * Sheets folder in the app or the browser, copying links, toggling favorites, exporting, backing
 * up and trashing selected sheets, signing out, auto refresh, and switching between the all,
 * favorites and trash views. Most item commands fall back to SelectedSheet when called without an
 * item. Open actions either raise OpenInAppRequested or shell-execute a URL, chosen by
 * UserPrefs.OpenLocationInApp. Row selection in FilteredSheets drives which commands are
 * available, so RefreshSelectionCount or NotifyFilterModeChanged must run after selection or view
 * changes to keep command states and bound flags current.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SheetExplorer.Views;

namespace SheetExplorer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Forms are passed on even without an OpenUrl, while other items need one; the host that
    /// handles OpenInAppRequested does the actual opening.
    /// </summary>
    [RelayCommand]
    private void OpenInApp(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item is null)
            return;
        if (!item.IsForm && string.IsNullOrEmpty(item.OpenUrl))
        {
            StatusText = "No link available for this item.";
            return;
        }

        OpenInAppRequested?.Invoke(this, item);
    }

    [RelayCommand]
    private void OpenWorkspaceInApp(SheetItem? item)
    {
        item ??= SelectedSheet;
        // The workspace is wrapped in a synthetic SheetItem by WorkspaceOpenItem, so the same
        // OpenInAppRequested path that opens sheets can open workspaces too.
        var workspace = ResolveWorkspace(item);
        if (workspace is null)
        {
            StatusText = "No workspace for this item.";
            return;
        }

        OpenInAppRequested?.Invoke(this, WorkspaceOpenItem(workspace));
    }

    [RelayCommand]
    private void OpenWorkspaceInBrowser(SheetItem? item)
    {
        item ??= SelectedSheet;
        var workspace = ResolveWorkspace(item);
        // WorkspaceOpenUrl returns null both for a missing workspace and for one without a
        // positive id, so this single check covers both cases and guarantees the workspace is
        // non-null when its name is read below.
        var url = WorkspaceOpenUrl(workspace);
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusText = "No workspace for this item.";
            return;
        }

        // UseShellExecute is required so the URL goes to the default browser instead of being run
        // as a file.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        StatusText = $"Opened workspace “{workspace!.Name}” in your browser.";
    }

    /// <summary>
    /// The Sheets folder is handled first because ResolveWorkspace deliberately returns null for
    /// it; any other location needs a resolvable workspace, and the user preference then picks the
    /// app view or the browser.
    /// </summary>
    [RelayCommand]
    private void OpenLocation(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item is null)
            return;

        if (IsSheetsLocation(item))
        {
            OpenSheetsFolder();
            return;
        }

        // This check only chooses the status message; the chosen open method resolves the
        // workspace again itself.
        if (ResolveWorkspace(item) is null)
        {
            StatusText = "No location link for this item.";
            return;
        }

        if (UserPrefs.OpenLocationInApp)
        {
            OpenWorkspaceInApp(item);
            return;
        }

        OpenWorkspaceInBrowser(item);
    }

    /// <summary>
    /// Follows the same app-or-browser preference as workspace locations, using a synthetic item
    /// with the fixed Sheets folder tab id.
    /// </summary>
    private void OpenSheetsFolder()
    {
        if (UserPrefs.OpenLocationInApp)
        {
            OpenInAppRequested?.Invoke(this, SheetsFolderOpenItem());
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = SheetsFolderUrl, UseShellExecute = true });
        StatusText = "Opened “Sheets (Personal)” in your browser.";
    }

    private static SheetItem SheetsFolderOpenItem() =>
        new()
        {
            Id = SheetsFolderTabId,
            Name = "Sheets (Personal)",
            Permalink = SheetsFolderUrl,
            Location = "Sheets (Personal)",
        };

    /// <summary>
    /// The Sheets folder is recognised by the first segment of the location path, so nested paths
    /// under it also count.
    /// </summary>
    private static bool IsSheetsLocation(SheetItem item) =>
        LocationNames.IsSheetsFolder(WorkspaceRootName(item?.Location));

    /// <summary>
    /// Returns a workspace for an item, preferring its WorkspaceId. For example, an item with
    /// WorkspaceId 42 that is not in _workspaces and has Location "Projects / Q3" yields a new
    /// WorkspaceInfo with Id 42 and Name "Projects". Without an id, the root segment of Location is
    /// matched by name, ignoring case, against the cached workspaces.
    /// </summary>
    public WorkspaceInfo? ResolveWorkspace(SheetItem? item)
    {
        if (item is null)
            return null;

        if (item.WorkspaceId is > 0)
        {
            var loaded = _workspaces.FirstOrDefault(w => w.Id == item.WorkspaceId.Value);
            return loaded ?? new WorkspaceInfo
            {
                Id = item.WorkspaceId.Value,
                Name = WorkspaceRootName(item.Location) ?? item.Location ?? "Workspace",
            };
        }

        var root = WorkspaceRootName(item.Location);
        // Blank roots, the Sheets folder and the literal "Location" placeholder never map to a
        // workspace.
        if (string.IsNullOrWhiteSpace(root) ||
            LocationNames.IsSheetsFolder(root) ||
            string.Equals(root, "Location", StringComparison.OrdinalIgnoreCase))
            return null;

        return _workspaces.FirstOrDefault(w =>
            string.Equals(w.Name, root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A stored Permalink wins; otherwise a workspaces URL is built from the id, so any workspace
    /// with a positive id gets a URL.
    /// </summary>
    public static string? WorkspaceOpenUrl(WorkspaceInfo? workspace)
    {
        if (workspace is null || workspace.Id <= 0)
            return null;
        return string.IsNullOrWhiteSpace(workspace.Permalink)
            ? $"https://app.smartsheet.com/workspaces/{workspace.Id}"
            : workspace.Permalink;
    }

    /// <summary>
    /// The checks run in priority order: the deleted-items page while in trash view, then any
    /// form-looking FormUrl or Permalink, then form-specific fallbacks, and finally OpenUrl, then
    /// Permalink.
    /// </summary>
    private string? ResolveBrowserUrl(SheetItem item)
    {
        if (IsTrashView)
            return "https://app.smartsheet.com/deleted";

        if (SmartsheetSidebarFormsLoader.LooksLikeFormUrl(item.FormUrl))
            return item.FormUrl;
        if (SmartsheetSidebarFormsLoader.LooksLikeFormUrl(item.Permalink))
            return item.Permalink;
        if (item.IsForm)
        {
            // An id counts as synthetic only when every bit of SyntheticFormIdMarker is set in it;
            // only positive ids that are not synthetic are used to build a form URL.
            if (item.Id > 0 && (item.Id & SyntheticFormIdMarker) != SyntheticFormIdMarker)
                return $"https://app.smartsheet.com/b/form/{item.Id}";
            // For a form without a usable id, the linked sheet's permalink from AllBrowseSheets is
            // preferred, with a URL built from the sheet id as the fallback.
            if (item.LinkedSheetId is { } sheetId)
            {
                var permalink = AllBrowseSheets.FirstOrDefault(s => s.Id == sheetId)?.Permalink;
                if (!string.IsNullOrEmpty(permalink))
                    return permalink;
                return $"https://app.smartsheet.com/sheets/{sheetId}";
            }
        }

        return item.OpenUrl ?? item.Permalink;
    }

    /// <summary>
    /// WorkspaceId and Location are both set to the workspace, so ResolveWorkspace on this item
    /// finds the same workspace again.
    /// </summary>
    private static SheetItem WorkspaceOpenItem(WorkspaceInfo workspace) =>
        new()
        {
            Id = workspace.Id,
            Name = workspace.Name,
            ItemType = "Workspace",
            Permalink = WorkspaceOpenUrl(workspace),
            WorkspaceId = workspace.Id,
            Location = workspace.Name,
        };

    /// <summary>
    /// Takes the text before the first " /" and trims it, so "Projects / Q3 / Reports" gives
    /// "Projects" and a path with no separator is returned whole; null or blank input gives null.
    /// </summary>
    private static string? WorkspaceRootName(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return null;
        var sep = location.IndexOf(" /", StringComparison.Ordinal);
        return sep >= 0 ? location[..sep].Trim() : location.Trim();
    }

    /// <summary>
    /// Copies only OpenUrl and does not use the fallbacks in ResolveBrowserUrl, so a form with no
    /// OpenUrl reports that no link is available.
    /// </summary>
    [RelayCommand]
    private void CopyLink(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (string.IsNullOrEmpty(item?.OpenUrl))
        {
            StatusText = "No link available for this item.";
            return;
        }

        Clipboard.SetText(item.OpenUrl);
        StatusText = $"Copied link for “{item.Name}”.";
    }

    /// <summary>
    /// Unlike the other item commands this one does not fall back to SelectedSheet. A removal is
    /// trusted once the API call returns, but an addition is checked with IsFavoriteAsync and the
    /// flag reflects that answer, so an unconfirmed favorite stays off.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteAsync(SheetItem? item)
    {
        if (item is null)
            return;

        var previous = item.IsFavorite;
        try
        {
            if (previous)
            {
                await _api.RemoveFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId);
                item.IsFavorite = false;
                StatusText = $"Removed “{item.Name}” from favorites.";
            }
            else
            {
                await _api.AddFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId);
                var confirmed = await _api.IsFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId);
                item.IsFavorite = confirmed;
                StatusText = confirmed
                    ? $"Added “{item.Name}” to favorites."
                    : $"Favorite request sent for “{item.Name}”, but Smartsheet did not confirm it yet.";
                if (!confirmed)
                {
                    MessageBox.Show("Smartsheet did not confirm the favorite. Sign out and sign back in so the app token has the latest permissions, then try again.", "Favorite", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception puts the flag back to its value before the call, which undoes a change
            // that was already applied before the failure.
            item.IsFavorite = previous;
            MessageBox.Show(ex.Message, "Favorite failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces the whole selection in FilteredSheets with just this item, so the shared export
    /// path handles only it; the user's earlier multi-selection is lost as a result.
    /// </summary>
    [RelayCommand]
    private async Task ExportSheetAsync(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item is null || !item.IsSheet)
            return;

        foreach (var row in FilteredSheets)
            row.IsSelected = false;
        item.IsSelected = true;
        RefreshSelectionCount();
        await ExportSelectedSheetsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanExportSelectedSheets))]
    private async Task ExportSelectedSheetsAsync()
    {
        var sheets = GetExportableSheets();
        if (sheets.Count == 0)
            return;

        // A zip is forced for more than one sheet: three selected sheets give a zip, while one
        // sheet with ZipExport off gives a plain xlsx.
        var zip = ZipExport || sheets.Count > 1;
        var dialog = new SaveFileDialog
        {
            Title = zip ? "Export to zip" : "Export to Excel",
            Filter = zip ? "Zip archive (*.zip)|*.zip" : "Excel Workbook (*.xlsx)|*.xlsx",
        };
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Only a single-sheet export gets the sanitized sheet name in its default file name.
        var suffix = sheets.Count == 1 ? "_" + SmartsheetApiClient.SanitizeFileName(sheets[0].Name) : "";
        dialog.FileName = zip
            ? $"SheetExplorer_ExportToExcel_{stamp}{suffix}.zip"
            : $"SheetExplorer_ExportToExcel_{stamp}{suffix}.xlsx";

        if (dialog.ShowDialog() != true)
            return;

        // Every sheet is first exported into a fresh, uniquely named temp folder, and the chosen
        // target file is replaced only after all exports have succeeded, so a failed export leaves
        // any existing file untouched.
        var tempRoot = Path.Combine(Path.GetTempPath(), "SheetExplorerExport_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            IsLoading = true;
            var exported = 0;
            string? singlePath = null;
            for (var i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                LoadingMessage = $"Exporting “{sheet.Name}” ({i + 1} of {sheets.Count})…";
                // Files are named from the sanitized sheet name; two sheets whose names sanitize
                // the same get "name (2)" and so on, so both reach the zip.
                var path = MakeUniquePath(Path.Combine(tempRoot, SmartsheetApiClient.SanitizeFileName(sheet.Name) + ".xlsx"));
                await _api.ExportSheetToExcelAsync(sheet.Id, path);
                // Holds the last exported path; it is used only when there is no zip, which
                // happens only when exactly one sheet was exported.
                singlePath = path;
                exported++;
            }

            // The existing file is deleted first because ZipFile.CreateFromDirectory throws when
            // the destination already exists.
            if (File.Exists(dialog.FileName))
                File.Delete(dialog.FileName);

            if (zip)
            {
                LoadingMessage = "Creating export zip…";
                // With includeBaseDirectory false, the workbooks sit at the root of the archive
                // instead of inside the temp folder name.
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    tempRoot,
                    dialog.FileName,
                    System.IO.Compression.CompressionLevel.Optimal,
                    includeBaseDirectory: false);
            }
            else if (singlePath is not null)
                File.Copy(singlePath, dialog.FileName, overwrite: true);

            StatusText = zip
                ? $"Exported {exported} sheet(s) to zip."
                : $"Exported “{sheets[0].Name}” to Excel.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The loading state is always cleared, and errors while deleting the temp folder are
            // swallowed so they cannot replace the export result or error.
            IsLoading = false;
            try
            {
                if (Directory.Exists(tempRoot))
                    Directory.Delete(tempRoot, recursive: true);
            }
            catch
            {
                // ignore temp cleanup failures
            }
        }
    }

    /// <summary>
    /// The zip layout is left to the API client, with ZipEachSheet choosing per-sheet zips;
    /// Progress forwards its messages to LoadingMessage on the context where it was created.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackupSelectedSheets))]
    private async Task BackupSelectedSheetsAsync()
    {
        var sheets = GetExportableSheets();
        if (sheets.Count == 0)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Save backup zip",
            Filter = "Zip archive (*.zip)|*.zip",
            FileName = $"SheetExplorer_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            IsLoading = true;
            var progress = new Progress<string>(msg => LoadingMessage = msg);
            await _api.BackupSheetsAsync(sheets, dialog.FileName, ZipEachSheet, progress);
            StatusText = ZipEachSheet
                ? "Backup saved (per-sheet zips inside): " + dialog.FileName
                : "Backup saved: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Backup failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Requires both CanDelete and owner access. ConfirmWindow.Ask returns the items the user kept
    /// checked, and a null or empty result is treated as a cancel.
    /// </summary>
    [RelayCommand]
    private async Task DeleteItemAsync(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item is null || !item.CanDelete)
            return;
        if (!item.IsOwnerAccess)
        {
            MessageBox.Show("Only the owner can delete this item.", "Delete not allowed", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selected = ConfirmWindow.Ask(
            Application.Current.MainWindow,
            "Move to Trash",
            $"Move “{item.Name}” to Trash?",
            "You can restore it later from Deleted Items.",
            "Move to Trash",
            new[] { item });
        if (selected is null || selected.Count == 0)
            return;

        await DeleteSheetsCoreAsync(selected.ToList());
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedSheets))]
    private async Task DeleteSelectedSheetsAsync()
    {
        // Only selected items that are deletable and owner-accessible are offered, so items the
        // user cannot delete never reach the confirmation.
        var sheets = GetOwnedSelectedSheets();
        if (sheets.Count == 0) return;

        var message = sheets.Count == 1
            ? $"Move “{sheets[0].Name}” to Trash?"
            : $"Move {sheets.Count} owned sheet(s) to Trash?";
        var selected = ConfirmWindow.Ask(
            Application.Current.MainWindow,
            "Move to Trash",
            message,
            "You can restore them later from Deleted Items.",
            "Move to Trash",
            sheets);
        if (selected is null || selected.Count == 0) return;

        await DeleteSheetsCoreAsync(selected.ToList());
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // Any pending load is cancelled through _loadCts before the sign-out call and the state
        // reset; SignedOut is raised only after the view model has been cleared.
        _loadCts?.Cancel();
        await _auth.SignOutAsync();
        ResetAfterSignOut();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    public void ResetAfterSignOut()
    {
        IsSignedIn = false;
        UserDisplayName = string.Empty;
        UserEmail = string.Empty;
        StatusText = string.Empty;
        LastRefreshedText = "Not yet refreshed";
        FilteredSheets.Clear();
        _allSheets.Clear();
        _trashSheets.Clear();
        SelectedSheet = null;
        SelectedSheetCount = 0;
        CanExportSheets = false;
        CanBackupSheets = false;
        // Runs after IsSignedIn is cleared, so the old timer is stopped and no new one is created.
        RestartAutoRefreshTimer();
    }

    /// <summary>
    /// The previous timer is always stopped and dropped first, so repeated calls never leave two
    /// timers running. A new one is created only for a positive interval while signed in; for
    /// example, 15 minutes gives a tick every 15 minutes on the dispatcher thread.
    /// </summary>
    public void RestartAutoRefreshTimer()
    {
        _autoRefreshTimer?.Stop();
        _autoRefreshTimer = null;
        var minutes = UserPrefs.AutoRefreshIntervalMinutes;
        if (minutes <= 0 || !IsSignedIn)
            return;
        _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
        _autoRefreshTimer.Tick += AutoRefreshTimer_OnTick;
        _autoRefreshTimer.Start();
    }

    /// <summary>
    /// The running flag stops overlapping refreshes when a tick arrives while the previous refresh
    /// is still awaiting, and ticks during a manual load are skipped. Exceptions are caught and
    /// logged here because an async void handler has no caller to observe them.
    /// </summary>
    private async void AutoRefreshTimer_OnTick(object? sender, EventArgs e)
    {
        if (_autoRefreshRunning || IsLoading || !IsSignedIn)
            return;

        _autoRefreshRunning = true;
        try
        {
            await LoadDataAsync(quiet: true);
            // In trash view the trash is refreshed directly; otherwise both prefetch flags are
            // reset so EnsureTrashPrefetch fetches deleted items again in the background.
            if (IsTrashView)
                await RefreshTrashAsync(showOverlay: false);
            else
            {
                _trashPrefetched = false;
                _trashPrefetchStarted = false;
                EnsureTrashPrefetch();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Auto refresh: {ex.Message}");
        }
        finally
        {
            _autoRefreshRunning = false;
        }
    }

    private bool CanExportSelectedSheets()
    {
        if (IsTrashView) return false;
        return GetExportableSheets().Count > 0;
    }

    private bool CanBackupSelectedSheets()
    {
        if (IsTrashView) return false;
        return GetExportableSheets().Count > 0;
    }

    /// <summary>
    /// Mirrors the CanExportSheets flag; because it is computed, its change notification is raised
    /// by hand wherever that flag is recomputed.
    /// </summary>
    public bool CanExportOrBackup => CanExportSheets;

    private bool CanDeleteSelectedSheets()
    {
        if (IsTrashView) return false;
        return GetOwnedSelectedSheets().Count > 0;
    }

    /// <summary>
    /// Counts toward SelectedSheetCount, so the displayed count reflects deletable selected rows
    /// rather than exportable ones.
    /// </summary>
    private List<SheetItem> GetSelectedDeletableSheets() =>
        FilteredSheets.Where(s => s.IsSelected && s.CanDelete).ToList();

    /// <summary>
    /// Forms count as exportable here even though the single-item export command accepts only
    /// sheets.
    /// </summary>
    private List<SheetItem> GetExportableSheets() =>
        FilteredSheets.Where(s => s.IsSelected && (s.IsSheet || s.IsForm)).ToList();

    private List<SheetItem> GetOwnedSelectedSheets() =>
        GetSelectedDeletableSheets().Where(s => s.IsOwnerAccess).ToList();

    public void RefreshSelectionUi() => RefreshSelectionCount();

    /// <summary>
    /// Commands do not observe row IsSelected changes, so this must be called after any selection
    /// change to refresh the count, the flags and every selection-based command state.
    /// </summary>
    private void RefreshSelectionCount()
    {
        SelectedSheetCount = GetSelectedDeletableSheets().Count;
        CanExportSheets = CanExportSelectedSheets();
        CanBackupSheets = CanBackupSelectedSheets();
        ExportSelectedSheetsCommand.NotifyCanExecuteChanged();
        DeleteSelectedSheetsCommand.NotifyCanExecuteChanged();
        BackupSelectedSheetsCommand.NotifyCanExecuteChanged();
        ReplicateSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanExportOrBackup));
    }

    /// <summary>
    /// Items without owner access are skipped. Each remaining item is deleted through the API first
    /// and only then recorded in TrashStore, merged into the list and removed from _allSheets.
    /// </summary>
    private async Task DeleteSheetsCoreAsync(IReadOnlyList<SheetItem> sheets)
    {
        try
        {
            IsLoading = true;
            var deleted = 0;
            foreach (var sheet in sheets)
            {
                if (!sheet.IsOwnerAccess)
                    continue;
                LoadingMessage = $"Moving “{sheet.Name}” to trash…";
                await _api.DeleteItemAsync(sheet);
                // The item is recorded in the local trash and merged into the list only once the
                // API call has deleted it, so a failed call leaves no local entry.
                TrashStore.Add(sheet);
                MergeLocalTrashIntoList();
                _allSheets.RemoveAll(s => s.Id == sheet.Id);
                deleted++;
            }

            if (IsTrashView)
                await RefreshTrashAsync(showOverlay: false);
            else
                ApplyFilters();

            StatusText = deleted == 1
                ? "Moved 1 item to Trash."
                : $"Moved {deleted} items to Trash.";
        }
        catch (Exception ex)
        {
            // A failure partway through leaves earlier items deleted; filters are reapplied so the
            // list shows those removals, but the status text is not updated.
            MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Error);
            ApplyFilters();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Leaving trash view reapplies filters before notifying. Entering it clears the favorites
    /// view, because the two views exclude each other, and merges the local trash before filtering
    /// so recent deletions show at once; a background prefetch starts only if none has completed.
    /// </summary>
    [RelayCommand]
    private void ToggleTrashView()
    {
        if (IsTrashView)
        {
            IsTrashView = false;
            ApplyFilters();
            NotifyFilterModeChanged();
            return;
        }

        IsFavoritesView = false;
        IsTrashView = true;
        NotifyFilterModeChanged();
        MergeLocalTrashIntoList();
        ApplyFilters();
        if (!_trashPrefetched)
        {
            StatusText = "Loading Deleted Items…";
            EnsureTrashPrefetch();
        }
    }

    /// <summary>
    /// Works like the trash toggle, clearing trash view on entry, and reports the filtered count
    /// once the filters have been applied.
    /// </summary>
    [RelayCommand]
    private void ToggleFavoritesView()
    {
        if (IsFavoritesView)
        {
            IsFavoritesView = false;
            ApplyFilters();
            NotifyFilterModeChanged();
            return;
        }

        IsTrashView = false;
        IsFavoritesView = true;
        ApplyFilters();
        NotifyFilterModeChanged();
        StatusText = $"Favorites · {FilteredSheets.Count} item(s)";
    }

    /// <summary>
    /// Recomputes the export and backup flags and raises change notifications for every command and
    /// property that depends on the current view mode.
    /// </summary>
    private void NotifyFilterModeChanged()
    {
        CanExportSheets = CanExportSelectedSheets();
        CanBackupSheets = CanBackupSelectedSheets();
        DeleteSelectedSheetsCommand.NotifyCanExecuteChanged();
        ExportSelectedSheetsCommand.NotifyCanExecuteChanged();
        BackupSelectedSheetsCommand.NotifyCanExecuteChanged();
        ReplicateSelectedCommand.NotifyCanExecuteChanged();
        DeleteWorkspaceCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanExportOrBackup));
        OnPropertyChanged(nameof(IsTrashFilterEnabled));
        OnPropertyChanged(nameof(IsFavoritesFilterEnabled));
        OnPropertyChanged(nameof(AreBrowseFiltersEnabled));
        OnPropertyChanged(nameof(BrowseFilterOpacity));
        NotifyWorkspaceDeleteState();
    }

    public bool IsTrashFilterEnabled => !IsFavoritesView;

    public bool IsFavoritesFilterEnabled => !IsTrashView;

    public bool AreBrowseFiltersEnabled => !IsTrashView;

    /// <summary>
    /// Dims the browse filters while they are disabled in trash view.
    /// </summary>
    public double BrowseFilterOpacity => IsTrashView ? 0.38 : 1;

    /// <summary>
    /// The workspace comes from the selected location filter; a blank AccessLevel is allowed along
    /// with OWNER and ADMIN, compared ignoring case.
    /// </summary>
    public bool CanDeleteWorkspace
    {
        get
        {
            if (IsTrashView) return false;
            var ws = FindWorkspaceForLocation();
            if (ws is null) return false;
            return string.IsNullOrWhiteSpace(ws.AccessLevel) ||
                   string.Equals(ws.AccessLevel, "OWNER", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ws.AccessLevel, "ADMIN", StringComparison.OrdinalIgnoreCase);
        }
    }

    private void NotifyWorkspaceDeleteState()
    {
        OnPropertyChanged(nameof(CanDeleteWorkspace));
        DeleteWorkspaceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The suppression flag is raised only while SelectedViewMode is assigned; both view flags are
    /// then derived from the mode string, so any other mode leaves them both false.
    /// </summary>
    private void SetViewMode(string mode)
    {
        _suppressViewMode = true;
        SelectedViewMode = mode;
        _suppressViewMode = false;
        IsFavoritesView = string.Equals(mode, "Favorite Items", StringComparison.OrdinalIgnoreCase);
        IsTrashView = string.Equals(mode, "Deleted Items", StringComparison.OrdinalIgnoreCase);
        NotifyFilterModeChanged();
    }

    /// <summary>
    /// Does only synchronous work and completes immediately; trash mode repeats the merge and
    /// prefetch steps of the trash toggle.
    /// </summary>
    private async Task ApplyViewModeAsync(string mode)
    {
        SetViewMode(mode);
        if (IsTrashView)
        {
            MergeLocalTrashIntoList();
            ApplyFilters();
            if (!_trashPrefetched)
            {
                StatusText = "Loading Deleted Items…";
                EnsureTrashPrefetch();
            }
            return;
        }

        ApplyFilters();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Location options are rebuilt after the workspace is remembered so that its name exists
    /// before it is selected; the option's own casing is used rather than the passed name.
    /// </summary>
    private void ShowWorkspace(string workspaceName, SheetItem? created = null, string? itemType = null)
    {
        SetViewMode("All Items");
        RememberWorkspace(workspaceName);
        RebuildLocationOptions();
        if (!string.IsNullOrWhiteSpace(itemType))
            SelectedItemType = itemType;
        if (LocationOptions.Any(o => string.Equals(o, workspaceName, StringComparison.OrdinalIgnoreCase)))
            SelectedLocation = LocationOptions.First(o => string.Equals(o, workspaceName, StringComparison.OrdinalIgnoreCase));
        ApplyFilters();
        if (created is not null)
            HighlightItem(created);
        NotifyWorkspaceDeleteState();
    }

    /// <summary>
    /// Any cached entry with the same id is replaced, so the newest information for a workspace
    /// wins.
    /// </summary>
    private void RememberWorkspaceInfo(WorkspaceInfo workspace)
    {
        RememberWorkspace(workspace.Name);
        _workspaces.RemoveAll(w => w.Id == workspace.Id);
        _workspaces.Add(workspace);
    }

    /// <summary>
    /// "All" or a blank location gives null. Otherwise a cached workspace is matched by name, and
    /// failing that, an item at or under the location supplies its id; for example,
    /// SelectedLocation "Projects" and an item at "Projects / Q3" with WorkspaceId 42 give a
    /// workspace with Id 42 and that item's access level.
    /// </summary>
    private WorkspaceInfo? FindWorkspaceForLocation()
    {
        if (string.Equals(SelectedLocation, "All", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(SelectedLocation))
            return null;

        var ws = _workspaces.FirstOrDefault(w =>
            string.Equals(w.Name, SelectedLocation, StringComparison.OrdinalIgnoreCase));
        if (ws is not null)
            return ws;

        var itemInLocation = _allSheets.FirstOrDefault(s =>
            string.Equals(s.Location, SelectedLocation, StringComparison.OrdinalIgnoreCase) ||
            (s.Location?.StartsWith(SelectedLocation + " /", StringComparison.OrdinalIgnoreCase) ?? false));
        if (itemInLocation?.WorkspaceId is > 0)
            return new WorkspaceInfo { Id = itemInLocation.WorkspaceId.Value, Name = SelectedLocation, AccessLevel = itemInLocation.AccessLevel };
        return null;
    }
}
