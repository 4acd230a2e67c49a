/*
 * Shows one item's activity log for a chosen date range. It combines entries from a web-session
 * loader with entries from the REST client, then filters them and groups them by day. LoadAsync
 * fetches into _all, ApplyFilters rebuilds the bound _groups from _all and the filter controls,
 * and the CSV download writes whatever _groups currently holds. A load runs when the window opens
 * and again on Apply or Clear filters, so every change of dates fetches fresh data. The display
 * time zone is looked up from the current user's profile only while ActivityEntry has none set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

public partial class ActivityWindow : Window
{
    /// <summary>
    /// _all holds every merged entry from the last load, apart from lone "Sheet updated" entries.
    /// Filters only read from it.
    /// </summary>
    private readonly List<ActivityEntry> _all = [];
    /// <summary>
    /// _groups is bound to GroupList, so it is cleared and refilled in place rather than replaced,
    /// and the binding keeps pointing at the same collection.
    /// </summary>
    private readonly ObservableCollection<IGrouping<string, ActivityEntry>> _groups = [];
    private readonly ISmartsheetApiClient _api;
    private readonly SheetItem _item;
    /// <summary>
    /// This loader is optional. When it is null, LoadAsync falls back to
    /// SmartsheetActivityWebLoader.TryLoadFromSessionAsync.
    /// </summary>
    private readonly Func<SheetItem, DateTimeOffset, DateTimeOffset, CancellationToken,
        Task<IReadOnlyList<ActivityEntry>>>? _webLoader;

    public ActivityWindow(
        ISmartsheetApiClient api,
        SheetItem item,
        Func<SheetItem, DateTimeOffset, DateTimeOffset, CancellationToken,
            Task<IReadOnlyList<ActivityEntry>>>? webLoader = null)
    {
        _api = api;
        _item = item;
        _webLoader = webLoader;
        InitializeComponent();
        Title = "View Activity Log: " + item.Name;
        TitleText.Text = "View Activity Log: " + item.Name;
        GroupList.ItemsSource = _groups;

        ActionBox.Items.Add("All actions");
        foreach (var action in ActivityActions.All)
            ActionBox.Items.Add(action);
        ActionBox.SelectedIndex = 0;

        // The default range runs from the item's creation day to today, or covers the last 90 days
        // when the creation date is unknown.
        FromDate.SelectedDate = _item.CreatedAt?.LocalDateTime.Date ?? DateTime.Today.AddDays(-90);
        ToDate.SelectedDate = DateTime.Today;

        // The fetch waits until the window has loaded. Exceptions are caught inside LoadAsync, so
        // this async handler does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyText.Visibility = Visibility.Collapsed;
            StatusText.Text = "Loading…";

            var from = ToStart(FromDate.SelectedDate);
            var to = ToEnd(ToDate.SelectedDate);

            // DisplayZone is static, so once it is set, later windows skip the profile call. If
            // the lookup fails, it is only logged, the zone stays unset, and the next load tries
            // again.
            if (ActivityEntry.DisplayZone == null)
            {
                try
                {
                    var user = await _api.GetCurrentUserAsync();
                    ActivityEntry.SetDisplayZone(user.TimeZone);
                }
                catch (Exception tzEx)
                {
                    CrashLog.Write("activity timezone: " + tzEx.Message);
                }
            }

            var combined = new List<ActivityEntry>();

            // The web source is best-effort: a failure is logged and the REST fetch still runs.
            // The REST call sits outside this try, so its failures reach the outer catch and the
            // warning dialog.
            try
            {
                IReadOnlyList<ActivityEntry> webEntries;
                if (_webLoader != null)
                {
                    webEntries = await _webLoader(_item, from, to, CancellationToken.None);
                    combined.AddRange(webEntries);
                }
                else
                {
                    webEntries = await SmartsheetActivityWebLoader.TryLoadFromSessionAsync(_item, from, to);
                    combined.AddRange(webEntries);
                }
            }
            catch (Exception webEx)
            {
                CrashLog.Write("activity web: " + webEx.Message);
            }

            var rest = await _api.ListSheetActivityAsync(_item, from, to);
            combined.AddRange(rest);

            // Both sources are collected first so that MergeActivityEntries sees them together.
            var entries = SmartsheetApiClient.MergeActivityEntries(combined);

            _all.Clear();
            // An entry is dropped only when its single detail is exactly "Sheet updated". For
            // example, ["Sheet updated"] is dropped, while ["Sheet updated", "Row 4 changed"] and
            // an empty list are both kept.
            _all.AddRange(entries.Where(e => e.Details.Count != 1 || e.Details[0] != "Sheet updated"));
            ApplyFilters();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Activity", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "Could not load activity.";
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyFilters()
    {
        var action = ActionBox.SelectedItem as string;
        var collaborator = CollaboratorBox.Text.Trim();
        var from = ToStart(FromDate.SelectedDate);
        var to = ToEnd(ToDate.SelectedDate);

        // A null or "All actions" choice matches every action, and any other choice needs a
        // case-insensitive equal action. The collaborator filter is a case-insensitive substring
        // match, and both date bounds are inclusive.
        var filtered = _all.Where(e =>
            (action is null || action == "All actions" ||
             string.Equals(e.Action, action, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(collaborator) ||
             e.Collaborator.IndexOf(collaborator, StringComparison.OrdinalIgnoreCase) >= 0) &&
            e.Timestamp >= from &&
            e.Timestamp <= to).ToList();

        // Groups are ordered newest first by the latest timestamp inside each group. Entries
        // within a group keep their order from _all.
        var groups = filtered.GroupBy(e => e.DateKey)
            .OrderByDescending(g => g.Max(e => e.Timestamp))
            .ToList();

        _groups.Clear();
        foreach (var g in groups)
            _groups.Add(g);

        // The date range is not counted here, so the header reads "Filters (applied)" only for an
        // action or collaborator filter.
        var anyFilter = (action != null && action != "All actions") ||
                        !string.IsNullOrWhiteSpace(collaborator);
        FiltersHeader.Text = anyFilter ? "Filters (applied)" : "Filters";

        EmptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A count of 0 reads "0 events" and a count of 1 reads "1 event".
        StatusText.Text = filtered.Count == 1 ? "1 event" : $"{filtered.Count} events";
        CollectionViewSource.GetDefaultView(_groups)?.Refresh();
    }

    /// <summary>
    /// Apply reloads instead of only filtering, because a new date range needs data outside what
    /// was fetched.
    /// </summary>
    private async void Apply_OnClick(object sender, RoutedEventArgs e) => await LoadAsync();

    private void ClearFilters_OnClick(object sender, RoutedEventArgs e)
    {
        ActionBox.SelectedIndex = 0;
        CollaboratorBox.Clear();
        FromDate.SelectedDate = _item.CreatedAt?.LocalDateTime.Date ?? DateTime.Today.AddDays(-90);
        ToDate.SelectedDate = DateTime.Today;
        // The task is discarded on purpose, because LoadAsync handles its own exceptions.
        _ = LoadAsync();
    }

    private void ActivityRow_OnToggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicking a row's element toggles that entry's expansion. Marking the event handled stops
        // it from bubbling to parent rows.
        if (sender is FrameworkElement { DataContext: ActivityEntry entry })
        {
            entry.IsExpanded = !entry.IsExpanded;
            e.Handled = true;
        }
    }

    private void Download_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Download activity log",
            Filter = "Excel CSV (*.csv)|*.csv",
            FileName = Sanitize(_item.Name + "-activity") + ".csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        // The file is built from _groups, so it holds only the filtered rows, in the order they
        // are shown.
        var sb = new StringBuilder();
        sb.AppendLine("Date,Time,Action,Collaborator,Details");
        foreach (var group in _groups)
            foreach (var entry in group)
            {
                // Double quotes in the details become apostrophes, so the quoted CSV field is not
                // ended early.
                var details = string.Join(" | ", entry.Details).Replace('"', '\'');
                sb.AppendLine($"\"{entry.Timestamp.ToLocalTime():yyyy-MM-dd}\",\"{entry.TimeText}\",\"{entry.DisplayTitle}\",\"{entry.Collaborator}\",\"{details}\"");
            }
        try
        {
            // Encoding.UTF8 writes a byte-order mark, which lets Excel read the file as UTF-8.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(this, ex.Message, "Download activity log", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "Could not download the activity log.";
            return;
        }
        StatusText.Text = "Activity log downloaded.";
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();

    private static DateTimeOffset ToStart(DateTime? value)
    {
        // With no date picked, the start is now minus 7 days rather than a midnight.
        if (value is null)
            return DateTimeOffset.Now.AddDays(-7);
        var d = value.Value;
        // The offset is taken for that specific date, so a picked day starts at local midnight
        // with the correct daylight-saving offset.
        return new DateTimeOffset(d.Date, TimeZoneInfo.Local.GetUtcOffset(d.Date));
    }

    private static DateTimeOffset ToEnd(DateTime? value)
    {
        // The end is the last tick of the picked day, or of today when nothing is picked. A day D
        // gives D 23:59:59.9999999, so entries from anywhere in D pass the inclusive check.
        var d = (value ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
        return new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d));
    }

    private static string Sanitize(string name)
    {
        // Every character Windows forbids in file names becomes '_', so "Q1/Q2-activity" becomes
        // "Q1_Q2-activity".
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
