/*
 * Loads the current UserPrefs values into the dialog's controls and writes them back on Save.
 * Combo boxes are matched by each item's string Tag, not by its display text. Save persists every
 * setting and refills the two interval boxes from UserPrefs. It then restarts the cookie
 * keep-alive. When the owner is a MainWindow backed by a MainViewModel, it also pushes the zip
 * flags into the view model and restarts its auto-refresh timer.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SheetExplorer.Services;
using SheetExplorer.ViewModels;

namespace SheetExplorer.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        SelectCombo(NameActionBox, UserPrefs.OpenNameInApp ? "OpenInApp" : "OpenInBrowser");
        NameActionBox.SelectedIndex = NameActionBox.SelectedIndex < 0 ? 0 : NameActionBox.SelectedIndex;
        SelectCombo(LocationActionBox, UserPrefs.OpenLocationInApp ? "OpenInApp" : "OpenInBrowser");
        ZipExportBox.IsChecked = UserPrefs.ZipExport;
        ZipBackupBox.IsChecked = UserPrefs.ZipBackup;
        AutoRefreshBox.Text = UserPrefs.AutoRefreshIntervalMinutes.ToString();
        WebsiteCookieRefreshBox.Text = UserPrefs.WebsiteCookieRefreshIntervalMinutes.ToString();
        SelectLogLevel(UserPrefs.LogLevel);
        LogLocationText.Text = CrashLog.FilePath;
    }

    /// <summary>
    /// Selects the first item whose Tag equals the given tag, ignoring case. With no match, the
    /// current selection is kept, or the first item is chosen if nothing is selected.
    /// </summary>
    private static void SelectCombo(ComboBox box, string tag)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }

        box.SelectedIndex = box.SelectedIndex < 0 ? 0 : box.SelectedIndex;
    }

    /// <summary>
    /// Matches item tags against the enum name. If none matches, it falls back to the Verbose item,
    /// and if that is absent too, the selection is left as it is.
    /// </summary>
    private void SelectLogLevel(LogLevel level)
    {
        foreach (var item in LogLevelBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, level.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                LogLevelBox.SelectedItem = item;
                return;
            }
        }

        foreach (var item in LogLevelBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, nameof(LogLevel.Verbose), StringComparison.OrdinalIgnoreCase))
            {
                LogLevelBox.SelectedItem = item;
                return;
            }
        }
    }

    private void LogLocation_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the fallback branch always has a folder to open.
            // Explorer's /select argument opens the folder with the existing log file highlighted.
            Directory.CreateDirectory(CrashLog.FolderPath);
            if (File.Exists(CrashLog.FilePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{CrashLog.FilePath}\"",
                    UseShellExecute = true
                });
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = CrashLog.FolderPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open log location", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        // A missing selection or a missing Tag saves "OpenInApp".
        UserPrefs.SaveDefaultNameAction(((NameActionBox.SelectedItem as ComboBoxItem)?.Tag as string) ?? "OpenInApp");
        UserPrefs.SaveDefaultLocationAction(((LocationActionBox.SelectedItem as ComboBoxItem)?.Tag as string) ?? "OpenInApp");
        UserPrefs.SaveZipDefaults(ZipExportBox.IsChecked == true, ZipBackupBox.IsChecked == true);

        // Text that is not an integer, including empty text, saves 15 minutes.
        if (!int.TryParse(AutoRefreshBox.Text?.Trim(), out var minutes))
        {
            minutes = 15;
        }

        UserPrefs.SaveAutoRefreshIntervalMinutes(minutes);
        // Refilling the box shows the value UserPrefs now holds rather than the text that was
        // typed.
        AutoRefreshBox.Text = UserPrefs.AutoRefreshIntervalMinutes.ToString();

        if (!int.TryParse(WebsiteCookieRefreshBox.Text?.Trim(), out var cookieMinutes))
        {
            cookieMinutes = 15;
        }

        UserPrefs.SaveWebsiteCookieRefreshIntervalMinutes(cookieMinutes);
        WebsiteCookieRefreshBox.Text = UserPrefs.WebsiteCookieRefreshIntervalMinutes.ToString();
        // This runs only after the new cookie interval has been saved.
        SmartsheetWebSession.RestartCookieKeepAlive(Owner);

        var logTag = (LogLevelBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // A missing or unknown tag saves Verbose, matching the fallback in SelectLogLevel.
        UserPrefs.SaveLogLevel(Enum.TryParse<LogLevel>(logTag, ignoreCase: true, out var logLevel) ? logLevel : LogLevel.Verbose);

        // The view model is fed from UserPrefs rather than from the check boxes, so it gets the
        // stored values. With any other owner, only the prefs are saved.
        if (Owner is MainWindow { DataContext: MainViewModel vm })
        {
            vm.ZipExport = UserPrefs.ZipExport;
            vm.ZipEachSheet = UserPrefs.ZipBackup;
            vm.RestartAutoRefreshTimer();
        }

        // DialogResult lets a ShowDialog caller tell Save (true) from Close (false).
        DialogResult = true;
        Close();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
