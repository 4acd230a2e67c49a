/*
 * Lets the user see and change who can reach one sheet item, either on the item itself or on its
 * workspace, as chosen by the toggle. When the window loads it fetches the signed-in user, then
 * the share list, then the publish status, in that order so each row can be marked as the user's
 * own. Every add, update, remove and general-access change calls the API client with the current
 * target, and SetBusy locks the controls while a call runs. Two suppress flags keep list and
 * combo-box refreshes made in code from being sent back as user edits.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

public partial class ShareWindow : Window
{
    private readonly ISmartsheetApiClient _api;
    private readonly SheetItem _item;
    /// <summary>
    /// Set when Loaded fires; until then, target toggles and general-access changes raised while
    /// the XAML is built make no API calls.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True while the Shares list is rebuilt, so the per-row access pickers firing SelectionChanged
    /// as rows are added or removed are not saved as edits.
    /// </summary>
    private bool _suppressAccessSave;
    /// <summary>
    /// True while LoadPublishAsync sets GeneralAccessBox, so that assignment is not treated as a
    /// user choice and published back.
    /// </summary>
    private bool _suppressGeneralAccess;
    /// <summary>
    /// Used only to flag the user's own share row; stays null if the lookup fails, and then no row
    /// is flagged.
    /// </summary>
    private string? _currentUserEmail;

    public ObservableCollection<ShareInfo> Shares { get; } = new();

    /// <summary>
    /// Access values offered for binding; the selected string is passed to the API unchanged.
    /// </summary>
    public IReadOnlyList<string> AccessLevels { get; } = new[]
    {
        "VIEWER",
        "COMMENTER",
        "EDITOR",
        "EDITOR_SHARE",
        "ADMIN",
    };

    public ImageSource? HeaderIcon { get; }

    public ImageSource? WorkspaceIcon { get; }

    public string WorkspaceName { get; }

    public string ItemName { get; }

    /// <summary>
    /// True for owners or for ADMIN access in any letter case; it gates every editing control here
    /// and in SetBusy.
    /// </summary>
    public bool CanManage { get; }

    /// <summary>
    /// Checked means the workspace is the share target; unchecked or indeterminate means the item.
    /// </summary>
    private bool UseWorkspace => UseWorkspaceBox.IsChecked == true;

    public ShareWindow(ISmartsheetApiClient api, SheetItem item)
    {
        _api = api;
        _item = item;

        HeaderIcon = item.PropertiesIcon;
        WorkspaceIcon = ItemTypeIcons.Get("Workspace");
        WorkspaceName = WorkspaceLabel(item);
        ItemName = item.Name;
        CanManage = item.IsOwnerAccess || string.Equals(item.AccessLevel, "ADMIN", StringComparison.OrdinalIgnoreCase);

        // The get-only properties above are assigned first, so the bindings see their values once
        // DataContext is set.
        InitializeComponent();
        DataContext = this;

        // The workspace target is offered only for a positive workspace id; a null or zero id
        // leaves the item as the only target.
        UseWorkspaceBox.IsEnabled = item.WorkspaceId is > 0;
        WorkspaceChip.IsEnabled = UseWorkspaceBox.IsEnabled;
        UseWorkspaceBox.ToolTip = UseWorkspaceBox.IsEnabled
            ? "Slide left for the workspace, right for this item"
            : "This item's workspace is not available to your account";

        AddButton.IsEnabled = CanManage;
        EmailBox.IsEnabled = CanManage;
        NewAccessBox.IsEnabled = CanManage;
        GeneralAccessBox.IsEnabled = CanManage;
        CopyLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(item.Permalink);
        UpdateTargetHint();

        // The awaits run one after another, so _currentUserEmail is set, or left null, before
        // share rows are marked.
        Loaded += async (_, _) =>
        {
            _initialized = true;
            await LoadCurrentUserAsync();
            await LoadSharesAsync();
            await LoadPublishAsync();
        };
    }

    /// <summary>
    /// Takes the workspace name as the text of Location before the first " /". Example: "Finance /
    /// Budgets" gives "Finance"; "Finance" with no separator is returned whole, as is a string
    /// starting with the separator; blank or null gives a fixed placeholder.
    /// </summary>
    private static string WorkspaceLabel(SheetItem item)
    {
        var location = item.Location?.Trim();
        if (string.IsNullOrWhiteSpace(location))
            return "Workspace unavailable";

        var slash = location.IndexOf(" /", StringComparison.Ordinal);
        return slash > 0 ? location[..slash].Trim() : location;
    }

    private async Task LoadCurrentUserAsync()
    {
        // A failure is logged and swallowed, so shares still load, only with no row marked as the
        // user's.
        try
        {
            var me = await _api.GetCurrentUserAsync();
            _currentUserEmail = me.Email;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    private async Task LoadSharesAsync()
    {
        try
        {
            SetBusy(true, "Loading access…");
            StatusText.Text = string.Empty;
            // The target is read at call time, so a reload after the toggle moves fetches the
            // other target's list.
            var shares = await _api.ListSharesAsync(_item, UseWorkspace);

            // Set before Clear so the pickers of removed and new rows cannot send updates; the
            // finally block resets it.
            _suppressAccessSave = true;
            Shares.Clear();
            foreach (var share in shares)
            {
                // Case-insensitive match against the signed-in email; a blank or unknown email
                // never matches.
                share.IsYou = !string.IsNullOrWhiteSpace(_currentUserEmail)
                    && string.Equals(share.Email, _currentUserEmail, StringComparison.OrdinalIgnoreCase);
                Shares.Add(share);
            }

            // Singular only for exactly one; zero shows "0 people".
            PeopleCountText.Text = Shares.Count == 1
                ? "1 person"
                : $"{Shares.Count} people";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            // Rows of the previous target are dropped, so no share id is sent against this one.
            _suppressAccessSave = true;
            Shares.Clear();
            PeopleCountText.Text = string.Empty;
            MessageBox.Show(this, ex.Message, "Share access", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _suppressAccessSave = false;
            SetBusy(false);
        }
    }

    private async Task LoadPublishAsync()
    {
        try
        {
            _suppressGeneralAccess = true;
            var status = await _api.GetPublishStatusAsync(_item);
            // Only an explicit true shows "Anyone with the link"; null stays Restricted.
            GeneralAccessBox.SelectedIndex = status.AnyoneWithLink == true ? 1 : 0;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            // On failure the box falls back to Restricted, still under suppression, so nothing is
            // written back.
            GeneralAccessBox.SelectedIndex = 0;
        }
        finally
        {
            _suppressGeneralAccess = false;
        }
    }

    /// <summary>
    /// Checks the toggle and stops the click there; ignored while the toggle is disabled for lack
    /// of a workspace or while busy.
    /// </summary>
    private void WorkspaceTarget_OnClick(object? sender, MouseButtonEventArgs e)
    {
        if (!UseWorkspaceBox.IsEnabled)
            return;

        UseWorkspaceBox.IsChecked = true;
        e.Handled = true;
    }

    /// <summary>
    /// The item is always a valid target, so no enablement check is needed.
    /// </summary>
    private void ItemTarget_OnClick(object? sender, MouseButtonEventArgs e)
    {
        UseWorkspaceBox.IsChecked = false;
        e.Handled = true;
    }

    /// <summary>
    /// The hint updates at once, but shares reload only after Loaded, so toggle events during XAML
    /// setup do not hit the API.
    /// </summary>
    private async void ShareTarget_OnChanged(object? sender, RoutedEventArgs e)
    {
        UpdateTargetHint();
        if (_initialized)
            await LoadSharesAsync();
    }

    private void UpdateTargetHint()
    {
        // Controls can still be null if this runs while InitializeComponent is building the
        // window.
        if (TargetHintText is null || UseWorkspaceBox is null)
            return;

        TargetHintText.Text = UseWorkspace
            ? $"Changes apply to workspace “{WorkspaceName}”."
            : $"Changes apply only to this {_item.ItemType.ToLowerInvariant()}.";
    }

    private async void AddShare_OnClick(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Only a loose check: at least four characters including an "@". Example: "a@bc" passes,
        // "ab@" fails on length.
        if (!email.Contains('@', StringComparison.Ordinal) || email.Length < 4)
        {
            MessageBox.Show(this, "Enter a valid email address.", "Share", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Falls back to VIEWER when nothing is selected.
        var access = NewAccessBox.SelectedItem as string ?? "VIEWER";

        try
        {
            SetBusy(true, "Sharing…");
            await _api.AddShareAsync(_item, UseWorkspace, email, access);
            EmailBox.Clear();
            // The list is fetched again rather than extended locally; the status is set afterwards
            // because LoadSharesAsync clears StatusText.
            await LoadSharesAsync();
            StatusText.Text = $"Shared with {email}.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Could not share", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Access_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips rebuild-time changes and any change with no removed item, such as a first
        // selection, so only a move from one value to another is saved.
        if (_suppressAccessSave || e.RemovedItems.Count == 0)
            return;

        // Owner rows and rows with no id are left alone.
        if (sender is not ComboBox box || box.DataContext is not ShareInfo share || share.IsOwner || string.IsNullOrWhiteSpace(share.Id))
            return;

        try
        {
            SetBusy(true, "Updating access…");
            await _api.UpdateShareAsync(_item, UseWorkspace, share.Id!, share.AccessLevel);
            StatusText.Text = $"Updated access for {share.DisplayName}.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Could not update access", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the list is fetched again, so the row shows the fetched access level.
            await LoadSharesAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RemoveShare_OnClick(object sender, RoutedEventArgs e)
    {
        // The row's ShareInfo comes from the button's Tag; owner rows and rows without an id are
        // ignored.
        if (sender is not Button element || element.Tag is not ShareInfo share || share.IsOwner || string.IsNullOrWhiteSpace(share.Id))
            return;

        // No is the default button; only an explicit Yes goes on to delete.
        if (MessageBox.Show(
                this,
                $"Remove access for {share.DisplayName}?",
                "Remove access",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            SetBusy(true, "Removing access…");
            await _api.DeleteShareAsync(_item, UseWorkspace, share.Id!);
            // Removed locally instead of reloading, so the count is recomputed here with the same
            // rule as LoadSharesAsync.
            Shares.Remove(share);
            PeopleCountText.Text = Shares.Count == 1
                ? "1 person"
                : $"{Shares.Count} people";
            StatusText.Text = $"Removed access for {share.DisplayName}.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Could not remove access", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void GeneralAccess_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes before Loaded, those made by LoadPublishAsync, and all changes when the
        // user cannot manage.
        if (!_initialized || _suppressGeneralAccess || !CanManage)
            return;

        // Link access is turned on only when the selected ComboBoxItem's Tag is exactly "anyone";
        // any other item means restricted.
        var anyone = GeneralAccessBox.SelectedItem is ComboBoxItem item
                     && item.Tag is string tag
                     && tag == "anyone";

        try
        {
            SetBusy(true, "Updating general access…");
            await _api.SetPublishEnabledAsync(_item, anyone);
            StatusText.Text = anyone
                ? "Anyone with the link can view this item."
                : "Access is restricted to people listed below.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Could not update general access", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Reloads the publish status so the box shows the fetched state again.
            await LoadPublishAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void CopyLink_OnClick(object sender, RoutedEventArgs e)
    {
        var link = _item.Permalink;
        if (string.IsNullOrWhiteSpace(link))
        {
            MessageBox.Show(this, "This item does not have a link yet.", "Copy link", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard;
            // the error is logged and a generic message shown.
            Clipboard.SetText(link);
            StatusText.Text = "Link copied.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, "Could not copy the link.", "Copy link", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets every interactive control at once; with busy false each goes back to its normal rule
    /// (workspace id, CanManage, permalink), so these rules must match the constructor's. A
    /// non-admin's AddButton stays disabled both while busy and afterwards.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        // ?? binds tighter than ?:, so a busy call with no message shows "Working…".
        LoadingText.Text = busy ? message ?? "Working…" : string.Empty;
        SharesList.IsEnabled = !busy;
        UseWorkspaceBox.IsEnabled = !busy && _item.WorkspaceId is > 0;
        WorkspaceChip.IsEnabled = UseWorkspaceBox.IsEnabled;
        ItemChip.IsEnabled = !busy;
        AddButton.IsEnabled = !busy && CanManage;
        EmailBox.IsEnabled = !busy && CanManage;
        NewAccessBox.IsEnabled = !busy && CanManage;
        GeneralAccessBox.IsEnabled = !busy && CanManage;
        CopyLinkButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_item.Permalink);
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
