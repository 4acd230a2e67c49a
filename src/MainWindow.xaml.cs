/*
 * Code-behind for the main window: it gates the app on a license check, drives sign-in through a
 * login overlay, and keeps row selection in step between the sheets grid, its checkboxes, the
 * visual map and the view model. Sign-in runs in a fixed order: BeginSignInAsync calls
 * EnsureLicensed, shows the overlay and awaits the auth service, then LoadLibraryAsync hides the
 * overlay and loads the sheets. Items opened "in App" get their own tab with a WebView2, tracked
 * in three dictionaries keyed by item Id. Only the selected tab's browser sits inside its tab;
 * every other browser is parked in WebViewPark until its tab is selected again. The _handling…
 * flags stop selection events that the code raises itself from collapsing a multi-selection.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SheetExplorer.ViewModels;
using SheetExplorer.Views;
using DALRIRIO.Licensing;

namespace SheetExplorer;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ISmartsheetApiClient _api;
    private readonly IAuthService _auth;
    private readonly LicenseService _license;

    /// <summary>
    /// Takes its services by injection and subscribes to grid, view-model and login events. It then
    /// runs the column, select-all and license refreshes once, because the handlers only fire on
    /// later changes.
    /// </summary>
    public MainWindow(MainViewModel viewModel, ISmartsheetApiClient api, IAuthService auth, LicenseService license)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _api = api;
        _auth = auth;
        _license = license;
        DataContext = _viewModel;
        // The returned task is discarded. BeginSignInAsync catches its own failures and shows
        // them, so nothing is left unobserved here.
        EmbeddedLoginHost.RequestSignIn += (_, _) => _ = BeginSignInAsync();
        Loaded += OnLoaded;
        SheetsGrid.ContextMenuOpening += SheetsGrid_OnContextMenuOpening;
        // A grid may have no context menu. When it has one, Opened refreshes the menu again after
        // WPF has set its placement target, which is the last fallback UpdateContextMenuItems uses
        // to find the item.
        if (SheetsGrid.ContextMenu != null)
            SheetsGrid.ContextMenu.Opened += (_, _) => UpdateContextMenuItems();
        _viewModel.OpenInAppRequested += (_, item) => _ = OpenInAppTabAsync(item);
        _viewModel.NavigateHomeRequested += (_, _) =>
        {
            // The Home tab is only selected if it is still among the tabs.
            if (MainTabs.Items.Contains(HomeTab))
                MainTabs.SelectedItem = HomeTab;
        };
        _viewModel.FocusItemRequested += (_, item) =>
        {
            // Background priority lets pending binding and layout run first, so the row for the
            // item exists before it is selected and scrolled into view.
            Dispatcher.BeginInvoke(() =>
            {
                SheetsGrid.SelectedItem = item;
                SheetsGrid.ScrollIntoView(item);
                SheetsGrid.Focus();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        _viewModel.LoadTrashFromWebRequested += LoadTrashFromWebAsync;
        _viewModel.UndeleteFromWebRequested += UndeleteFromWebAsync;
        _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        _viewModel.FilteredSheets.CollectionChanged += (_, _) => UpdateSelectAllBox();
        // Only the PropertyChanged handler is detached on close. The injected view model can
        // outlive this window and would otherwise keep calling into it.
        Closed += (_, _) => _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        UpdateTrashColumns();
        UpdateSelectAllBox();
        RefreshLicenseStatus();
    }

    /// <summary>
    /// Opens the license dialog modally. RefreshLicenseStatus is passed in as a callback so the key
    /// icon can update while the dialog is open, and it runs once more after the dialog closes.
    /// CloseHostIfTestKeyBlocked is the last call, after that refresh.
    /// </summary>
    public void ShowLicense()
    {
        var vm = new LicenseViewModel(_license, RefreshLicenseStatus);
        vm.UseBrand("Sheet Explorer", ApplicationLogo());

        Window window = new LicenseWindow(vm) { Owner = this };
        window.ShowDialog();
        RefreshLicenseStatus();
        _license.CloseHostIfTestKeyBlocked();
    }

    private void License_OnClick(object sender, RoutedEventArgs e) => ShowLicense();

    /// <summary>
    /// Loads the header logo from the app's resources. OnLoad decodes the image fully during
    /// EndInit, and Freeze makes it immutable so it can be shared across threads.
    /// </summary>
    private static ImageSource ApplicationLogo()
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/app-logo-header.png", UriKind.Absolute);
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Synchronizes the license and reads the status. If the license doesn't allow use, it shows
    /// the dialog once and returns the status as it stands after the dialog closes. Callers abort
    /// their work when this returns false.
    /// </summary>
    private bool EnsureLicensed()
    {
        _license.CheckAndSynchronize();
        RefreshLicenseStatus();
        if (_license.Status.AllowsAppUse)
            return true;

        ShowLicense();
        return _license.Status.AllowsAppUse;
    }

    private void RefreshLicenseStatus()
    {
        // The status clock is refreshed before Status is read, so the icon color reflects the
        // current status rather than a stale one.
        _license.RefreshStatusClock();
        LicenseKeyIcon.Foreground = _license.Status.AllowsAppUse ? LicensedBrush : UnlicensedBrush;
    }

    /// <summary>
    /// Shared frozen brushes used to color the license key icon for the licensed and unlicensed
    /// states.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush LicensedBrush = Freeze(46, 139, 87);
    private static readonly System.Windows.Media.SolidColorBrush UnlicensedBrush = Freeze(192, 57, 43);

    /// <summary>
    /// Builds an opaque brush from RGB bytes and freezes it so the static instances can be shared.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The window handle first exists at this point, so this is the earliest moment
    /// TryGetWorkingArea can query the monitor. Before this the handle is zero and the primary work
    /// area would be used.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        FitToWorkingArea();
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public int cbSize;
        public RectNative rcMonitor;
        public RectNative rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectNative
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Win32 MONITOR_DEFAULTTONEAREST: if the window isn't on any monitor, the nearest monitor is
    /// returned instead of none.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Sizes the window to fill the work area of its monitor, falling back to the primary work
    /// area. Work areas under 640×480 are left alone, so the window keeps its XAML size. MinWidth
    /// and MinHeight are lowered first so that a larger minimum can't push the window past the
    /// screen.
    /// </summary>
    private void FitToWorkingArea()
    {
        var work = TryGetWorkingArea() ?? SystemParameters.WorkArea;
        if (work.Width < 640 || work.Height < 480)
            return;

        WindowStartupLocation = WindowStartupLocation.Manual;
        MinWidth = Math.Min(MinWidth, work.Width);
        MinHeight = Math.Min(MinHeight, work.Height);
        Width = work.Width;
        Height = work.Height;
        Left = work.Left;
        Top = work.Top;
    }

    private Rect? TryGetWorkingArea()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return null;

        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        // Win32 requires cbSize to be set to the struct size before GetMonitorInfo, or the call
        // fails.
        var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            return null;

        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null)
            return null;

        // The monitor rectangle is in physical pixels, and WPF sizes are in device-independent
        // units. At 150% scaling a work area of 0,0 to 2880,1800 pixels becomes 0,0 to 1920,1200
        // units.
        var device = source.CompositionTarget.TransformFromDevice;
        var topLeft = device.Transform(new System.Windows.Point(info.rcWork.Left, info.rcWork.Top));
        var bottomRight = device.Transform(
            new System.Windows.Point(info.rcWork.Right, info.rcWork.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// A change to IsTrashView updates both the column set and the select-all box. A change to
    /// SelectedSheetCount updates only the box.
    /// </summary>
    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsTrashView))
            UpdateTrashColumns();
        if (e.PropertyName is nameof(MainViewModel.SelectedSheetCount) or nameof(MainViewModel.IsTrashView))
            UpdateSelectAllBox();
    }

    /// <summary>
    /// The trash view hides the favorite and share columns and shows the deleted column. The normal
    /// view does the reverse.
    /// </summary>
    private void UpdateTrashColumns()
    {
        FavoriteColumn.Visibility = _viewModel.IsTrashView ? Visibility.Collapsed : Visibility.Visible;
        ShareColumn.Visibility = _viewModel.IsTrashView ? Visibility.Collapsed : Visibility.Visible;
        DeletedColumn.Visibility = _viewModel.IsTrashView ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LayoutGridChip_OnClick(object sender, MouseButtonEventArgs e) =>
        _viewModel.UseGridLayout = true;

    private void LayoutVisualChip_OnClick(object sender, MouseButtonEventArgs e) =>
        _viewModel.UseGridLayout = false;

    /// <summary>
    /// The button's Tag carries its row item. The row is selected before the dialog opens, and
    /// Handled keeps the click from also reaching the row.
    /// </summary>
    private void ShareButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SheetItem item })
            return;
        SheetsGrid.SelectedItem = item;
        new ShareWindow(_api, item) { Owner = this }.ShowDialog();
        e.Handled = true;
    }

    /// <summary>
    /// The web session is warmed before the trash is read through the hidden TrashWebView, because
    /// the loader reads a page rather than the API.
    /// </summary>
    private async Task<IReadOnlyList<SheetItem>> LoadTrashFromWebAsync(CancellationToken cancellationToken)
    {
        await SmartsheetWebSession.EnsureWarmedAsync(this);
        return await SmartsheetTrashWebLoader.LoadAsync(TrashWebView, this, cancellationToken);
    }

    /// <summary>
    /// Restores an item through the same hidden TrashWebView that loaded the trash list.
    /// </summary>
    private Task<bool> UndeleteFromWebAsync(SheetItem item, CancellationToken cancellationToken) =>
        SmartsheetTrashWebLoader.UndeleteAsync(TrashWebView, this, item, cancellationToken);

    /// <summary>
    /// Runs once: it unsubscribes itself, then clears any wait cursor left from startup.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Gives the session browser a fixed layout size and disables input, then parks it in
    /// WebViewPark so the page keeps a usable size while it stays out of view.
    /// </summary>
    public void ParkSessionKeeper(WebView2 browser)
    {
        browser.Width = 1280;
        browser.Height = 800;
        browser.IsHitTestVisible = false;
        ParkBrowser(browser);
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Clears a leftover wait cursor once the mouse enters the window.
    /// </summary>
    private void MainWindow_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (Mouse.OverrideCursor != null)
            Mouse.OverrideCursor = null;
    }

    public LoginHost EmbeddedLogin => EmbeddedLoginHost;

    /// <summary>
    /// Marks the view model as signed out and makes the overlay visible and clickable over the
    /// content.
    /// </summary>
    public void ShowLoginOverlay()
    {
        _viewModel.IsSignedIn = false;
        LoginOverlay.IsHitTestVisible = true;
        LoginOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Parks the embedded login browser before hiding the overlay, then brings the window forward
    /// and gives the grid keyboard focus.
    /// </summary>
    public void HideLoginOverlay()
    {
        EmbeddedLoginHost.ParkBrowser();
        LoginOverlay.IsHitTestVisible = false;
        LoginOverlay.Visibility = Visibility.Collapsed;
        Activate();
        SheetsGrid.Focus();
    }

    /// <summary>
    /// The license is checked again here, because this method is public and can be reached without
    /// going through BeginSignInAsync. Any load failure is logged and shown in full; the overlay
    /// stays hidden and IsSignedIn stays true.
    /// </summary>
    public async Task LoadLibraryAsync()
    {
        if (!EnsureLicensed())
            return;

        try
        {
            HideLoginOverlay();
            _viewModel.IsSignedIn = true;
            CrashLog.Write("MainWindow loading sheets");
            await _viewModel.InitializeAsync();
            CrashLog.Write("MainWindow sheets loaded");
            // Warming the web session starts only after the sheet list has loaded, so it doesn't
            // hold up the grid.
            SmartsheetWebSession.WarmInBackground(this);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.ToString(), "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // One in-flight sign-in at a time.
    private bool _loginInFlight;

    /// <summary>
    /// Returns at once if a sign-in is running or already done. The flag is set before the first
    /// await, so a second click that arrives during the await is ignored. A cancel brings the
    /// overlay back without a message, other errors are logged and shown, and the finally block
    /// always clears the flag.
    /// </summary>
    public async Task BeginSignInAsync()
    {
        if (_loginInFlight || _auth.IsSignedIn)
            return;
        if (!EnsureLicensed())
            return;

        _loginInFlight = true;
        ShowLoginOverlay();
        try
        {
            await _auth.SignInAsync(this);
            if (_auth.IsSignedIn)
            {
                // The static SkipAutoAdvance flag on LoginHost is reset only after a successful
                // sign-in, before the library loads.
                LoginHost.SkipAutoAdvance = false;
                await LoadLibraryAsync();
            }
        }
        catch (OperationCanceledException)
        {
            ShowLoginOverlay();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.Message, "Sign-in failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            ShowLoginOverlay();
        }
        finally
        {
            _loginInFlight = false;
        }
    }

    private void HeaderSignIn_OnClick(object sender, RoutedEventArgs e) => _ = BeginSignInAsync();

    /// <summary>
    /// Clicks on a row's checkbox are skipped here so RowCheckBox_OnPreviewMouseLeftButtonDown can
    /// toggle multi-selection. Any other left click on a row collapses the selection to that row.
    /// </summary>
    private void SheetsGrid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject) != null)
            return;
        if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is SheetItem item)
            SelectOnlyRow(item);
    }

    /// <summary>
    /// A right-click makes the row under the pointer the grid's selected item, so the context menu
    /// acts on that row.
    /// </summary>
    private void SheetsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is SheetItem item)
            SheetsGrid.SelectedItem = item;
    }

    /// <summary>
    /// These flags are set while the code changes SelectedItem itself, so
    /// SheetsGrid_OnSelectionChanged doesn't collapse the checked rows to one.
    /// </summary>
    private bool _handlingCheckBoxClick;
    private bool _handlingSelectAll;
    private bool _handlingVisualSelect;
    /// <summary>
    /// These three maps share the same item Id keys and are added to and removed from together: the
    /// tab, the Grid that hosts the browser, and the browser itself.
    /// </summary>
    private readonly Dictionary<long, TabItem> _openTabs = new();
    private readonly Dictionary<long, Grid> _openHosts = new();
    private readonly Dictionary<long, WebView2> _openBrowsers = new();
    /// <summary>
    /// Windows that tabs were moved into, kept so they can be closed when the main window closes.
    /// </summary>
    private readonly List<Window> _detachedWindows = new();

    /// <summary>
    /// A selection change from the user collapses the checkboxes to the newly selected row. With
    /// nothing selected, only the select-all box is refreshed.
    /// </summary>
    private void SheetsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_handlingCheckBoxClick || _handlingSelectAll || _handlingVisualSelect)
            return;

        if (SheetsGrid.SelectedItem is not SheetItem item)
        {
            UpdateSelectAllBox();
            return;
        }

        SelectOnlyRow(item);
    }

    /// <summary>
    /// Leaves exactly one row checked: the given item, if it allows multi-select. For an item with
    /// CanMultiSelect false, every row ends up unchecked, although the grid still selects that
    /// item.
    /// </summary>
    private void SelectOnlyRow(SheetItem item)
    {
        foreach (var sheet in _viewModel.FilteredSheets)
            sheet.IsSelected = item.CanMultiSelect && ReferenceEquals(sheet, item);
        // SelectedItem is only set when it differs, which avoids raising SelectionChanged again
        // for the same item.
        if (!ReferenceEquals(SheetsGrid.SelectedItem, item))
            SheetsGrid.SelectedItem = item;
        _viewModel.RefreshSelectionUi();
        UpdateSelectAllBox();
    }

    /// <summary>
    /// Works as a toggle over the rows that allow multi-select. With 3 such rows and 2 checked, all
    /// 3 become checked; with all 3 checked, all are cleared. With none, the loop does nothing.
    /// </summary>
    private void SelectAllBox_OnClick(object sender, RoutedEventArgs e)
    {
        var selectable = _viewModel.FilteredSheets.Where(s => s.CanMultiSelect).ToList();
        var selectAll = selectable.Count == 0 || !selectable.All(s => s.IsSelected);
        _handlingSelectAll = true;
        try
        {
            foreach (var sheet in selectable)
                sheet.IsSelected = selectAll;
            _viewModel.RefreshSelectionUi();
        }
        finally
        {
            // The flag is cleared before the box is refreshed, so the refresh reads the final
            // checked state.
            _handlingSelectAll = false;
            UpdateSelectAllBox();
        }
    }

    /// <summary>
    /// Shows a three-state summary of the checked rows: false for none, true for all, and null,
    /// which is indeterminate, for some. For example, 1 checked out of 4 gives null. With no
    /// multi-selectable rows the box is disabled and unchecked.
    /// </summary>
    private void UpdateSelectAllBox()
    {
        // The check covers calls made before the named element has been created.
        if (SelectAllBox == null)
            return;

        var selectable = _viewModel.FilteredSheets.Where(s => s.CanMultiSelect).ToList();
        SelectAllBox.IsEnabled = selectable.Count > 0;

        if (selectable.Count == 0)
        {
            SelectAllBox.IsChecked = false;
            return;
        }

        var selectedCount = selectable.Count(s => s.IsSelected);
        SelectAllBox.IsChecked = selectedCount == 0
            ? false
            : selectedCount == selectable.Count ? true : null;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns the nearest parent of type T,
    /// or null if it reaches the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T typed)
                return typed;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Toggles the row's checked state directly and marks the event handled, so neither the
    /// CheckBox nor the grid's row selection processes the same click. Rows that don't allow
    /// multi-select fall through to the default behavior.
    /// </summary>
    private void RowCheckBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox { DataContext: SheetItem item } || !item.CanMultiSelect)
            return;

        _handlingCheckBoxClick = true;
        try
        {
            item.IsSelected = !item.IsSelected;
            SheetsGrid.SelectedItem = item;
            _viewModel.RefreshSelectionUi();
        }
        finally
        {
            // The flag is cleared at Input priority rather than in the finally block. Selection
            // events that the grid queues from this same click then still see the flag and leave
            // the other checked rows alone.
            _ = Dispatcher.BeginInvoke(
                () => _handlingCheckBoxClick = false,
                System.Windows.Threading.DispatcherPriority.Input);
        }

        e.Handled = true;
    }

    /// <summary>
    /// A double-click opens the selected row through OpenByNameCommand, but only when the command
    /// allows it for that item.
    /// </summary>
    private void SheetsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.OpenByNameCommand.CanExecute(SheetsGrid.SelectedItem as SheetItem))
            _viewModel.OpenByNameCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void Settings_OnClick(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void About_OnClick(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Narrows the selection to the clicked row first, so Backup acts on that one sheet rather than
    /// on every checked row.
    /// </summary>
    private void BackupMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is SheetItem item)
        {
            foreach (var sheet in _viewModel.FilteredSheets)
                sheet.IsSelected = item.CanMultiSelect && ReferenceEquals(sheet, item);
            SheetsGrid.SelectedItem = item;
            _viewModel.RefreshSelectionUi();
        }

        if (_viewModel.BackupSelectedSheetsCommand.CanExecute(null))
            _viewModel.BackupSelectedSheetsCommand.Execute(null);
    }

    private void VisualMap_OnItemSelected(object sender, SheetItem item)
    {
        ToggleVisualMapItem(item);
    }

    /// <summary>
    /// Unchecks every row, then clears the selected sheet in both the view model and the grid with
    /// the visual flag set, so the grid doesn't select a row again.
    /// </summary>
    private void VisualMap_OnSelectionCleared(object sender, EventArgs e)
    {
        foreach (var sheet in _viewModel.FilteredSheets)
            sheet.IsSelected = false;
        _handlingVisualSelect = true;
        try
        {
            _viewModel.SelectedSheet = null;
            SheetsGrid.SelectedItem = null;
            _viewModel.RefreshSelectionUi();
            UpdateSelectAllBox();
            VisualMap.RefreshSelectionChrome();
        }
        finally
        {
            _ = Dispatcher.BeginInvoke(() => _handlingVisualSelect = false, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Items that can't be multi-selected act as a single click. Other items toggle their check.
    /// When an item is unchecked, the primary selection moves to the first row still checked, or to
    /// null if none is. For example, unchecking B out of A and B makes A primary.
    /// </summary>
    private void ToggleVisualMapItem(SheetItem item)
    {
        if (!item.CanMultiSelect)
        {
            SelectOnlyRow(item);
            VisualMap.RefreshSelectionChrome();
            return;
        }

        _handlingVisualSelect = true;
        try
        {
            item.IsSelected = !item.IsSelected;
            var primary = item.IsSelected ? item : _viewModel.FilteredSheets.FirstOrDefault(s => s.IsSelected);
            _viewModel.SelectedSheet = primary;
            SheetsGrid.SelectedItem = primary;
            _viewModel.RefreshSelectionUi();
            UpdateSelectAllBox();
            VisualMap.RefreshSelectionChrome();
        }
        finally
        {
            _ = Dispatcher.BeginInvoke(() => _handlingVisualSelect = false, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Band selection replaces the selection unless the band is additive. Items that can't be
    /// multi-selected are skipped. The last item checked by the band becomes primary; if the band
    /// checked none, the first row already checked becomes primary.
    /// </summary>
    private void VisualMap_OnItemsBandSelected(object sender, VisualBandSelectEventArgs e)
    {
        _handlingVisualSelect = true;
        try
        {
            if (!e.Additive)
                foreach (var sheet in _viewModel.FilteredSheets)
                    sheet.IsSelected = false;

            SheetItem? last = null;
            foreach (var item in e.Items.Where(i => i.CanMultiSelect))
            {
                item.IsSelected = true;
                last = item;
            }

            var primary = last ?? _viewModel.FilteredSheets.FirstOrDefault(s => s.IsSelected);
            _viewModel.SelectedSheet = primary;
            SheetsGrid.SelectedItem = primary;
            _viewModel.RefreshSelectionUi();
            UpdateSelectAllBox();
            VisualMap.RefreshSelectionChrome();
        }
        finally
        {
            _ = Dispatcher.BeginInvoke(() => _handlingVisualSelect = false, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void VisualMap_OnItemShareRequested(object sender, SheetItem item)
    {
        SelectOnlyRow(item);
        new ShareWindow(_api, item) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The move runs in the background, and any result is reported through the view model.
    /// </summary>
    private void VisualMap_OnItemMoveRequested(object sender, VisualItemMoveRequest request)
    {
        _ = _viewModel.MoveItemToWorkspaceAsync(request.Item, request.Target);
    }

    /// <summary>
    /// Activation runs OpenByNameCommand without first checking CanExecute.
    /// </summary>
    private void VisualMap_OnItemActivated(object sender, SheetItem item)
    {
        _viewModel.OpenByNameCommand.Execute(item);
    }

    /// <summary>
    /// Right-clicking an item that isn't checked makes it the only selection. Right-clicking one
    /// that is checked keeps the whole multi-selection and just makes that item primary. The shared
    /// grid menu is then refreshed and opened at the mouse position.
    /// </summary>
    private void VisualMap_OnItemContextRequested(object sender, SheetItem item)
    {
        if (!item.IsSelected)
        {
            SelectOnlyRow(item);
            VisualMap.RefreshSelectionChrome();
        }
        else
        {
            _handlingVisualSelect = true;
            try
            {
                _viewModel.SelectedSheet = item;
                SheetsGrid.SelectedItem = item;
            }
            finally
            {
                _ = Dispatcher.BeginInvoke(() => _handlingVisualSelect = false, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        UpdateContextMenuItems(sender as FrameworkElement);
        if (HomeItemContextMenu == null)
            return;

        // The grid's menu is reused for the map, so its placement target is pointed at the map
        // element before it opens.
        HomeItemContextMenu.PlacementTarget = sender as FrameworkElement ?? VisualMap;
        HomeItemContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        HomeItemContextMenu.IsOpen = true;
    }

    private void SheetsGrid_OnContextMenuOpening(object sender, ContextMenuEventArgs e) =>
        UpdateContextMenuItems(e.OriginalSource as FrameworkElement);

    /// <summary>
    /// Finds the menu's item from, in order: the grid's selected item, the source element's
    /// DataContext, then the menu's placement target. Items are matched by their Header text, so a
    /// renamed header in XAML stops being updated. In the trash view, for example, only Undelete,
    /// Delete permanently (if CanDelete) and Properties can be visible.
    /// </summary>
    private void UpdateContextMenuItems(FrameworkElement? source = null)
    {
        if (SheetsGrid.ContextMenu == null)
            return;

        var item = SheetsGrid.SelectedItem as SheetItem
            ?? source?.DataContext as SheetItem
            ?? (SheetsGrid.ContextMenu.PlacementTarget as FrameworkElement)?.DataContext as SheetItem;
        if (item != null)
            SheetsGrid.SelectedItem = item;
        var trash = _viewModel.IsTrashView;
        // The workspace is only looked up outside the trash view, so both Open Workspace entries
        // stay hidden in the trash.
        var workspace = !trash ? _viewModel.ResolveWorkspace(item) : null;

        foreach (var obj in SheetsGrid.ContextMenu.Items)
        {
            if (obj is not MenuItem menuItem)
                continue;

            switch (menuItem.Header as string)
            {
                case "Export to Excel":
                    menuItem.Visibility = !trash && item?.IsSheet == true ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Delete":
                    menuItem.Visibility = !trash && item?.CanDelete == true ? Visibility.Visible : Visibility.Collapsed;
                    // Delete appears for any item that allows deletion, but it can only be clicked
                    // when the user has owner access.
                    menuItem.IsEnabled = item?.IsOwnerAccess == true;
                    break;
                case "Undelete":
                    menuItem.Visibility = trash && item != null ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Delete permanently":
                    menuItem.Visibility = trash && item?.CanDelete == true ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Open (in App)":
                    menuItem.Visibility = !trash && (!string.IsNullOrEmpty(item?.OpenUrl) || item?.IsForm == true)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case "Open (in Browser)" or "Open":
                    menuItem.Visibility = !trash && (!string.IsNullOrEmpty(item?.OpenUrl) || item?.IsForm == true)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case "Open Workspace (in App)" or "Open Workspace (in Browser)":
                    menuItem.Visibility = workspace != null ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Check Forms":
                    // Check Forms is offered only for sheets that are not themselves forms.
                    menuItem.Visibility = !trash && item?.IsSheet == true && item.IsForm == false
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case "Activity":
                    menuItem.Visibility = !trash && item?.IsSheet == true ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Copy":
                    // Copy is hidden by comparing ItemType with the text "Form", not by using
                    // IsForm.
                    menuItem.Visibility = !trash && item != null && item.ItemType != "Form"
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case "Backup":
                    menuItem.Visibility = !trash && item?.IsSheet == true ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "Properties":
                    menuItem.Visibility = item != null ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
        }
    }

    private void UndeleteMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.UndeleteItemCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void PermanentDeleteMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PermanentlyDeleteItemCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void OpenMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenItemCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void OpenInAppMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenInAppCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void OpenWorkspaceInAppMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenWorkspaceInAppCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void OpenWorkspaceInBrowserMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenWorkspaceInBrowserCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void LocationCell_OnClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SheetItem item)
            return;
        SheetsGrid.SelectedItem = item;
        _viewModel.OpenLocationCommand.Execute(item);
        e.Handled = true;
    }

    /// <summary>
    /// Handles its own errors because it is async void. If the sheet already has an open in-app
    /// tab, that tab's browser is read directly. Otherwise the hidden FormsWebView loads the sheet
    /// within its workspace, if one resolves. The progress window is completed on every path.
    /// </summary>
    private async void CheckFormsMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is not SheetItem item || !item.IsSheet || item.IsForm)
            return;

        var progress = new ProgressWindow(
            "Checking Forms…",
            $"Opening “{item.Name}” looking for enabled forms.")
        {
            Owner = this,
        };
        progress.Show();

        try
        {
            IReadOnlyList<SheetFormInfo> found;
            if (_openBrowsers.TryGetValue(item.Id, out var openBrowser) && openBrowser.CoreWebView2 != null)
            {
                found = await SmartsheetSidebarFormsLoader.ScrapeOpenViewAsync(
                    openBrowser,
                    [item],
                    progress.Token,
                    maxAttempts: 12);
            }
            else
            {
                var workspace = _viewModel.ResolveWorkspace(item);
                found = await SmartsheetSidebarFormsLoader.LoadAsync(
                    FormsWebView,
                    this,
                    [item],
                    workspace != null ? [workspace] : Array.Empty<WorkspaceInfo>(),
                    progress.Token);
            }
            // A cancel can end a scrape without throwing, so the token is checked before any
            // results are merged.
            if (progress.Token.IsCancellationRequested)
            {
                StatusTextSafe("Check Forms cancelled.");
                return;
            }

            // The return value counts only the newly added form rows, so forms already in the grid
            // produce the "No forms found" message.
            var added = _viewModel.MergeDiscoveredForms(found);
            StatusTextSafe(added > 0
                ? $"Found {added} form(s) on “{item.Name}”."
                : $"No forms found on “{item.Name}”.");
        }
        catch (OperationCanceledException)
        {
            StatusTextSafe("Check Forms cancelled.");
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(ex.Message, "Check Forms failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            progress.Complete();
        }
    }

    /// <summary>
    /// Passes a web-based loader to the activity window, which the window calls with the chosen
    /// item, date range and cancellation token.
    /// </summary>
    private void ActivityMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is not SheetItem item || !item.IsSheet)
            return;

        var window = new ActivityWindow(
            _api,
            item,
            (selected, from, to, cancellationToken) => LoadActivityFromWebAsync(selected, from, to, cancellationToken))
        {
            Owner = this,
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Tries the existing web session first and returns its entries if there are any. Otherwise it
    /// creates a temporary parked browser through the dispatcher, because this method may run off
    /// the UI thread, and loads through it. The browser is detached and disposed in the finally
    /// block even on error or cancel.
    /// </summary>
    private async Task<IReadOnlyList<ActivityEntry>> LoadActivityFromWebAsync(
        SheetItem item,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken)
    {
        var sessionEntries = await SmartsheetActivityWebLoader.TryLoadFromSessionAsync(item, from, to, cancellationToken);
        if (sessionEntries.Count > 0)
            return sessionEntries;

        WebView2? browser = null;
        await Dispatcher.InvokeAsync(() =>
        {
            browser = new WebView2
            {
                Width = 1100,
                Height = 800,
                IsHitTestVisible = false,
            };
            ParkBrowser(browser);
        });

        try
        {
            return await SmartsheetActivityWebLoader.LoadAsync(browser, this, item, from, to, cancellationToken);
        }
        finally
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (browser != null)
                {
                    RemoveFromParent(browser);
                    browser.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Narrows the selection to the clicked row, as Backup does, then copies it with
    /// ReplicateSelectedCommand if the command allows it.
    /// </summary>
    private void CopyMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is SheetItem item)
        {
            foreach (var sheet in _viewModel.FilteredSheets)
                sheet.IsSelected = item.CanMultiSelect && ReferenceEquals(sheet, item);
            SheetsGrid.SelectedItem = item;
            _viewModel.RefreshSelectionUi();
        }

        if (_viewModel.ReplicateSelectedCommand.CanExecute(null))
            _viewModel.ReplicateSelectedCommand.Execute(null);
    }

    private void PropertiesMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is not SheetItem item)
            return;

        new PropertiesWindow(item) { Owner = this }.ShowDialog();
    }

    private void ExportMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ExportSheetCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    private void DeleteMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.DeleteItemCommand.Execute(SheetsGrid.SelectedItem as SheetItem);
    }

    /// <summary>
    /// Opens the item in a tab hosting a WebView2, or switches to the tab already open for the same
    /// Id. The tab is registered in all three maps before navigation starts, so a repeat request
    /// during loading reuses it. The browser is added to the host before the busy overlay, so the
    /// overlay draws on top of it.
    /// </summary>
    private async Task OpenInAppTabAsync(SheetItem item)
    {
        // Items with no usable URL are ignored and no tab opens.
        var openUrl = ResolveOpenUrl(item);
        if (string.IsNullOrWhiteSpace(openUrl))
            return;

        if (_openTabs.TryGetValue(item.Id, out var existing))
        {
            MainTabs.SelectedItem = existing;
            return;
        }

        var titleText = string.IsNullOrWhiteSpace(item.Name) ? "Sheet" : item.Name;
        var titlePanel = new DockPanel
        {
            LastChildFill = true,
            Width = 148,
        };
        var closeButton = new Button
        {
            Content = "✕",
            Style = (Style)FindResource("TabCloseButtonStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(closeButton, Dock.Right);
        var title = new TextBlock
        {
            Text = titleText,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = item.Name,
            MaxWidth = 120,
        };
        titlePanel.Children.Add(closeButton);
        titlePanel.Children.Add(title);

        var browser = new WebView2();
        // The header is a DockPanel whose close button docks right and whose title fills the rest,
        // trimmed to 120 units inside a 148-unit header.
        var hostGrid = new Grid { Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)) };
        var busyOverlay = CreateTabBusyOverlay("Opening…");
        hostGrid.Children.Add(browser);
        hostGrid.Children.Add(busyOverlay);
        var tab = new TabItem
        {
            Header = titlePanel,
            Content = hostGrid,
            Tag = item.Id,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        closeButton.Click += (_, _) => CloseAppTab(tab, item.Id);
        AttachMoveToBrowserMenu(tab, titlePanel);
        MainTabs.Items.Add(tab);
        _openTabs[item.Id] = tab;
        _openHosts[item.Id] = hostGrid;
        _openBrowsers[item.Id] = browser;
        MainTabs.SelectedItem = tab;
        try
        {
            var opened = await SmartsheetWebSession.NavigateWithSessionAsync(
                browser,
                openUrl,
                message =>
                {
                    StatusTextSafe(message);
                    SetTabBusyText(busyOverlay, message);
                });
            // If the session can't open the page, the tab stays open so the user can sign in
            // inside it.
            if (!opened)
            {
                StatusTextSafe("Sign in to Smartsheet in this tab, then the sheet will open.");
                return;
            }

            if (item.IsForm)
            {
                SetTabBusyText(busyOverlay, "Opening form…");
                // For forms, the loaded page is switched to the form by name, and the status
                // reports whether that worked.
                var switched = await SmartsheetSidebarFormsLoader.ActivateFormAsync(browser, item.Name);
                StatusTextSafe(switched
                    ? $"Opened form “{item.Name}”."
                    : $"Opened “{item.Name}” — could not switch to the form view.");
            }
            else
            {
                StatusTextSafe($"Opened “{item.Name}” in app tab.");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            // On failure the tab is closed and removed from all three maps before the error is
            // shown.
            CloseAppTab(tab, item.Id);
            MessageBox.Show(ex.Message, "Open in App failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The overlay is hidden on every path, including failure after the tab has already
            // closed.
            busyOverlay.Visibility = Visibility.Collapsed;
        }

        // The sidebar is scraped only if the tab is still open, since it may have been closed
        // during navigation or after a failure, and only for non-form items.
        if (_openBrowsers.ContainsKey(item.Id) && !item.IsForm)
            _ = CaptureFormsFromOpenTabAsync(browser, item);
    }

    /// Picks the URL the in-app WebView2 should navigate to for `item`. Form URLs are preferred
    /// so a form doesn't land on its parent sheet.
    private string? ResolveOpenUrl(SheetItem item)
    {
        // Checks in order: a form URL, a permalink that looks like a form, and then, for forms,
        // the linked sheet's permalink or a URL built from the linked sheet Id. Anything else uses
        // OpenUrl, which may be empty.
        if (SmartsheetSidebarFormsLoader.LooksLikeFormUrl(item.FormUrl))
            return item.FormUrl;
        if (SmartsheetSidebarFormsLoader.LooksLikeFormUrl(item.Permalink))
            return item.Permalink;

        if (item.IsForm && item.LinkedSheetId is { } sheetId)
        {
            var sheet = _viewModel.AllBrowseSheets.FirstOrDefault(s => s.Id == sheetId);
            if (!string.IsNullOrEmpty(sheet?.Permalink))
                return sheet.Permalink;
            return $"https://app.smartsheet.com/sheets/{sheetId}";
        }

        return item.OpenUrl;
    }

    /// Once the in-app tab is loaded, read the open view's left sidebar so any forms found
    /// there get added to the grid.
    private async Task CaptureFormsFromOpenTabAsync(WebView2 browser, SheetItem item)
    {
        try
        {
            // A browser that was never initialized has nothing to read.
            if (browser.CoreWebView2 == null)
                return;

            // Builds the list of sheets the scraper may match: every non-form sheet plus the
            // opened item, with duplicates by Id removed and the first kept. If the item is
            // already among the sheets, it appears once.
            var probeSheets = _viewModel.AllBrowseSheets
                .Where(s => s.IsSheet && !s.IsForm)
                .Concat([item])
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .ToList();

            var found = await SmartsheetSidebarFormsLoader.ScrapeOpenViewAsync(
                browser,
                probeSheets,
                CancellationToken.None,
                maxAttempts: 12);
            var merged = _viewModel.MergeDiscoveredForms(found);
            CrashLog.Write($"Open-tab form scrape for '{item.Name}' added {merged} row(s) from {found.Count} object(s)");
            if (merged > 0)
                StatusTextSafe($"Found {merged} form(s) under “{item.Name}”.");
        }
        catch (Exception ex)
        {
            // This runs in the background and is never awaited, so failures are only logged.
            CrashLog.Write("Open-tab form scrape: " + ex.Message);
        }
    }

    /// <summary>
    /// The same menu is attached to the tab and to its header. Right-clicking the header selects
    /// the tab first.
    /// </summary>
    private void AttachMoveToBrowserMenu(TabItem tab, FrameworkElement header)
    {
        var menu = new ContextMenu();
        var move = new MenuItem { Header = "Move to Window" };
        move.Click += (_, _) => MoveTabToBrowser(tab);
        menu.Items.Add(move);
        tab.ContextMenu = menu;
        header.ContextMenu = menu;
        header.MouseRightButtonDown += (_, _) => MainTabs.SelectedItem = tab;
    }

    /// <summary>
    /// Keeps only the selected tab's browser inside its host. Every other open browser is moved
    /// under WebViewPark, so it stays attached while its tab isn't shown.
    /// </summary>
    private void MainTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var (itemId, browser) in _openBrowsers.ToList())
        {
            if (!_openTabs.TryGetValue(itemId, out var tab))
                continue;

            if (ReferenceEquals(MainTabs.SelectedItem, tab))
                PlaceBrowserInHost(itemId, browser);
            else
                ParkBrowser(browser);
        }
    }

    /// <summary>
    /// Inserting at index 0 keeps the browser underneath the busy overlay, which is a later child
    /// of the same Grid.
    /// </summary>
    private void PlaceBrowserInHost(long itemId, WebView2 browser)
    {
        if (!_openHosts.TryGetValue(itemId, out var host) || ReferenceEquals(browser.Parent, host))
            return;

        RemoveFromParent(browser);
        host.Children.Insert(0, browser);
    }

    /// <summary>
    /// Moves the browser under WebViewPark unless it is already there.
    /// </summary>
    private void ParkBrowser(WebView2 browser)
    {
        if (ReferenceEquals(browser.Parent, WebViewPark))
            return;

        RemoveFromParent(browser);
        WebViewPark.Children.Add(browser);
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so it must be detached before it is added
    /// anywhere else. Parent types other than those listed are left as they are.
    /// </summary>
    private static void RemoveFromParent(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
            case ContentControl { Content: var content } control when ReferenceEquals(content, element):
                control.Content = null;
                break;
            case Window window when ReferenceEquals(window.Content, element):
                window.Content = null;
                break;
        }
    }

    /// <summary>
    /// Builds a partly transparent overlay with a centered, wrapping label. The label is kept in
    /// Tag so SetTabBusyText can reach it without walking the tree.
    /// </summary>
    private static Border CreateTabBusyOverlay(string message)
    {
        var label = new TextBlock
        {
            Text = message,
            Foreground = Brushes.White,
            FontSize = 14,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new Thickness(24),
        };
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x1D, 0x4E, 0xD8)),
            Child = label,
        };
        overlay.Tag = label;
        return overlay;
    }

    /// <summary>
    /// Overlays that don't keep their label in Tag are left unchanged.
    /// </summary>
    private static void SetTabBusyText(Border overlay, string message)
    {
        if (overlay.Tag is TextBlock label)
            label.Text = message;
    }

    /// <summary>
    /// Moves a tab's browser into a new top-level window, so the page keeps its state. The Home tab
    /// and tabs without a long Id tag are ignored. The tab leaves all three maps before the move,
    /// and the new window stops and disposes the browser when it closes.
    /// </summary>
    private void MoveTabToBrowser(TabItem tab)
    {
        if (ReferenceEquals(tab, HomeTab))
            return;
        if (tab.Tag is not long itemId)
            return;
        if (!_openBrowsers.TryGetValue(itemId, out var browser))
        {
            StatusTextSafe("This tab is still opening.");
            return;
        }

        var title = GetTabTitle(tab);

        RemoveFromParent(browser);
        _openBrowsers.Remove(itemId);
        _openHosts.Remove(itemId);
        _openTabs.Remove(itemId);
        MainTabs.Items.Remove(tab);

        // The size is 85% of the main window, but at least 960×640. A 1600×900 window gives
        // 1360×765, and a 1000×700 window gives 960×640.
        var window = new Window
        {
            Title = title,
            Width = Math.Max(960, ActualWidth * 0.85),
            Height = Math.Max(640, ActualHeight * 0.85),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = Icon,
            Content = browser,
        };
        _detachedWindows.Add(window);
        window.Closed += (_, _) =>
        {
            _detachedWindows.Remove(window);
            try
            {
                browser.CoreWebView2?.Stop();
            }
            catch
            {
            }
            try
            {
                browser.Dispose();
            }
            catch
            {
            }
        };
        window.Show();

        if (MainTabs.Items.Contains(HomeTab))
            MainTabs.SelectedItem = HomeTab;
        StatusTextSafe($"Moved “{title}” to its own window. The page kept its current state.");
    }

    /// <summary>
    /// Header children are the close button followed by the title text, so the first TextBlock is
    /// the title. Headers without a title fall back to a fixed name.
    /// </summary>
    private static string GetTabTitle(TabItem tab)
    {
        if (tab.Header is Panel panel)
        {
            var text = panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text;
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }

        return "Smartsheet";
    }

    /// <summary>
    /// Each step is a no-op if repeated, so calling it twice for the same tab does nothing extra.
    /// Errors from stopping or disposing the browser are ignored so that closing always completes,
    /// and the Home tab becomes selected afterwards.
    /// </summary>
    private void CloseAppTab(TabItem tab, long itemId)
    {
        _openTabs.Remove(itemId);
        _openHosts.Remove(itemId);
        MainTabs.Items.Remove(tab);
        if (_openBrowsers.Remove(itemId, out var browser))
        {
            RemoveFromParent(browser);
            try
            {
                browser.CoreWebView2?.Stop();
            }
            catch
            {
            }
            try
            {
                browser.Dispose();
            }
            catch
            {
            }
        }
        if (MainTabs.Items.Contains(HomeTab))
            MainTabs.SelectedItem = HomeTab;
    }

    /// <summary>
    /// Closes every in-app tab and every detached window before the base close runs, then saves the
    /// visual map's view. The loops iterate copies because closing removes entries from the same
    /// collections.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        foreach (var tab in _openTabs.ToList())
            CloseAppTab(tab.Value, tab.Key);
        _openTabs.Clear();
        foreach (var window in _detachedWindows.ToList())
        {
            try
            {
                window.Close();
            }
            catch
            {
            }
        }
        _detachedWindows.Clear();
        VisualMap.PersistView();
        base.OnClosing(e);
    }

    /// <summary>
    /// Status updates must never break the flow that reports them, so any exception from setting
    /// StatusText is discarded.
    /// </summary>
    private void StatusTextSafe(string message)
    {
        try
        {
            _viewModel.StatusText = message;
        }
        catch
        {
        }
    }

    /// <summary>
    /// In the visual layout, item-move drags take priority and show as a move. Otherwise only file
    /// drops while signed in are accepted, as a copy. The map highlights its drop target in the
    /// visual layout and clears any highlight in every other case.
    /// </summary>
    private void MainWindow_OnPreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (_viewModel.IsVisualLayout && Views.VisualMapView.IsItemMoveDrag(e))
        {
            e.Effects = System.Windows.DragDropEffects.Move;
            VisualMap.HighlightDropTarget(e);
            e.Handled = true;
            return;
        }

        e.Effects = _viewModel.IsSignedIn && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        if (_viewModel.IsVisualLayout && e.Effects == System.Windows.DragDropEffects.Copy)
            VisualMap.HighlightDropTarget(e);
        else if (!_viewModel.IsVisualLayout || e.Effects == System.Windows.DragDropEffects.None)
            VisualMap.ClearDropHighlightPublic();
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when the pointer moves between child elements, so the highlight is only
    /// cleared once the pointer is outside the window's bounds.
    /// </summary>
    private void MainWindow_OnPreviewDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        var position = e.GetPosition(this);
        if (position.X < 0 || position.Y < 0 || position.X > ActualWidth || position.Y > ActualHeight)
            VisualMap.ClearDropHighlightPublic();
    }

    /// <summary>
    /// Every drop is marked handled. A visual-layout item move is tried first. File imports need a
    /// sign-in and at least one path, and they target the workspace under the pointer in the visual
    /// layout, or pass null otherwise.
    /// </summary>
    private void MainWindow_OnPreviewDrop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;

        if (_viewModel.IsVisualLayout && VisualMap.TryCompleteItemMove(e))
            return;

        if (!_viewModel.IsSignedIn || e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        long? targetWorkspaceId = null;
        string? targetWorkspaceName = null;
        if (_viewModel.IsVisualLayout && VisualMap.TryGetDropWorkspace(e, out var targetGroup) && targetGroup != null)
        {
            targetWorkspaceId = targetGroup.WorkspaceId;
            targetWorkspaceName = targetGroup.Name;
        }

        VisualMap.ClearDropHighlightPublic();
        _ = _viewModel.ImportFromDroppedPathsAsync(paths, targetWorkspaceId, targetWorkspaceName);
    }

    /// <summary>
    /// The Delete key deletes the checked rows, except while a text or combo input has focus or in
    /// the trash view. The key is marked handled only when the command actually runs.
    /// </summary>
    private void MainWindow_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Delete)
            return;

        if (System.Windows.Input.Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox or System.Windows.Controls.Primitives.TextBoxBase)
            return;
        if (_viewModel.IsTrashView)
            return;

        if (_viewModel.DeleteSelectedSheetsCommand.CanExecute(null))
        {
            _viewModel.DeleteSelectedSheetsCommand.Execute(null);
            e.Handled = true;
        }
    }
}
