/*
 * Handles moving a sheet item into another workspace, importing Excel packages into an existing or
 * newly created workspace, deleting a workspace, and assembling the Deleted Items list. Each
 * user-facing operation brackets its remote calls with IsLoading, logs failures with CrashLog and
 * reports them in a message box. It then updates the in-memory lists (_allSheets, _workspaces,
 * _knownWorkspaceNames, _trashSheets) and calls ApplyFilters so the view reflects the change.
 * Deleted Items come from two sources, locally stored snapshots in TrashStore and a remote list,
 * which MergeTrashItems and MergeLocalTrashIntoList reconcile through IsTrashTwin.
 * RefreshTrashAsync cancels any earlier run before it starts, and the _trashPrefetchStarted and
 * _trashPrefetched flags keep the quiet prefetch from starting twice or again after a list has
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SheetExplorer.Views;

namespace SheetExplorer.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Toolbar import: opens the dialog with no pre-selected paths and no preferred workspace.
        /// </summary>
        [RelayCommand]
        private Task ImportSheetsAsync()
            => ImportSheetsCoreAsync(null, preferredWorkspaceId: null, preferredWorkspaceName: null);

        /// <summary>Opens the import dialog with drag-dropped paths (sheets / folders) pre-selected.</summary>
        public async Task ImportFromDroppedPathsAsync(
            IEnumerable<string> paths,
            long? workspaceId = null,
            string? workspaceName = null)
            => await ImportSheetsCoreAsync(paths, workspaceId, workspaceName);

        public async Task MoveItemToWorkspaceAsync(SheetItem item, VisualWorkspaceGroup target)
        {
            // Moving is not offered from Deleted Items; the call returns without touching the
            // item.
            if (IsTrashView)
                return;

            try
            {
                IsLoading = true;
                LoadingMessage = $"Moving “{item.Name}” to “{target.Name}”…";
                // The remote move runs first, so if it throws, the local item keeps its old
                // workspace and location.
                await _api.MoveItemAsync(item, target.WorkspaceId, target.Name);
                // A target whose WorkspaceId is zero or less clears the item's workspace id
                // instead of storing that value.
                item.WorkspaceId = target.WorkspaceId > 0 ? target.WorkspaceId : null;
                item.Location = target.Name;
                // Blank names and the sheets folder are not added to the known workspace names.
                if (!string.IsNullOrWhiteSpace(target.Name)
                    && !LocationNames.IsSheetsFolder(target.Name))
                    RememberWorkspace(target.Name);
                // Re-filtering lets the item leave or enter the current view now that its Location
                // has changed.
                ApplyFilters();
                StatusText = $"Moved “{item.Name}” to “{target.Name}”.";
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                MessageBox.Show(FormatApiPermissionMessage(ex, "move"),
                    "Move failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the overlay never stays up after a move.
                IsLoading = false;
            }
        }

        private async Task ImportSheetsCoreAsync(
            IEnumerable<string>? seedPaths,
            long? preferredWorkspaceId = null,
            string? preferredWorkspaceName = null)
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Loading workspaces…";
                // Only workspaces where items can be created are offered; a workspace whose
                // AccessLevel is blank is kept as well rather than filtered out.
                var workspaces = (await _api.ListWorkspacesAsync())
                    .Where(w => w.CanCreateItems || string.IsNullOrWhiteSpace(w.AccessLevel))
                    .ToList();

                // Every listed workspace is recorded before the dialog opens, whether or not the
                // user goes on to import.
                foreach (var w in workspaces)
                    RememberWorkspaceInfo(w);

                // The overlay is lowered before the modal dialog is shown and raised again only
                // once an import is actually going ahead.
                IsLoading = false;
                // Picks the first workspace matching either a positive preferred id or,
                // case-insensitively, the preferred name; with id 7 and name "Ops", a workspace
                // with Id 7 or one named "ops" qualifies, whichever comes first in the list. It is
                // null when nothing matches or both preferences are absent.
                var preselected = workspaces.FirstOrDefault(w =>
                    (preferredWorkspaceId is > 0 && w.Id == preferredWorkspaceId)
                    || (!string.IsNullOrWhiteSpace(preferredWorkspaceName)
                        && string.Equals(w.Name, preferredWorkspaceName, StringComparison.OrdinalIgnoreCase)));

                var dialog = new ImportWindow(workspaces, seedPaths, preselected)
                {
                    Owner = Application.Current.MainWindow
                };
                // Cancelling, closing, or confirming with no files ends the import with nothing
                // sent to the service.
                if (dialog.ShowDialog() != true || dialog.SelectedFiles.Count == 0)
                    return;
                // An existing workspace must be chosen unless a new one is being created.
                if (!dialog.CreateNewWorkspace && dialog.SelectedWorkspace is null)
                    return;

                var packages = SheetImportPackager.BuildPackages(dialog.SelectedFiles);
                if (packages.Count == 0)
                {
                    MessageBox.Show("No Excel files were found to import.", "Import",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                IsLoading = true;
                long workspaceId;
                string workspaceName;
                // A new workspace is created only after at least one package exists, so a
                // selection with no Excel files never creates an empty workspace.
                if (dialog.CreateNewWorkspace)
                {
                    LoadingMessage = $"Creating workspace “{dialog.NewWorkspaceName}”…";
                    var created = await _api.CreateWorkspaceAsync(dialog.NewWorkspaceName);
                    RememberWorkspaceInfo(created);
                    workspaceId = created.Id;
                    workspaceName = created.Name;
                }
                else
                {
                    // The null-forgiving operator relies on the check above: when no new workspace
                    // is requested, SelectedWorkspace is non-null here.
                    workspaceId = dialog.SelectedWorkspace!.Id;
                    workspaceName = dialog.SelectedWorkspace.Name;
                }

                // Each package is imported in order. A failure partway stops the loop; sheets
                // already imported stay on the service and in _allSheets, but the workspace is not
                // shown.
                var importedSheets = new List<SheetItem>();
                var index = 0;
                foreach (var package in packages)
                {
                    index++;
                    // index is 1-based for display, e.g. "(2 of 5)" for the second of five
                    // packages.
                    LoadingMessage = $"Importing “{package.SheetName}” ({index} of {packages.Count})…";
                    var item = await _api.ImportSheetFromExcelAsync(workspaceId, package.SheetName, package.ExcelPath);
                    // The returned item is stamped with the target workspace id and name before
                    // FinalizeNewItem sees it.
                    item.WorkspaceId = workspaceId;
                    item.Location = workspaceName;
                    FinalizeNewItem(item);

                    if (package.AttachmentPaths.Count > 0)
                    {
                        LoadingMessage =
                            $"Restoring {package.AttachmentPaths.Count} attachment(s)…";
                        // Attachments and discussions are added only after the sheet exists, since
                        // both calls need its Id.
                        await _api.RestoreImportedAttachmentsAsync(item.Id, package.AttachmentPaths);
                    }

                    foreach (var discussion in package.Discussions)
                        await _api.AddSheetDiscussionAsync(item.Id, discussion);

                    // Inserted at the front, so after a multi-package import the last package's
                    // sheet is first in _allSheets.
                    _allSheets.Insert(0, item);
                    importedSheets.Add(item);
                }

                // Reached only when every package imported, so importedSheets holds at least one
                // sheet and the first one imported is passed to ShowWorkspace.
                ShowWorkspace(workspaceName, importedSheets.FirstOrDefault(), "Sheet");
                NavigateHomeRequested?.Invoke(this, EventArgs.Empty);
                StatusText = importedSheets.Count == 1
                    ? $"Imported “{importedSheets[0].Name}”."
                    : $"Imported {importedSheets.Count} sheet(s).";
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                MessageBox.Show(FormatApiPermissionMessage(ex, "import"),
                    "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs on the early returns after the dialog, where IsLoading is already
                // false.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Command enabling follows the CanDeleteWorkspace property.
        /// </summary>
        private bool CanRunDeleteWorkspace() => CanDeleteWorkspace;

        [RelayCommand(CanExecute = nameof(CanRunDeleteWorkspace))]
        private async Task DeleteWorkspaceAsync()
        {
            // The workspace is resolved from the current location; when none is found the command
            // does nothing.
            var workspace = FindWorkspaceForLocation();
            if (workspace is null)
                return;

            var confirm = new DeleteWorkspaceWindow(workspace.Name)
            {
                Owner = Application.Current.MainWindow
            };
            // Nothing is deleted unless the confirmation window returns true.
            if (confirm.ShowDialog() != true)
                return;

            try
            {
                IsLoading = true;
                LoadingMessage = $"Deleting workspace “{workspace.Name}”…";

                // Membership is captured now because IsInSelectedWorkspace reads SelectedLocation,
                // which is switched to "All" at the end, and these items are later removed from
                // _allSheets.
                var members = _allSheets
                    .Where(IsInSelectedWorkspace)
                    .ToList();

                try
                {
                    // One remote call is tried first; any exception from it leads to the
                    // item-by-item path below.
                    await _api.DeleteWorkspaceAsync(workspace.Id);
                }
                catch
                {
                    // Fallback: delete children one-by-one, then the workspace.
                    foreach (var sheet in members.Where(s => s.CanDelete))
                    {
                        // Each child is tried on its own; a failure is logged and the loop moves
                        // on, so one failed child does not stop the rest.
                        try
                        {
                            await _api.DeleteItemAsync(sheet);
                            TrashStore.Add(sheet);
                        }
                        catch (Exception childEx)
                        {
                            CrashLog.Write($"Delete workspace child {sheet.Id}: {childEx.Message}");
                        }
                    }
                    // The workspace delete is retried after the children; if it throws again, the
                    // outer catch reports it and _allSheets, _workspaces and _trashSheets are left
                    // as they were.
                    await _api.DeleteWorkspaceAsync(workspace.Id);
                }

                // Snapshot each item into local Deleted Items once Smartsheet has removed the
                // workspace (a child deleted on its own above is recorded at once), so an item
                // that was never deleted gets no local entry.
                foreach (var sheet in members.Where(s => s.CanDelete))
                    TrashStore.Add(sheet);
                // Pulls the newly stored snapshots into _trashSheets so Deleted Items lists them
                // without a remote refresh.
                MergeLocalTrashIntoList();

                // Removal goes by Id, not by reference, so any entry in _allSheets with a member's
                // Id is dropped.
                foreach (var item in members)
                    _allSheets.RemoveAll(s => s.Id == item.Id);
                _workspaces.RemoveAll(w => w.Id == workspace.Id);
                _knownWorkspaceNames.Remove(workspace.Name);
                // Clearing these lets EnsureTrashPrefetch run again.
                _trashPrefetched = false; // so the next visit to Deleted Items refreshes
                _trashPrefetchStarted = false;

                // Leaves the deleted workspace: mode, location options and selection are reset
                // before ApplyFilters runs, so filtering already uses "All".
                SetViewMode("All Items");
                RebuildLocationOptions();
                SelectedLocation = "All";
                ApplyFilters();
                StatusText = $"Deleted workspace “{workspace.Name}”.";
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                MessageBox.Show(FormatApiPermissionMessage(ex, "delete workspace"),
                    "Delete Workspace failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Decides whether an item belongs to the workspace named by SelectedLocation. Blank or
        /// "All" means no workspace is selected, so nothing matches; otherwise an exact location, a
        /// sub-folder path or the same workspace id counts.
        /// </summary>
        private bool IsInSelectedWorkspace(SheetItem item)
        {
            if (string.IsNullOrWhiteSpace(SelectedLocation)
                || string.Equals(SelectedLocation, "All", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(item.Location, SelectedLocation, StringComparison.OrdinalIgnoreCase))
                return true;
            // With SelectedLocation "Finance", a Location of "Finance / Q1" matches, while
            // "Finance2" does not, because the prefix requires " /".
            if (item.Location?.StartsWith(SelectedLocation + " /", StringComparison.OrdinalIgnoreCase) ?? false)
                return true;

            // Last resort for items whose Location text differs: their workspace id is compared
            // with that of the workspace resolved for the location.
            return item.WorkspaceId == FindWorkspaceForLocation()?.Id;
        }

        private void RememberWorkspace(string name)
        {
            // Names are stored trimmed, so " Ops " and "Ops" give the same value; blank names are
            // ignored.
            if (!string.IsNullOrWhiteSpace(name))
                _knownWorkspaceNames.Add(name.Trim());
        }

        /// <summary>
        /// Brings locally stored snapshots into the already loaded _trashSheets without a remote
        /// call.
        /// </summary>
        private void MergeLocalTrashIntoList()
        {
            // Only entries already in the list are relabelled here; snapshots inserted below keep
            // the Location they were stored with.
            foreach (var sheet in _trashSheets)
                sheet.Location = "Deleted Items";

            foreach (var item in TrashStore.GetItems().Where(SmartsheetTrashWebLoader.IsValidDeletedItem))
            {
                // An existing entry that IsTrashTwin pairs with the stored snapshot is the same
                // deleted item, even when its Id differs.
                var existing = _trashSheets.FirstOrDefault(s => IsTrashTwin(s, item));
                if (existing is not null)
                {
                    // The stored snapshot takes missing identity fields from the existing entry,
                    // and the entry gets back the shared ids and DeletedAt.
                    CopyTrashIdentity(item, existing);
                    // With differing ids the stored snapshot replaces the existing entry at the
                    // front; with the same id the existing entry keeps its position.
                    if (existing.Id != item.Id)
                    {
                        _trashSheets.Remove(existing);
                        _trashSheets.Insert(0, item);
                    }
                }
                else
                {
                    // Unmatched snapshots are inserted at the front, so the last one stored ends
                    // up first.
                    _trashSheets.Insert(0, item);
                }
            }
        }

        /// <summary>
        /// Returns true when two entries describe the same deleted item. Strong identifiers are
        /// tried first: the same Id, a TrashItemId equal to the other's TrashItemId or Id, then
        /// equal TrashUniqueId, before falling back to name and type.
        /// </summary>
        private static bool IsTrashTwin(SheetItem a, SheetItem b)
        {
            if (a.Id == b.Id)
                return true;

            if (a.TrashItemId is long aTrashId && (b.TrashItemId == aTrashId || b.Id == aTrashId))
                return true;
            if (b.TrashItemId is long bTrashId && (a.TrashItemId == bTrashId || a.Id == bTrashId))
                return true;

            if (!string.IsNullOrWhiteSpace(a.TrashUniqueId)
                && string.Equals(a.TrashUniqueId, b.TrashUniqueId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Without a shared identifier, a differing name or item type rules out a pair.
            if (!string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(a.ItemType, b.ItemType, StringComparison.OrdinalIgnoreCase))
                return false;

            // When both entries carry a workspace id, that comparison alone decides.
            if (a.WorkspaceId is long aWorkspaceId && b.WorkspaceId is long bWorkspaceId)
                return aWorkspaceId == bWorkspaceId;

            // Otherwise exactly one of the two ids must fall inside the IsInternalTrashId range:
            // ids 5_000_000_000 and 12_000_000_000 pair, while two ids both below 10_000_000_000
            // do not.
            return IsInternalTrashId(a.Id) != IsInternalTrashId(b.Id);
        }

        /// <summary>
        /// True only for ids above zero and below 10_000_000_000; zero and negative ids are
        /// outside.
        /// </summary>
        private static bool IsInternalTrashId(long id) => id > 0 && id < 10_000_000_000L;

        /// <summary>
        /// Fills gaps between two twin entries: TrashItemId, TrashUniqueId, TrashWorkspaceId and
        /// DeletedAt flow both ways, while the direct ids, Owner and WorkspaceId flow only into
        /// target. A value already set on either side is never overwritten.
        /// </summary>
        private static void CopyTrashIdentity(SheetItem target, SheetItem source)
        {
            // Filling target first and then source leaves both equal when only one had a value;
            // when both hold different values neither changes.
            target.TrashItemId ??= source.TrashItemId;
            source.TrashItemId ??= target.TrashItemId;
            if (string.IsNullOrWhiteSpace(target.TrashUniqueId))
                target.TrashUniqueId = source.TrashUniqueId;
            if (string.IsNullOrWhiteSpace(source.TrashUniqueId))
                source.TrashUniqueId = target.TrashUniqueId;
            if (string.IsNullOrWhiteSpace(target.TrashContainerDirectId))
                target.TrashContainerDirectId = source.TrashContainerDirectId;
            target.TrashWorkspaceId ??= source.TrashWorkspaceId;
            source.TrashWorkspaceId ??= target.TrashWorkspaceId;
            if (string.IsNullOrWhiteSpace(target.TrashWorkspaceDirectId))
                target.TrashWorkspaceDirectId = source.TrashWorkspaceDirectId;
            // The target's WorkspaceId prefers the source's TrashWorkspaceId over its WorkspaceId.
            target.WorkspaceId ??= source.TrashWorkspaceId ?? source.WorkspaceId;
            target.DeletedAt ??= source.DeletedAt;
            source.DeletedAt ??= target.DeletedAt;
            if (string.IsNullOrWhiteSpace(target.Owner))
                target.Owner = source.Owner;
        }

        /// <summary>
        /// Combines local snapshots and remote entries into one entry per deleted item: entries
        /// sharing an Id are merged first, then twins under different ids are paired, and the
        /// result is sorted newest deletion first.
        /// </summary>
        private static List<SheetItem> MergeTrashItems(IEnumerable<SheetItem> local, IEnumerable<SheetItem> remote)
        {
            // Folds incoming into current and returns current: blank fields are filled, DeletedAt
            // becomes the later of the two, and Location is set to Deleted Items.
            SheetItem Prefer(SheetItem current, SheetItem incoming)
            {
                // Each side first takes the other's DeletedAt if its own is missing, then the
                // later value wins: 10:00 and 11:00 leave current at 11:00.
                incoming.DeletedAt ??= current.DeletedAt;
                current.DeletedAt ??= incoming.DeletedAt;
                if (incoming.DeletedAt is DateTimeOffset incomingDeleted
                    && (current.DeletedAt is null || incomingDeleted > current.DeletedAt))
                    current.DeletedAt = incomingDeleted;

                if (string.IsNullOrWhiteSpace(current.Owner))
                    current.Owner = incoming.Owner;
                if (string.IsNullOrWhiteSpace(current.CreatedBy))
                    current.CreatedBy = incoming.CreatedBy;
                current.CreatedAt ??= incoming.CreatedAt;
                current.ModifiedAt ??= incoming.ModifiedAt;
                if (string.IsNullOrWhiteSpace(current.Permalink))
                    current.Permalink = incoming.Permalink;
                current.WorkspaceId ??= incoming.WorkspaceId;
                current.TrashItemId ??= incoming.TrashItemId;
                // Identity fields are also written back to incoming, so a dropped twin and the
                // kept entry end up sharing them.
                incoming.TrashItemId ??= current.TrashItemId;
                if (string.IsNullOrWhiteSpace(current.TrashUniqueId))
                    current.TrashUniqueId = incoming.TrashUniqueId;
                if (string.IsNullOrWhiteSpace(incoming.TrashUniqueId))
                    incoming.TrashUniqueId = current.TrashUniqueId;
                if (string.IsNullOrWhiteSpace(current.TrashContainerDirectId))
                    current.TrashContainerDirectId = incoming.TrashContainerDirectId;
                current.TrashWorkspaceId ??= incoming.TrashWorkspaceId;
                incoming.TrashWorkspaceId ??= current.TrashWorkspaceId;
                if (string.IsNullOrWhiteSpace(current.TrashWorkspaceDirectId))
                    current.TrashWorkspaceDirectId = incoming.TrashWorkspaceDirectId;
                current.WorkspaceId ??= incoming.TrashWorkspaceId ?? incoming.WorkspaceId;
                current.Location = "Deleted Items";
                return current;
            }

            var merged = new Dictionary<long, SheetItem>();
            // Remote entries come first, so for a shared Id the remote object is kept and the
            // local snapshot is folded into it.
            foreach (var item in remote.Concat(local).Where(SmartsheetTrashWebLoader.IsValidDeletedItem))
            {
                item.IsFavorite = false;
                merged[item.Id] = merged.TryGetValue(item.Id, out var existing) ? Prefer(existing, item) : item;
            }

            var candidates = merged.Values.ToList();
            var consumed = new HashSet<long>();
            foreach (var snapshot in candidates)
            {
                // Each entry starts at most one pairing; an entry already consumed as a twin is
                // skipped.
                if (!consumed.Add(snapshot.Id))
                    continue;

                // Only the first unconsumed twin still in the dictionary is paired with this
                // entry.
                var twin = candidates.FirstOrDefault(s =>
                    !consumed.Contains(s.Id) && merged.ContainsKey(s.Id) && IsTrashTwin(s, snapshot));
                if (twin is null)
                    continue;

                // The snapshot survives when it has CreatedAt or its Id is among the locally
                // stored ids; otherwise the twin survives and absorbs the snapshot's details.
                var keepSnapshot = snapshot.CreatedAt.HasValue || TrashStore.GetIds().Contains(snapshot.Id);
                var winner = keepSnapshot ? Prefer(snapshot, twin) : Prefer(twin, snapshot);
                var keepId = keepSnapshot ? snapshot.Id : twin.Id;
                var dropId = keepSnapshot ? twin.Id : snapshot.Id;
                // Prefer returns its first argument, so the winner keeps its own Id and stays
                // under keepId while the other Id is removed and marked consumed.
                merged[keepId] = winner;
                merged.Remove(dropId);
                consumed.Add(dropId);
            }

            // Entries without DeletedAt sort last; equal times are ordered by name,
            // case-insensitively.
            return merged.Values
                .OrderByDescending(i => i.DeletedAt ?? DateTimeOffset.MinValue)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Starts a background load of Deleted Items unless one is running or a list has already
        /// been loaded.
        /// </summary>
        private void EnsureTrashPrefetch()
        {
            if (_trashPrefetchStarted || _trashPrefetched)
                return;

            // The flag is set before the fire-and-forget call, so a second call made before the
            // task runs does not start another prefetch. It is reset when the run ends without a
            // prefetched list, which allows a retry.
            _trashPrefetchStarted = true;
            // The task is discarded; PrefetchTrashQuietAsync catches its own exceptions.
            _ = PrefetchTrashQuietAsync();
        }

        private async Task PrefetchTrashQuietAsync()
        {
            try
            {
                // Also set here so a direct call is marked the same way as one made through
                // EnsureTrashPrefetch.
                _trashPrefetchStarted = true;
                // No overlay and no message box; filters are re-applied only while Deleted Items
                // is being viewed.
                await RefreshTrashAsync(showOverlay: false, applyFiltersIfTrashView: true);
                // A refresh that kept the previous list, or logged its own error, leaves
                // _trashPrefetched false; the next call may then try again.
                _trashPrefetchStarted = false;
            }
            catch (OperationCanceledException)
            {
                // RefreshTrashAsync rethrows cancellation, which occurs when a newer run cancels
                // this one; clearing the flag lets a later call retry.
                _trashPrefetchStarted = false;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                _trashPrefetchStarted = false;
                // The status text changes only when the user is looking at Deleted Items.
                if (IsTrashView)
                    StatusText = "Could not load Deleted Items.";
            }
        }

        /// <summary>
        /// Rebuilds _trashSheets from local snapshots and a remote list taken from the
        /// LoadTrashFromWebRequested handler when one is attached, falling back to
        /// SmartsheetDeletedItemsClient when that yields nothing. An empty result never clears a
        /// list that already had items.
        /// </summary>
        private async Task RefreshTrashAsync(bool showOverlay = true, bool applyFiltersIfTrashView = true)
        {
            // An older run still in progress has its token cancelled; cancellation is rethrown at
            // each stage rather than logged.
            _trashCts?.Cancel();
            _trashCts = new CancellationTokenSource();
            var token = _trashCts.Token;

            try
            {
                if (showOverlay)
                {
                    IsLoading = true;
                    LoadingMessage = "Loading Smartsheet Deleted Items…";
                }
                else if (IsTrashView)
                {
                    // A quiet run shows progress only in the status bar, and only in the Deleted
                    // Items view.
                    StatusText = "Loading Deleted Items…";
                }

                // Copied before anything changes, so the old entries are known if the new result
                // turns out empty.
                var previous = _trashSheets.ToList();
                var local = TrashStore.GetItems().Where(SmartsheetTrashWebLoader.IsValidDeletedItem).ToList();
                IReadOnlyList<SheetItem> remote = Array.Empty<SheetItem>();
                var remoteAttempted = false;

                if (LoadTrashFromWebRequested is not null)
                {
                    try
                    {
                        if (showOverlay)
                            LoadingMessage = "Loading Smartsheet Deleted Items…";
                        remoteAttempted = true;
                        // Errors other than cancellation are logged and leave remote empty, so the
                        // client fallback below is tried.
                        remote = await LoadTrashFromWebRequested(token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception webEx)
                    {
                        CrashLog.Write(webEx);
                    }
                }

                // Reached when no handler is attached, when the handler failed, or when it
                // returned nothing.
                if (remote.Count == 0)
                {
                    try
                    {
                        remoteAttempted = true;
                        remote = await SmartsheetDeletedItemsClient.ListAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception apiEx)
                    {
                        CrashLog.Write(apiEx);
                    }
                }

                var mergedItems = MergeTrashItems(local, remote);
                // An empty merge with no remote entries keeps the previous list and leaves
                // _trashPrefetched unchanged; with 3 previous items, no local snapshots and both
                // remote loads failing, the 3 items stay and, in the Deleted Items view, "Trash ·
                // 3 item(s)" is shown.
                if (mergedItems.Count == 0 && previous.Count > 0 && remote.Count == 0)
                {
                    CrashLog.Write(
                        $"Trash refresh empty after {(remoteAttempted ? "failed" : "skipped")} remote; keeping {previous.Count} existing item(s).");
                    if (applyFiltersIfTrashView && IsTrashView)
                    {
                        ApplyFilters();
                        StatusText = $"Trash · {previous.Count} item(s)";
                    }
                    return;
                }

                // The list is cleared and refilled in place rather than replaced by a new list.
                _trashSheets.Clear();
                _trashSheets.AddRange(mergedItems);
                foreach (var sheet in _trashSheets)
                    sheet.Location = "Deleted Items";
                // Marks a completed load so EnsureTrashPrefetch does not start another.
                _trashPrefetched = true;

                if (applyFiltersIfTrashView && IsTrashView)
                {
                    ApplyFilters();
                    StatusText = $"Trash · {_trashSheets.Count} item(s)";
                    return;
                }

                // A quiet run outside the Deleted Items view only logs the count.
                if (!showOverlay)
                    CrashLog.Write($"Trash prefetched quietly: {_trashSheets.Count} item(s)");
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes to the caller; PrefetchTrashQuietAsync catches it there.
                throw;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                // Only an overlay run shows the error to the user; a quiet run just logs it.
                if (showOverlay)
                {
                    StatusText = "Could not load Trash.";
                    MessageBox.Show(ex.Message, "Trash", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // IsLoading is cleared only when this run raised it, so a quiet run never hides
                // another operation's overlay.
                if (showOverlay)
                    IsLoading = false;
            }
        }
    }
}
