/*
 * Confirmation dialog whose text comes from the caller and that can show a preview list of sheets.
 * The constructor wraps each passed item in a PreviewRow that starts checked. FillPreview then
 * draws one line per row, each with a checkbox whose Tag holds that row. Toggling a box writes the
 * row's state back and calls UpdateHeading, which recomputes the heading, the detail text and
 * whether Confirm is enabled. Ask returns the still-checked items, or null on cancel. AskSimple
 * shows no preview and returns only whether the user confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SheetExplorer.Models;

namespace SheetExplorer.Views;

/// <summary>
/// Simple confirm dialog with optional preview list and per-item checkboxes.
/// </summary>
public partial class ConfirmWindow : Window
{
    /// <summary>
    /// Pairs one sheet with its checkbox state, so the checkbox handler can update the row found in
    /// the checkbox's Tag.
    /// </summary>
    private sealed class PreviewRow
    {
        public SheetItem Item { get; }
        /// <summary>
        /// Starts true, so every item passed in is selected when the dialog opens.
        /// </summary>
        public bool IsChecked { get; set; } = true;

        public PreviewRow(SheetItem item)
        {
            Item = item;
        }
    }

    /// <summary>
    /// Keeps the order of the items passed in; stays empty when no items are given, which hides the
    /// preview and skips the checked-item rules.
    /// </summary>
    private readonly List<PreviewRow> _rows = new();

    /// <summary>
    /// Sheets still checked when the user confirms (delete / move operations).
    /// Empty list when there is no preview.
    /// </summary>
    public IReadOnlyList<SheetItem> RemainingItems =>
        _rows.Where(r => r.IsChecked).Select(r => r.Item).ToList();

    /// <summary>
    /// FillPreview runs before UpdateHeading. When rows exist, UpdateHeading replaces the heading
    /// and detail passed in with its own Trash wording.
    /// </summary>
    public ConfirmWindow(
        string title,
        string heading,
        string detail,
        string confirmText = "OK",
        IReadOnlyList<SheetItem> items = null)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        HeadingText.Text = heading;
        DetailText.Text = detail;
        ConfirmButton.Content = confirmText;

        // A null list leaves _rows empty; a sheet listed twice gets two independent rows.
        if (items != null)
        {
            foreach (SheetItem i in items)
            {
                _rows.Add(new PreviewRow(i));
            }
        }

        FillPreview();
        UpdateHeading();
    }

    /// <summary>
    /// Passes no items, so Confirm stays enabled and the caller's heading and detail are shown
    /// unchanged.
    /// </summary>
    public static bool AskSimple(
        Window owner,
        string title,
        string heading,
        string detail,
        string confirmText = "OK")
    {
        var dlg = new ConfirmWindow(title, heading, detail, confirmText);
        if (owner != null) dlg.Owner = owner;
        // ShowDialog returns bool?, so only an explicit true counts as confirmed.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Shows a confirmation dialog. Returns the list of still-checked items on OK,
    /// or null if the user cancels / closes.
    /// </summary>
    public static IReadOnlyList<SheetItem> Ask(
        Window owner,
        string title,
        string heading,
        string detail,
        string confirmText = "Move to Trash",
        IReadOnlyList<SheetItem> items = null)
    {
        var dlg = new ConfirmWindow(title, heading, detail, confirmText, items);
        if (owner != null) dlg.Owner = owner;
        // Both false (Cancel) and a close with no result count as cancel here and yield null.
        if (dlg.ShowDialog() != true) return null;
        // With no items this returns an empty list rather than null, so callers can still tell a
        // confirm from a cancel.
        return dlg.RemainingItems.ToList();
    }

    private void FillPreview()
    {
        // Cleared first, so a repeated call does not stack duplicate lines.
        PreviewPanel.Children.Clear();
        if (_rows.Count == 0)
        {
            PreviewHost.Visibility = Visibility.Collapsed;
            return;
        }

        PreviewHost.Visibility = Visibility.Visible;
        foreach (PreviewRow row in _rows)
        {
            PreviewPanel.Children.Add(BuildItemLine(row));
        }
    }

    /// <summary>Heading + button enabled state track checked selection.</summary>
    private void UpdateHeading()
    {
        // With no preview the dialog is a plain confirm: the button is always enabled and the
        // caller's text is left alone.
        if (_rows.Count == 0)
        {
            ConfirmButton.IsEnabled = true;
            return;
        }

        // RemainingItems builds a new list on every read, so it is read once here and reused.
        var remaining = RemainingItems;
        ConfirmButton.IsEnabled = remaining.Count > 0;

        if (remaining.Count == 0)
        {
            HeadingText.Text = "No items to move to Trash.";
            DetailText.Text = "Select at least one item, or choose Cancel.";
            return;
        }

        // With three items and one unchecked, remaining.Count is 2 and the heading reads "Move 2
        // owned sheet(s) to Trash?".
        HeadingText.Text = remaining.Count == 1
            ? $"Move “{remaining[0].Name}” to Trash?"
            : $"Move {remaining.Count} owned sheet(s) to Trash?";
        DetailText.Text = remaining.Count == 1
            ? "You can restore it later from Deleted Items."
            : "You can restore them later from Deleted Items.";
    }

    /// <summary>
    /// Builds one horizontal line: checkbox, type badge, bold name, and then an arrow, workspace
    /// icon and location when one is set.
    /// </summary>
    private UIElement BuildItemLine(PreviewRow row)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var checkbox = new CheckBox
        {
            IsChecked = row.IsChecked,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Tag = row,
        };
        // The handlers are attached after IsChecked is set in the initializer, so building the
        // line does not fire ItemCheck_OnChanged.
        checkbox.Checked += ItemCheck_OnChanged;
        checkbox.Unchecked += ItemCheck_OnChanged;
        panel.Children.Add(checkbox);

        panel.Children.Add(KindBadge(BadgeText(row.Item), BadgeColor(row.Item)));

        panel.Children.Add(new TextBlock
        {
            Text = row.Item.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // A blank or whitespace-only location counts as none and adds nothing; any other value is
        // trimmed before display.
        string loc = string.IsNullOrWhiteSpace(row.Item.Location)
            ? null
            : row.Item.Location.Trim();
        if (loc != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "  →  ",
                FontSize = 12,
                Foreground = (Brush)FindResource("MutedForegroundBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            panel.Children.Add(SmallIcon(ItemTypeIcons.Get("Workspace")));
            panel.Children.Add(new TextBlock
            {
                Text = loc,
                FontSize = 12,
                Foreground = (Brush)FindResource("PrimaryForegroundBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            });
        }

        return panel;
    }

    private void ItemCheck_OnChanged(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a checkbox tagged with a PreviewRow.
        if (sender is not CheckBox cb || cb.Tag is not PreviewRow row) return;
        // IsChecked is bool?, so an indeterminate (null) state counts as unchecked.
        row.IsChecked = cb.IsChecked == true;
        UpdateHeading();
    }

    /// <summary>
    /// For example, an ItemType of "Sheet" gives the badge text "SHEET".
    /// </summary>
    private static string BadgeText(SheetItem item) =>
        item.ItemType.ToUpperInvariant();

    private static Color BadgeColor(SheetItem item)
    {
        // IsReport is tested before IsDashboard, so an item with both flags gets the report
        // colour. An item with neither flag gets the last colour.
        if (item.IsReport) return Color.FromRgb(0xC2, 0x41, 0x0C);
        if (item.IsDashboard) return Color.FromRgb(0x05, 0x96, 0x69);
        return Color.FromRgb(0x7C, 0x3A, 0xED);
    }

    private static Border KindBadge(string text, Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen, so the brush can no longer be changed.
        brush.Freeze();
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x1C, color.R, color.G, color.B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = brush,
        };
        return border;
    }

    private static Image SmallIcon(ImageSource source) => new()
    {
        Source = source,
        Width = 14,
        Height = 14,
        VerticalAlignment = VerticalAlignment.Center,
        Stretch = System.Windows.Media.Stretch.Uniform,
        SnapsToDevicePixels = true,
    };

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        // Mirrors the disabled button: when a preview exists and nothing is checked, the click
        // does nothing and the dialog stays open.
        if (_rows.Count > 0 && RemainingItems.Count == 0)
            return;

        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown with ShowDialog ends the modal loop; Ask then
        // returns null and AskSimple returns false.
        DialogResult = false;
        Close();
    }
}
