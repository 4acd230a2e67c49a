/*
 * Collects the sources to import and the destination workspace, then returns them to the caller
 * through the public properties once the window closes with DialogResult true. Paths arrive from
 * seed paths passed to the constructor, from drag-drop, or from the file and folder pickers. Each
 * of these goes through AddDroppedPaths, which filters the paths and de-duplicates them into
 * _files. Changing the files, the location choice or the new-name text rebuilds the preview from
 * SheetImportPackager.BuildPreview and re-evaluates whether Import is enabled. The location combo
 * mixes two sentinel strings with WorkspaceInfo objects, and the code tells them apart by type and
 * by exact string match.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

/// <summary>
/// Pick one or more Excel files, zip files or folders and a target location.
/// The sheets found in them are shown in the preview.
/// </summary>
public partial class ImportWindow : Window
{
    /// <summary>
    /// Accepted source paths in the order they were added, unique ignoring case. This order drives
    /// both the file list and the preview. Folders stay as single entries here.
    /// </summary>
    private readonly List<string> _files = new();
    /// <summary>
    /// Index 0 is the "Select Location" placeholder, index 1 is the new-workspace sentinel, and the
    /// rest are WorkspaceInfo items. The sentinel strings must match, character for character, the
    /// literals compared in UpdateNewWorkspaceVisibility, PreviewLocationName, HasImportLocation
    /// and Import_OnClick.
    /// </summary>
    private readonly List<object> _locationItems = new();

    /// <summary>
    /// Exposes the live list rather than a copy, so the caller reads it after the dialog returns.
    /// </summary>
    public IReadOnlyList<string> SelectedFiles => _files;
    public WorkspaceInfo? SelectedWorkspace { get; private set; }
    public bool CreateNewWorkspace { get; private set; }
    public string? NewWorkspaceName { get; private set; }

    /// <summary>
    /// InitializeComponent runs first so that the named controls exist before the combo is filled
    /// and measured.
    /// </summary>
    public ImportWindow(IEnumerable<WorkspaceInfo> workspaces, IEnumerable<string> seedPaths = null, WorkspaceInfo preferredWorkspace = null)
    {
        InitializeComponent();
        _locationItems.Add("Select Location");
        _locationItems.Add("＋ New workspace…");
        _locationItems.AddRange(workspaces);
        WorkspaceBox.ItemsSource = _locationItems;
        // Starts on the placeholder, so Import stays disabled until a real location is picked.
        WorkspaceBox.SelectedIndex = 0;
        if (preferredWorkspace != null)
        {
            // Matches by Id or by case-insensitive name, so a different instance describing the
            // same workspace still selects. For example, a preferred workspace named "budget"
            // selects the list entry "Budget". If nothing matches, the placeholder stays selected.
            var preferred = _locationItems.OfType<WorkspaceInfo>()
                .FirstOrDefault(w => w.Id == preferredWorkspace.Id || string.Equals(w.Name, preferredWorkspace.Name, System.StringComparison.OrdinalIgnoreCase));
            if (preferred != null) WorkspaceBox.SelectedItem = preferred;
        }
        // Must come after the items are added, because it measures their text.
        SizeLocationCombo();
        UpdateNewWorkspaceVisibility();
        UpdateImportEnabled();
        // AddDroppedPaths already ends in RefreshPreview through RefreshList. The else branch is
        // only needed so an empty dialog still shows the hint text.
        if (seedPaths != null) AddDroppedPaths(seedPaths);
        else RefreshPreview();
    }

    /// <summary>
    /// Adds dropped file and folder paths to the import list.
    /// </summary>
    public void AddDroppedPaths(IEnumerable<string> paths)
    {
        // Nonexistent paths and unsupported file types are dropped first. A path that differs from
        // an existing entry only in case, such as C:\A.xlsx after c:\a.xlsx, is skipped.
        foreach (var path in NormalizeSources(paths))
        {
            if (!_files.Contains(path, System.StringComparer.OrdinalIgnoreCase)) _files.Add(path);
        }
        // Rebuilds the visible list and the preview; the button state is updated separately after
        // that.
        RefreshList();
        UpdateImportEnabled();
    }

    private void Files_OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they show the copy cursor; any other data shows the
        // no-drop cursor. Marking the event handled stops further handlers from processing it.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Files_OnDrop(object sender, DragEventArgs e)
    {
        // The pattern match skips the drop when the FileDrop data is not a string array.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddDroppedPaths(paths);
        e.Handled = true;
    }

    /// <summary>
    /// Normalizes files and folders from drag-drop, file browsing, or folder browsing.
    /// </summary>
    public static IReadOnlyList<string> ExpandImportPaths(IEnumerable<string> paths) => NormalizeSources(paths);

    /// <summary>
    /// Keeps a path if it is a directory, or if it is an existing file with a supported extension,
    /// because &amp;&amp; binds tighter than ||. For example, ["C:\data", "C:\notes.txt"] yields
    /// ["C:\data"]. An exception on one path skips only that path. No de-duplication happens here.
    /// </summary>
    private static List<string> NormalizeSources(IEnumerable<string> paths)
    {
        var result = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path) || File.Exists(path) && IsImportFile(path))
                    result.Add(path);
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// The extension check ignores case, so "REPORT.XLSX" passes. A path with no extension gives an
    /// empty extension and is rejected.
    /// </summary>
    private static bool IsImportFile(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".xlsx", System.StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xls", System.StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xlsm", System.StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".zip", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The selection decides whether the name panel is shown, whether Import is enabled, and which
    /// destination name the preview prints.
    /// </summary>
    private void WorkspaceBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateNewWorkspaceVisibility();
        UpdateImportEnabled();
        RefreshPreview();
    }

    /// <summary>
    /// The typed name feeds both the enable check and the destination text in the preview.
    /// </summary>
    private void NewWorkspaceNameBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateImportEnabled();
        RefreshPreview();
    }

    /// <summary>
    /// Widen the closed destination combo to fit its longest item.
    /// </summary>
    private void SizeLocationCombo()
    {
        // Measures each item at size 13 in the combo's own font, using the current DPI scale.
        var typeface = new Typeface(WorkspaceBox.FontFamily, WorkspaceBox.FontStyle, WorkspaceBox.FontWeight, WorkspaceBox.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The text width starts at 160, so short names never make the measured width smaller than
        // that.
        double maxTextWidth = 160;
        foreach (var item in _locationItems)
        {
            var ft = new FormattedText(item.ToString() ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 13, Brushes.Black, pixelsPerDip);
            maxTextWidth = System.Math.Max(maxTextWidth, ft.Width);
        }
        // Adds 48 for the arrow and padding, then clamps the result. For example, a longest text
        // of 300 gives 348, while short names give 160 + 48 = 208, which clamps up to 220.
        double width = System.Math.Clamp(maxTextWidth + 48, 220, 520);
        WorkspaceBox.Width = width;
        // The name box gets the same width so the two controls line up.
        if (NewWorkspaceNameBox != null)
            NewWorkspaceNameBox.Width = width;
    }

    private void UpdateNewWorkspaceVisibility()
    {
        // True only when the new-workspace sentinel is selected; the placeholder and workspaces
        // give false.
        bool isNew = WorkspaceBox.SelectedItem is string s && s == "＋ New workspace…";
        NewWorkspacePanel.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
        // Filling in a default name means HasImportLocation is satisfied as soon as the sentinel
        // is chosen.
        if (isNew && string.IsNullOrWhiteSpace(NewWorkspaceNameBox.Text))
            NewWorkspaceNameBox.Text = "New Workspace";
    }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        // The filter limits what the dialog offers, but the chosen names still pass through
        // NormalizeSources.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Excel or zip files to import",
            Filter = "Excel or zip|*.xlsx;*.xls;*.xlsm;*.zip|Excel (*.xlsx;*.xls;*.xlsm)|*.xlsx;*.xls;*.xlsm|Zip (*.zip)|*.zip",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) == true) AddDroppedPaths(dlg.FileNames);
    }

    private void BrowseFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // Multiple folders can be picked, and each is added as one source.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select a folder to import",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) == true) AddDroppedPaths(dlg.FolderNames);
    }

    /// <summary>
    /// Rebuilds the list completely, showing display names rather than full paths.
    /// </summary>
    private void RefreshList()
    {
        FileList.Items.Clear();
        foreach (var p in _files) FileList.Items.Add(SourceDisplayName(p));
        RefreshPreview();
    }

    /// <summary>
    /// Trailing separators are trimmed from folders because Path.GetFileName returns an empty
    /// string for "C:\data\"; after trimming it returns "data".
    /// </summary>
    private static string SourceDisplayName(string path) =>
        Directory.Exists(path) ? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : Path.GetFileName(path);

    /// <summary>
    /// Shows what will be imported: a single-file section for one file, a group per dropped file
    /// or folder, then their sheets indented beneath — each with its destination.
    /// </summary>
    private void RefreshPreview()
    {
        // Returns when the preview panel has not been created yet.
        if (PreviewPanel == null) return;
        PreviewPanel.Children.Clear();
        // With no sources, only the hint text is shown.
        if (_files.Count == 0)
        {
            PreviewPanel.Children.Add(new TextBlock
            {
                Text = "Add a file, zip, or folder to preview what will be imported.",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        string location = PreviewLocationName();
        // Builds one group per source. A separator goes between groups, never before the first
        // one.
        var groups = SheetImportPackager.BuildPreview(_files);
        for (int g = 0; g < groups.Count; g++)
        {
            if (g > 0) PreviewPanel.Children.Add(GroupSeparator());
            var group = groups[g];
            // A plain file with exactly one sheet collapses into a single FILE line with its
            // destination, and its attachments and comments are indented by 16. Every other group
            // gets a header, then either a muted "no sheets" line or a separator followed by
            // sheets at indent 16 with their children at 32. Sheets from a zip are prefixed with
            // "+ ".
            if (group.Kind == ImportPreviewKind.File && group.Sheets.Count == 1)
            {
                PreviewPanel.Children.Add(BuildFileSheetLine(group, group.Sheets[0], location));
                foreach (var attachment in group.Sheets[0].Attachments)
                    PreviewPanel.Children.Add(BuildAttachmentLine(attachment, 16));
                foreach (var comment in group.Sheets[0].Comments)
                    PreviewPanel.Children.Add(BuildCommentLine(comment, 16));
            }
            else
            {
                PreviewPanel.Children.Add(BuildGroupHeader(group));
                if (group.Sheets.Count == 0)
                {
                    PreviewPanel.Children.Add(MutedLine("  No Excel sheets found", 16));
                }
                else
                {
                    PreviewPanel.Children.Add(GroupSeparator());
                    foreach (var sheet in group.Sheets)
                    {
                        var prefix = group.Kind == ImportPreviewKind.Zip ? "+ " : "";
                        PreviewPanel.Children.Add(BuildSheetLine(sheet, location, prefix, 16));
                        foreach (var attachment in sheet.Attachments)
                            PreviewPanel.Children.Add(BuildAttachmentLine(attachment, 32));
                        foreach (var comment in sheet.Comments)
                            PreviewPanel.Children.Add(BuildCommentLine(comment, 32));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The name the destination icon shows — the chosen location, or the new workspace's name.
    /// </summary>
    private string PreviewLocationName()
    {
        // Falls back to "Location" when the placeholder is selected or the new name is blank. The
        // typed name is trimmed, so "  Q3 " shows as "Q3".
        if (WorkspaceBox.SelectedItem is string s && s == "＋ New workspace…")
        {
            string name = (NewWorkspaceNameBox.Text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(name) ? "Location" : name;
        }
        return WorkspaceBox.SelectedItem is WorkspaceInfo workspace ? workspace.Name : "Location";
    }

    /// <summary>
    /// Bold, colour-coded header for a dropped file or folder above its sheets.
    /// </summary>
    private UIElement BuildGroupHeader(ImportPreviewGroup group)
    {
        // Any kind other than Folder or Zip falls through to the FILE badge with the green accent.
        string badge = group.Kind switch
        {
            ImportPreviewKind.Folder => "FOLDER",
            ImportPreviewKind.Zip => "ZIP",
            _ => "FILE"
        };
        var accent = group.Kind switch
        {
            ImportPreviewKind.Folder => System.Windows.Media.Color.FromRgb(217, 119, 6),   // amber
            ImportPreviewKind.Zip => System.Windows.Media.Color.FromRgb(37, 99, 235),      // blue
            _ => System.Windows.Media.Color.FromRgb(33, 115, 70)                           // Excel green
        };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 2) };
        panel.Children.Add(KindBadge(badge, accent));
        panel.Children.Add(new TextBlock
        {
            Text = group.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Always draws the FILE badge; it is only reached for File groups that have exactly one sheet.
    /// </summary>
    private UIElement BuildFileSheetLine(ImportPreviewGroup group, ImportPreviewSheet sheet, string location)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 2)
        };
        panel.Children.Add(KindBadge("FILE", System.Windows.Media.Color.FromRgb(33, 115, 70)));
        panel.Children.Add(new TextBlock
        {
            Text = group.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        AppendDestination(panel, location, sheet.SheetName);
        return panel;
    }

    /// <summary>
    /// Shows the sheet's relative path inside its source, then its destination. The margin carries
    /// the indent.
    /// </summary>
    private UIElement BuildSheetLine(ImportPreviewSheet sheet, string location, string prefix, double indent)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(indent, 2, 0, 2)
        };
        if (!string.IsNullOrEmpty(prefix) || indent > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(prefix) ? "" : prefix,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = sheet.RelativePath,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        AppendDestination(panel, location, sheet.SheetName);
        return panel;
    }

    /// <summary>
    /// The trailing "→ Workspace \ Sheet" destination, with workspace and sheet icons.
    /// </summary>
    private void AppendDestination(StackPanel panel, string location, string sheetName)
    {
        // Appends, in this order, the arrow, the workspace icon, the location, a backslash
        // separator, the sheet icon and the sheet name.
        panel.Children.Add(new TextBlock
        {
            Text = "  →  ",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(SmallIcon(ItemTypeIcons.Get("Workspace")));
        panel.Children.Add(new TextBlock
        {
            Text = location,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "  \\  ",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(SmallIcon(ItemTypeIcons.Get("Sheet")));
        panel.Children.Add(new TextBlock
        {
            Text = sheetName,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        });
    }

    private UIElement BuildAttachmentLine(ImportPreviewAttachment attachment, double indent)
    {
        // The row label appears only when RowNumber has a value. For example, 12 gives "+
        // Attachment Row 12 ".
        string anchor = attachment.RowNumber is int row ? $"Row {row} " : "";
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(indent, 1, 0, 1)
        };
        panel.Children.Add(new TextBlock
        {
            Text = "+ Attachment " + anchor,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The icon is chosen from the attachment's display name.
        panel.Children.Add(SmallIcon(FileKindIcons.ForFile(attachment.DisplayName)));
        panel.Children.Add(new TextBlock
        {
            Text = attachment.DisplayName,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        });
        return panel;
    }

    private UIElement BuildCommentLine(string comment, double indent)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(indent, 1, 0, 1)
        };
        panel.Children.Add(new TextBlock
        {
            Text = "+ Comment ",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Comments use one fixed icon instead of choosing it by file name.
        panel.Children.Add(SmallIcon(FileKindIcons.Comment()));
        panel.Children.Add(new TextBlock
        {
            Text = comment,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryForegroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        return panel;
    }

    /// <summary>Small rounded badge — the group header's source-kind tag.</summary>
    private static Border KindBadge(string text, System.Windows.Media.Color color)
    {
        // The text brush is frozen. The background reuses the same colour at alpha 28 of 255 to
        // make a faint tint.
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(28, color.R, color.G, color.B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = brush
            }
        };
    }

    /// <summary>
    /// Scales the icon uniformly into a 14 by 14 box, snapped to device pixels.
    /// </summary>
    private static System.Windows.Controls.Image SmallIcon(System.Windows.Media.ImageSource source) => new()
    {
        Source = source,
        Width = 14,
        Height = 14,
        VerticalAlignment = VerticalAlignment.Center,
        Stretch = System.Windows.Media.Stretch.Uniform,
        SnapsToDevicePixels = true
    };

    /// <summary>
    /// Uses a fixed colour rather than the MutedForegroundBrush resource used elsewhere.
    /// </summary>
    private static TextBlock MutedLine(string text, double indent) => new()
    {
        Text = text,
        FontSize = 12,
        Margin = new Thickness(indent, 2, 0, 2),
        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(98, 125, 152)) // muted
    };

    /// <summary>
    /// Draws a 1-pixel rule with 8 of space above and below.
    /// </summary>
    private static Border GroupSeparator() => new()
    {
        Height = 1,
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 222, 229)),
        Margin = new Thickness(0, 8, 0, 8)
    };

    /// <summary>
    /// Returns when the button has not been created yet. Otherwise Import is enabled only with at
    /// least one source and a usable location.
    /// </summary>
    private void UpdateImportEnabled()
    {
        if (ImportButton == null) return;
        ImportButton.IsEnabled = _files.Count > 0 && HasImportLocation();
    }

    private bool HasImportLocation()
    {
        // Constant string patterns compare the selected object with the sentinel text; a null
        // combo or null selection also counts as no location.
        if (WorkspaceBox?.SelectedItem is null || WorkspaceBox.SelectedItem is "Select Location")
            return false;
        // The new-workspace choice counts only if the name contains something other than
        // whitespace.
        if (WorkspaceBox.SelectedItem is "＋ New workspace…")
            return !string.IsNullOrWhiteSpace(NewWorkspaceNameBox?.Text);
        return WorkspaceBox.SelectedItem is WorkspaceInfo;
    }

    private void Import_OnClick(object sender, RoutedEventArgs e)
    {
        // Repeats the enable rules with explanatory messages, so a click is still validated even
        // if the button state is stale.
        if (_files.Count == 0)
        {
            MessageBox.Show(this, "Select one or more Excel files, zip files, or folders.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (WorkspaceBox.SelectedItem is null || WorkspaceBox.SelectedItem is "Select Location")
        {
            MessageBox.Show(this, "Select a location.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (WorkspaceBox.SelectedItem is "＋ New workspace…")
        {
            // The name is trimmed before it is stored, so "  Q3  " is returned as "Q3".
            string name = (NewWorkspaceNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Enter a new workspace name.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // For a new workspace, SelectedWorkspace stays null and the caller receives only the
            // name to create.
            CreateNewWorkspace = true;
            NewWorkspaceName = name;
            SelectedWorkspace = null;
            // Setting DialogResult is only valid when the window was shown with ShowDialog; the
            // caller reads it to learn the outcome.
            DialogResult = true;
            Close();
            return;
        }
        // Any other selected object is treated as having no location.
        if (WorkspaceBox.SelectedItem is not WorkspaceInfo ws)
        {
            MessageBox.Show(this, "Select a location.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Clears the new-workspace fields so an existing workspace is never reported together with
        // a new name.
        CreateNewWorkspace = false;
        NewWorkspaceName = null;
        SelectedWorkspace = ws;
        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // The false result tells the caller to ignore the selection properties.
        DialogResult = false;
        Close();
    }
}
