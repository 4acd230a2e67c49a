/*
 * Backs the main window. It holds the full item list, the filter, view-mode and layout pickers,
 * and the sign-in state, and it runs the create and copy commands against the API client. Each
 * filter property change re-runs ApplyFilters, so the UI only has to set bound properties. Create
 * and copy follow the same path: list workspaces, keep the writable ones, show a modal dialog,
 * call the API, put the new item at the top of _allSheets and raise NavigateHomeRequested.
 * IsLoading is raised around each API wait and cleared in finally blocks, so the overlay does not
 * stay up after an error or a cancel.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SheetExplorer.Services;
using SheetExplorer.Models;
using SheetExplorer.Views;

namespace SheetExplorer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly ISmartsheetApiClient _api;
    /// <summary>
    /// Read by OnSelectedViewModeChanged. While true, a change to SelectedViewMode only updates the
    /// picker and starts no ApplyViewModeAsync.
    /// </summary>
    private bool _suppressViewMode;
    /// <summary>
    /// CancelLoading cancels this source and _trashCts. Each Cancel is wrapped in a try because
    /// calling Cancel on a disposed source throws ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _trashCts;
    /// <summary>
    /// RefreshAsync resets both prefetch flags so that EnsureTrashPrefetch runs again after a
    /// reload.
    /// </summary>
    private bool _trashPrefetched;
    private bool _trashPrefetchStarted;
    /// <summary>
    /// The unfiltered item list, exposed read-only as AllBrowseSheets. Create and copy insert new
    /// items at index 0, and FilteredSheets is what the selection logic reads.
    /// </summary>
    private readonly List<SheetItem> _allSheets = [];
    private readonly List<SheetItem> _trashSheets = [];
    /// <summary>
    /// Case-insensitive, so "Finance" and "finance" count as one workspace name.
    /// </summary>
    private readonly HashSet<string> _knownWorkspaceNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<WorkspaceInfo> _workspaces = [];
    private DispatcherTimer? _autoRefreshTimer;
    private const long SyntheticFormIdMarker = 3026418949592973312L; // 0x2A00000000000000
    private bool _autoRefreshRunning;
    private string _currentUserLabel = string.Empty;
    /// <summary>
    /// Both flags are set in the constructor when the saved layout is Visual. ShowVisualMap stays
    /// false while either one is true, and CancelLoading releases the hold through
    /// SetVisualMapHold(false).
    /// </summary>
    private bool _holdLoadingForVisualMap;
    private bool _deferVisualRebuild;
    private long _currentUserId;

    /// <summary>Synthetic row id for the Sheets tab shortcut.</summary>
    public const long SheetsFolderTabId = -1001;
    public const string SheetsFolderUrl = "https://app.smartsheet.com/folders/personal";

    /// <summary>
    /// AccountMapLabel is computed from the display name and the email, so a change to either one
    /// also notifies it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountMapLabel))]
    private string _userDisplayName = "Loading…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountMapLabel))]
    private string _userEmail = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedAccessLevel = "All";

    [ObservableProperty]
    private string _selectedOwnership = "All sheets";

    [ObservableProperty]
    private string _selectedItemType = "All";

    [ObservableProperty]
    private string _selectedLocation = "All";

    [ObservableProperty]
    private string _modifiedWithin = "Any time";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadingMessage = "Loading your Smartsheet items…";

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isTrashView;

    [ObservableProperty]
    private bool _isFavoritesView;

    [ObservableProperty]
    private SheetItem? _selectedSheet;

    [ObservableProperty]
    private int _selectedSheetCount;

    public IReadOnlyList<SheetItem> AllBrowseSheets => _allSheets;

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private bool _canExportSheets;

    [ObservableProperty]
    private bool _canBackupSheets;

    /// <summary>
    /// Both zip options start from the saved UserPrefs values.
    /// </summary>
    [ObservableProperty]
    private bool _zipEachSheet = UserPrefs.ZipBackup;

    [ObservableProperty]
    private bool _zipExport = UserPrefs.ZipExport;

    [ObservableProperty]
    private string _selectedViewMode = "All Items";

    [ObservableProperty]
    private string _lastRefreshedText = "Not yet refreshed";

    /// <summary>
    /// Starts from the saved layout. OnSelectedLayoutChanged writes every change back through
    /// SaveHomeLayout.
    /// </summary>
    [ObservableProperty]
    private string _selectedLayout = UserPrefs.HomeLayout;

    public ObservableCollection<SheetItem> FilteredSheets { get; } = new();
    public ObservableCollection<string> AccessLevels { get; } = new() { "All", "OWNER", "ADMIN", "EDITOR", "EDITOR_SHARE", "VIEWER", "COMMENTER" };
    public ObservableCollection<string> OwnershipOptions { get; } = new() { "All sheets", "Owned by me", "Shared with me" };
    public ObservableCollection<string> ItemTypeOptions { get; } = new() { "All", "Sheet", "Report", "Dashboard", "Form" };
    public ObservableCollection<string> LocationOptions { get; } = new() { "All" };
    public ObservableCollection<string> ViewModeOptions { get; } = new() { "All Items", "Favorite Items", "Deleted Items" };
    public ObservableCollection<string> LayoutOptions { get; } = new() { "Grid", "Visual" };
    public ObservableCollection<VisualOwnerGroup> VisualOwnerGroups { get; } = new();
    public ObservableCollection<string> ModifiedWithinOptions { get; } = new() { "Any time", "Last 7 days", "Last 30 days", "Last 90 days" };

    /// <summary>
    /// The comparison ignores case, so "visual" also selects the visual layout, and IsGridLayout is
    /// simply its opposite.
    /// </summary>
    public bool IsVisualLayout => string.Equals(SelectedLayout, "Visual", StringComparison.OrdinalIgnoreCase);
    public bool IsGridLayout => !IsVisualLayout;
    public bool ShowVisualMap => IsVisualLayout && !_holdLoadingForVisualMap && !_deferVisualRebuild;
    /// <summary>
    /// A bool view of SelectedLayout for a toggle. The setter assigns only on a real change:
    /// setting true while SelectedLayout is "grid" leaves it as it is.
    /// </summary>
    public bool UseGridLayout
    {
        get => IsGridLayout;
        set
        {
            var target = value ? "Grid" : "Visual";
            if (!string.Equals(SelectedLayout, target, StringComparison.OrdinalIgnoreCase))
                SelectedLayout = target;
        }
    }

    /// <summary>
    /// Prefers the part of the email before the first '@', so "ops@…" gives "ops (Account)". Next
    /// comes the display name, which is skipped while it still holds the "Loading…" placeholder.
    /// "Account" is the last fallback.
    /// </summary>
    public string AccountMapLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(UserEmail) && UserEmail.Contains('@'))
                return UserEmail.Split('@')[0] + " (Account)";
            if (!string.IsNullOrWhiteSpace(UserDisplayName) && UserDisplayName != "Loading…")
                return UserDisplayName + " (Account)";
            return "Account";
        }
    }

    /// <summary>
    /// Each filter setter re-filters at once. ObservableProperty calls these hooks only when the
    /// value actually changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilters();

    partial void OnSelectedAccessLevelChanged(string value) => ApplyFilters();

    partial void OnSelectedOwnershipChanged(string value) => ApplyFilters();

    partial void OnSelectedItemTypeChanged(string value) => ApplyFilters();

    partial void OnModifiedWithinChanged(string value) => ApplyFilters();

    /// <summary>Delete Workspace depends on the location picked.</summary>
    partial void OnSelectedLocationChanged(string value)
    {
        NotifyWorkspaceDeleteState();
        ApplyFilters();
    }

    partial void OnSelectedLayoutChanged(string value)
    {
        // These layout properties are computed and have no backing fields, so their change
        // notifications are raised here by hand.
        OnPropertyChanged(nameof(IsVisualLayout));
        OnPropertyChanged(nameof(IsGridLayout));
        OnPropertyChanged(nameof(UseGridLayout));
        OnPropertyChanged(nameof(ShowVisualMap));
        UserPrefs.SaveHomeLayout(value);
    }

    /// <summary>A mode picked in the view switch; SetViewMode's own change is suppressed.</summary>
    partial void OnSelectedViewModeChanged(string value)
    {
        // The task is discarded, so any exception inside ApplyViewModeAsync is not observed here.
        if (!_suppressViewMode)
            _ = ApplyViewModeAsync(value);
    }

    public MainViewModel(IAuthService auth, ISmartsheetApiClient api)
    {
        _auth = auth;
        _api = api;
        // Field initializers run before this body, so SelectedLayout already holds the saved
        // preference. Holding the map here keeps ShowVisualMap false until the first load releases
        // it.
        if (IsVisualLayout)
        {
            _holdLoadingForVisualMap = true;
            _deferVisualRebuild = true;
        }
    }

    public event EventHandler? SignedOut;
    public event EventHandler<SheetItem>? OpenInAppRequested;
    public event EventHandler? NavigateHomeRequested;
    public event EventHandler<SheetItem>? FocusItemRequested;
    public event Func<CancellationToken, Task<IReadOnlyList<SheetItem>>>? LoadTrashFromWebRequested;
    public event Func<SheetItem, CancellationToken, Task<bool>>? UndeleteFromWebRequested;

    public Task InitializeAsync() => LoadDataAsync(quiet: false);

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloads without a trash prefetch. In the trash view it then reloads trash with the
        // overlay shown; otherwise it clears the prefetch flags so EnsureTrashPrefetch starts
        // over.
        await LoadDataAsync(prefetchTrash: false, quiet: false);
        if (IsTrashView)
        {
            await RefreshTrashAsync(showOverlay: true);
        }
        else
        {
            _trashPrefetched = false;
            _trashPrefetchStarted = false;
            EnsureTrashPrefetch();
        }
    }

    [RelayCommand]
    private void CancelLoading()
    {
        try { _loadCts?.Cancel(); } catch { }
        try { _trashCts?.Cancel(); } catch { }
        SetVisualMapHold(false);
        IsLoading = false;
        ApplyFilters();
        // Replaces the status only when it is empty, still says Loading, or the trash view is
        // open. Otherwise a finished result message stays visible.
        if (string.IsNullOrWhiteSpace(StatusText) || StatusText.Contains("Loading", StringComparison.OrdinalIgnoreCase) || IsTrashView)
            StatusText = "Cancelled.";
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each assignment already re-filters through its change hook, but equal values raise
        // nothing. The final ApplyFilters therefore makes sure at least one pass runs even when
        // every filter was already at its default.
        SearchText = string.Empty;
        SelectedAccessLevel = "All";
        SelectedOwnership = "All sheets";
        SelectedItemType = "All";
        SelectedLocation = "All";
        ModifiedWithin = "Any time";
        SetViewMode("All Items");
        ApplyFilters();
    }

    [RelayCommand]
    private void OpenItem(SheetItem? item)
    {
        // A null argument falls back to the current row. With neither one set, the command does
        // nothing.
        item ??= SelectedSheet;
        if (item == null) return;
        var url = ResolveBrowserUrl(item);
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusText = "No link available for this item.";
            return;
        }

        // UseShellExecute is required on .NET to hand a URL to the default browser; without it
        // Process.Start treats the URL as an executable path.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        StatusText = "Opened in your browser. If Smartsheet asks you to sign in, that browser has its own login, separate from SheetExplorer.";
    }

    [RelayCommand]
    private void OpenByName(SheetItem? item)
    {
        item ??= SelectedSheet;
        if (item == null) return;

        // Items in the trash always open in the browser, whatever OpenNameInApp is set to.
        if (IsTrashView)
        {
            OpenItem(item);
            return;
        }

        if (UserPrefs.OpenNameInApp)
            OpenInApp(item);
        else
            OpenItem(item);
    }

    [RelayCommand]
    private void OpenSelectedSheet() => OpenByName(SelectedSheet);

    [RelayCommand]
    private async Task CreateItemAsync()
    {
        // The outer finally clears IsLoading on every exit, including a cancelled dialog and the
        // early WorkspaceOnly return. The inner catch logs every failure and shows it, including
        // the wrapped dialog error.
        try
        {
            CreateItemWindow createWindow;
            SheetItem created;
            try
            {
                IsLoading = true;
                LoadingMessage = "Loading workspaces…";
                var pickerWorkspaces = await _api.ListWorkspacesAsync();
                // A blank AccessLevel is treated as writable. Only workspaces that report an
                // access level and deny creation are dropped.
                var workspacesForWindow = pickerWorkspaces
                    .Where(w => w.CanCreateItems || string.IsNullOrWhiteSpace(w.AccessLevel))
                    .ToList();
                // Cleared before the modal dialog so that the loading overlay does not sit behind
                // it.
                IsLoading = false;

                try
                {
                    createWindow = new CreateItemWindow(workspacesForWindow)
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                }
                catch (Exception uiEx)
                {
                    throw new InvalidOperationException($"Could not open Create dialog: {uiEx.Message}", uiEx);
                }

                // A cancelled dialog or a missing result returns here, and the outer finally still
                // runs.
                if (createWindow.ShowDialog() != true || createWindow.Result == null)
                    return;

                var spec = createWindow.Result;
                IsLoading = true;

                // The workspace is created first. When only a workspace is wanted, the method
                // stops after showing it. Otherwise the new id is written into spec.WorkspaceId,
                // and the override wins over the picked workspace: with workspace 5 picked and new
                // workspace 42 created, the item goes into 42.
                if (spec.CreateNewWorkspace)
                {
                    LoadingMessage = $"Creating workspace “{spec.NewWorkspaceName}”…";
                    var newWorkspace = await _api.CreateWorkspaceAsync(spec.NewWorkspaceName);
                    RememberWorkspaceInfo(newWorkspace);

                    if (spec.WorkspaceOnly)
                    {
                        ShowWorkspace(newWorkspace.Name, null, null);
                        StatusText = $"Created workspace “{newWorkspace.Name}”.";
                        return;
                    }

                    spec.WorkspaceId = newWorkspace.Id;
                }

                LoadingMessage = $"Creating “{spec.Name}”…";
                // Every type except "Dashboard", including the default "Sheet", goes through
                // CreateSheetAsync with the chosen SheetView.
                if (spec.ItemType == "Dashboard")
                {
                    created = await _api.CreateDashboardAsync(spec.WorkspaceId, spec.Name);
                }
                else
                {
                    created = await _api.CreateSheetAsync(spec.WorkspaceId, spec.Name, spec.SheetView);
                }

                created.IsFavorite = false;
                created.WorkspaceId = spec.WorkspaceId;
                // If the id is not in the picker list, for example 0, Location is null.
                // ShowWorkspace then falls back to "All" and no name is remembered.
                created.Location = spec.CreateNewWorkspace
                    ? spec.NewWorkspaceName
                    : workspacesForWindow.FirstOrDefault(w => w.Id == spec.WorkspaceId)?.Name;
                if (!string.IsNullOrWhiteSpace(created.Location))
                    RememberWorkspace(created.Location);
                FinalizeNewItem(created);
                // The new item goes to the top of the full list before the view switches to its
                // workspace, so it is present when that view is shown.
                _allSheets.Insert(0, created);
                ShowWorkspace(created.Location ?? "All", created, created.ItemType);
                NavigateHomeRequested?.Invoke(this, EventArgs.Empty);
                StatusText = $"Created “{created.Name}”.";
            }
            catch (Exception apiEx)
            {
                CrashLog.Write(apiEx);
                MessageBox.Show(
                    FormatApiPermissionMessage(apiEx, "create"),
                    "Create failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanReplicateSelected))]
    private async Task ReplicateSelectedAsync()
    {
        var source = GetReplicateTarget();
        // Copy needs exactly one target and is not offered in the trash view. Forms are turned
        // away before any API call.
        if (source == null || IsTrashView)
            return;

        if (source.ItemType == "Form")
        {
            MessageBox.Show(
                "Forms can’t be copied from SheetExplorer yet.",
                "Copy",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<WorkspaceInfo> workspaces;
        try
        {
            IsLoading = true;
            LoadingMessage = "Loading workspaces…";
            var all = await _api.ListWorkspacesAsync();
            workspaces = all
                .Where(w => w.CanCreateItems || string.IsNullOrWhiteSpace(w.AccessLevel))
                .ToList();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.Message, "Copy", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            // Cleared before the dialog opens. An error while listing workspaces has already
            // returned after its message box.
            IsLoading = false;
        }

        var dialog = new DuplicateItemWindow(source, workspaces)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true || dialog.Result == null)
            return;

        var spec = dialog.Result;
        try
        {
            IsLoading = true;
            var destinationWorkspaceId = spec.WorkspaceId;
            var destinationWorkspaceName = spec.WorkspaceName;

            // A null WorkspaceId means the same workspace as the original. When the user is not
            // the owner, a destination is asked for up front instead of letting the API guess.
            if (!destinationWorkspaceId.HasValue && !source.IsOwnerAccess)
            {
                var picked = await PickWorkspaceForCopyAsync(
                    $"“{source.Name}” isn’t in a workspace you own. Choose where to put the copy.");
                // Closing the picker aborts the copy. The finally still resets IsLoading and the
                // selection count.
                if (picked == null)
                    return;
                destinationWorkspaceId = picked.Id;
                destinationWorkspaceName = picked.Name;
            }

            LoadingMessage = $"Copying “{source.Name}”…";
            SheetItem copy;
            try
            {
                copy = await _api.CopyItemAsync(source, destinationWorkspaceId, spec.Name);
            }
            catch (Exception ex) when (!destinationWorkspaceId.HasValue && (SmartsheetApiClient.IsForbiddenError(ex) ||
                ex.Message.Contains("Could not determine where to place the copy", StringComparison.OrdinalIgnoreCase)))
            {
                // Cleared so that the picker is not covered by the overlay, then set again before
                // the retry.
                IsLoading = false;
                var picked = await PickWorkspaceForCopyAsync(
                    $"Choose a workspace for the copy of “{source.Name}”.");
                if (picked == null)
                    return;
                destinationWorkspaceId = picked.Id;
                destinationWorkspaceName = picked.Name;
                IsLoading = true;
                LoadingMessage = $"Copying “{source.Name}”…";
                copy = await _api.CopyItemAsync(source, destinationWorkspaceId, spec.Name);
            }

            copy.IsFavorite = false;
            // Without a chosen destination, the copy inherits the source's workspace and location:
            // a source in workspace 7 named "Ops" gives a copy listed under 7 and "Ops".
            copy.WorkspaceId = destinationWorkspaceId ?? source.WorkspaceId;
            copy.Location = destinationWorkspaceName ?? source.Location;
            copy.DefaultView = source.DefaultView;
            copy.IsSelected = false;

            FinalizeNewItem(copy);
            // Leaves the trash view and rebuilds the location list so that a new workspace name
            // appears in it. ApplyFilters runs before HighlightItem so the copy is in
            // FilteredSheets.
            IsTrashView = false;
            _allSheets.Insert(0, copy);
            RebuildLocationOptions();
            ApplyFilters();
            HighlightItem(copy);
            NavigateHomeRequested?.Invoke(this, EventArgs.Empty);
            StatusText = $"Copied “{source.Name}” → “{copy.Name}”.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(
                FormatApiPermissionMessage(ex, "copy"),
                "Copy failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
            RefreshSelectionCount();
        }
    }

    /// <summary>
    /// Forbidden errors get re-sign-in and workspace guidance followed by the raw message. Every
    /// other error is shown as it is. The action word reads, for example, "blocked this copy".
    /// </summary>
    private static string FormatApiPermissionMessage(Exception ex, string action)
    {
        if (SmartsheetApiClient.IsForbiddenError(ex))
        {
            return
                $"Smartsheet blocked this {action} (not authorized).\n\n" +
                "Usually this means SheetExplorer needs updated permissions.\n" +
                "Sign out, sign in again (approve the new access), then retry.\n\n" +
                "Also pick a workspace where you are Owner or Admin.\n\n" +
                ex.Message;
        }

        return ex.Message;
    }

    /// <summary>
    /// Returns null when no workspace is writable, when the picker is cancelled, or when listing
    /// fails. Each of these cases has already been reported to the user, so callers treat null as a
    /// silent abort.
    /// </summary>
    private async Task<WorkspaceInfo?> PickWorkspaceForCopyAsync(string prompt)
    {
        try
        {
            var all = await _api.ListWorkspacesAsync();
            var writable = all
                .Where(w => w.CanCreateItems || string.IsNullOrWhiteSpace(w.AccessLevel))
                .ToList();
            if (writable.Count == 0)
            {
                MessageBox.Show(
                    "No workspaces were found where you can create items.\n\n" +
                    "Create a workspace in Smartsheet (or get Admin access), then try again.",
                    "Copy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return null;
            }

            var picker = new PickWorkspaceWindow(writable, prompt)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            return picker.ShowDialog() == true ? picker.SelectedWorkspace : null;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.Message, "Copy", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Allowed with exactly one checked row, or with none checked and a current row. Two checked
    /// rows disable the command. Only FilteredSheets is inspected, the same rule GetReplicateTarget
    /// uses.
    /// </summary>
    private bool CanReplicateSelected()
    {
        if (IsTrashView) return false;
        var selectedCount = FilteredSheets.Count(s => s.IsSelected);
        return selectedCount == 1 || (selectedCount == 0 && SelectedSheet != null);
    }

    private SheetItem? GetReplicateTarget()
    {
        var checkedOnly = FilteredSheets.Where(s => s.IsSelected).ToList();
        if (checkedOnly.Count == 1)
            return checkedOnly[0];
        // Several checked rows give no target, rather than falling back to the current row.
        if (checkedOnly.Count > 0)
            return null;
        return SelectedSheet;
    }
}
