/*
 * Dialog that collects what the user wants to create and returns it as a CreateItemSpec in Result.
 * The location combo holds two string sentinels followed by the available WorkspaceInfo objects.
 * The left pane gets type rows and Sheet starting-view rows, each tagged with a ("type", x) or
 * ("view", x) tuple. Clicking a row calls SelectType, which stores the choice, restyles every
 * tagged row, sets the hint and calls UpdateFieldVisibility to show or hide the inputs.
 * Create_OnClick checks the inputs for the chosen type and only then sets Result and closes with
 * DialogResult true, so Result stays null after a cancel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SheetExplorer.Models;

namespace SheetExplorer.Views;

/// <summary>
/// Left-pane list includes Workspace / Sheet / Report / Dashboard and Sheet sub-views.
/// </summary>
public partial class CreateItemWindow : Window
{
    /// <summary>Sentinel for the combo's placeholder first row (not a significant value).</summary>
    public const string SelectLocationSentinel = "Select Location";
    /// <summary>
    /// Second combo row; choosing it shows NewWorkspacePanel and makes Create ask for a new
    /// workspace instead of an existing workspace id.
    /// </summary>
    public const string NewWorkspaceSentinel = "＋ New workspace…";

    /// <summary>
    /// Set only by a successful Create_OnClick; null otherwise.
    /// </summary>
    public CreateItemSpec Result { get; private set; }

    /// <summary>
    /// Mixed list: the two sentinel strings first, then WorkspaceInfo objects. Selection checks
    /// compare SelectedItem by reference against these same constant instances.
    /// </summary>
    private readonly List<object> _locationItems = new();
    /// <summary>
    /// These defaults match the SelectType("Sheet", "Table") call that BuildTypeList makes.
    /// </summary>
    private string _selectedType = "Sheet";
    private string _selectedView = "Table";

    public CreateItemWindow(IEnumerable<WorkspaceInfo> workspaces)
    {
        InitializeComponent();

        _locationItems.Add(SelectLocationSentinel);
        _locationItems.Add(NewWorkspaceSentinel);
        _locationItems.AddRange(workspaces);
        WorkspaceBox.ItemsSource = _locationItems;
        // Index 0 is the placeholder, so no real location is selected until the user picks one;
        // Create rejects it.
        WorkspaceBox.SelectedIndex = 0;

        BuildTypeList();
        UpdateFieldVisibility();

        // Focus the name box once the window is shown, if it is visible.
        Loaded += (_, _) =>
        {
            // With Workspace selected the name panel is collapsed, so the focus step is skipped.
            if (NamePanel.Visibility == Visibility.Visible)
            {
                NameBox.SelectAll();
                NameBox.Focus();
            }
        };
    }

    private void BuildTypeList()
    {
        // Cleared first so the rows are not duplicated; the section label sits between the type
        // rows and the view rows.
        TypeList.Children.Clear();

        AddTypeRow("Workspace", "Workspace");
        AddTypeRow("Sheet", "Sheet", showChevron: true);
        AddTypeRow("Report", "Report");
        AddTypeRow("Dashboard", "Dashboard");
        AddSectionLabel("Choose a starting view");
        AddViewRow("Table", "Table");
        AddViewRow("Board", "Board");
        AddViewRow("Timeline", "Timeline");
        AddViewRow("Gantt", "Gantt");

        SelectType("Sheet", "Table");
    }

    private void AddSectionLabel(string text)
    {
        TypeList.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(8, 12, 8, 6),
            Foreground = (Brush)FindResource("MutedForegroundBrush"),
        });
    }

    private void AddTypeRow(string type, string label, bool showChevron = false)
    {
        Border row = MakeRow(label, ItemTypeIcons.Get(type), showChevron);
        // SelectType reads this two-item tuple to decide whether the row is highlighted.
        row.Tag = ("type", type);
        // Clicking Sheet keeps the last chosen view. Other types pass null, which leaves
        // _selectedView unchanged for later.
        row.MouseLeftButtonUp += (_, _) => SelectType(type, type == "Sheet" ? _selectedView : null);
        TypeList.Children.Add(row);
    }

    private void AddViewRow(string view, string label)
    {
        Border row = MakeRow(label, ViewTypeIcons.Get(view), showChevron: false);
        row.Tag = ("view", view);
        // A view row also switches the type to Sheet, so picking "Board" while Report is active
        // selects a Board sheet.
        row.MouseLeftButtonUp += (_, _) => SelectType("Sheet", view);
        TypeList.Children.Add(row);
    }

    private Border MakeRow(string label, ImageSource icon, bool showChevron)
    {
        // The label is added last so that, with LastChildFill, it fills the space between the left
        // icon and the optional right chevron.
        var dock = new DockPanel { LastChildFill = true };

        var image = new Image
        {
            Source = icon,
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);

        DockPanel.SetDock(image, Dock.Left);
        dock.Children.Add(image);

        if (showChevron)
        {
            var chevron = new TextBlock
            {
                Text = "›",
                FontSize = 16,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("MutedForegroundBrush"),
            };
            DockPanel.SetDock(chevron, Dock.Right);
            dock.Children.Add(chevron);
        }

        dock.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
        });

        var border = new Border
        {
            Child = dock,
            Padding = new Thickness(10, 9, 10, 9),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(2),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        return border;
    }

    private void SelectType(string type, string? view)
    {
        _selectedType = type;
        // A null or blank view keeps the previously chosen view.
        if (!string.IsNullOrWhiteSpace(view)) _selectedView = view!;

        foreach (var child in TypeList.Children)
        {
            // Children without a two-item tuple tag, such as the section label TextBlock, are
            // skipped.
            if (child is not Border row || row.Tag is not ITuple tuple || tuple.Length != 2) continue;
            if (tuple[0] is not string kind || tuple[1] is not string value) continue;

            // View rows light up only while the type is Sheet. Choosing Report un-highlights Table
            // but keeps _selectedView as "Table", so Table lights up again when Sheet is picked.
            bool active = kind == "type"
                ? value == _selectedType
                : _selectedType == "Sheet" && value == _selectedView;

            row.Background = active
                ? new SolidColorBrush(Color.FromRgb(0xE8, 0xF0, 0xFE))
                : System.Windows.Media.Brushes.Transparent;
            row.BorderBrush = active ? (Brush)FindResource("BrandBrush") : System.Windows.Media.Brushes.Transparent;
            row.BorderThickness = active ? new Thickness(2, 0, 0, 0) : new Thickness(0);
        }

        // Any type not named here, in practice Sheet, gets the sheet hint that includes the
        // current view.
        HintText.Text = _selectedType switch
        {
            "Workspace" => "Creates an empty workspace. Enter a workspace name below.",
            "Dashboard" => "Creates a blank dashboard in the selected location.",
            "Report" => "Reports need source sheets in Smartsheet — create Sheet or Dashboard here instead.",
            _ => $"Creates a sheet ({_selectedView} starting view) in the selected location.",
        };
        UpdateFieldVisibility();
    }

    private void WorkspaceBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateFieldVisibility();
    }

    private void UpdateFieldVisibility()
    {
        // Workspace creation needs only the new-workspace name, so the item name and location
        // inputs are hidden.
        bool isWorkspaceOnly = _selectedType == "Workspace";
        NamePanel.Visibility = isWorkspaceOnly ? Visibility.Collapsed : Visibility.Visible;
        LocationPanel.Visibility = isWorkspaceOnly ? Visibility.Collapsed : Visibility.Visible;
        if (isWorkspaceOnly)
        {
            NewWorkspacePanel.Visibility = Visibility.Visible;
            // Fills the default only when the box is empty, so a name the user typed survives
            // switching types.
            if (string.IsNullOrWhiteSpace(NewWorkspaceNameBox.Text))
            {
                NewWorkspaceNameBox.Text = "New Workspace";
            }
            return;
        }

        // Reference comparison with the sentinel; the new-workspace name is asked for only when
        // that row is selected.
        bool newWs = WorkspaceBox.SelectedItem == NewWorkspaceSentinel;
        NewWorkspacePanel.Visibility = newWs ? Visibility.Visible : Visibility.Collapsed;
        if (newWs && string.IsNullOrWhiteSpace(NewWorkspaceNameBox.Text))
        {
            NewWorkspaceNameBox.Text = "New Workspace";
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Create_OnClick(object sender, RoutedEventArgs e)
    {
        if (_selectedType == "Workspace")
        {
            // For Workspace the name is checked after trimming and copied into both Name and
            // NewWorkspaceName.
            string wsName = (NewWorkspaceNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(wsName))
            {
                MessageBox.Show(this, "Enter a workspace name.", "Create",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Result = new CreateItemSpec
            {
                ItemType = "Workspace",
                Name = wsName,
                CreateNewWorkspace = true,
                NewWorkspaceName = wsName,
                WorkspaceOnly = true,
            };
            DialogResult = true;
            Close();
            return;
        }

        string name = (NameBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Enter a name.", "Create",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Report is refused only after the name check, so this message appears only once a name
        // has been entered.
        if (_selectedType == "Report")
        {
            MessageBox.Show(
                this,
                "Smartsheet reports must be configured with source sheets in the Smartsheet UI.\n\n" +
                "Create a Sheet, Dashboard, or Workspace here instead.",
                "Create report",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Both a missing selection and the placeholder row count as no location.
        if (WorkspaceBox.SelectedItem == null || WorkspaceBox.SelectedItem == SelectLocationSentinel)
        {
            MessageBox.Show(this, "Select a location.", "Create",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        bool createNewWorkspace = WorkspaceBox.SelectedItem == NewWorkspaceSentinel;
        string newWorkspaceName = (NewWorkspaceNameBox.Text ?? string.Empty).Trim();
        // Stays 0 when a new workspace is to be created, since there is no existing id to send.
        long workspaceId = 0;
        if (!createNewWorkspace)
        {
            // Any selection that is not a WorkspaceInfo is refused with the same message.
            if (WorkspaceBox.SelectedItem is not WorkspaceInfo ws)
            {
                MessageBox.Show(this, "Select a location.", "Create",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            workspaceId = ws.Id;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(newWorkspaceName))
            {
                MessageBox.Show(this, "Enter a new workspace name.", "Create",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        // SheetView is set only for sheets, so a Dashboard result carries null; NewWorkspaceName
        // is null unless a new workspace was chosen.
        Result = new CreateItemSpec
        {
            Name = name,
            WorkspaceId = workspaceId,
            ItemType = _selectedType,
            SheetView = _selectedType == "Sheet" ? _selectedView : null,
            CreateNewWorkspace = createNewWorkspace,
            NewWorkspaceName = createNewWorkspace ? newWorkspaceName : null,
            WorkspaceOnly = false,
        };
        DialogResult = true;
        Close();
    }
}
