/*
 * Collects a name and a target workspace for copying a sheet item. The constructor prefills "Copy
 * of" plus the item name and a slash-prefixed location, and preselects the item's own workspace
 * when its positive id matches one in the list. Browse can replace that choice through
 * PickWorkspaceWindow. Duplicate requires a non-blank trimmed name, then fills Result and closes
 * with DialogResult true, so Result stays null after any other close.
 */
using System.Windows;
using SheetExplorer.Models;

namespace SheetExplorer.Views;

public partial class DuplicateItemWindow : Window
{
    private readonly IReadOnlyList<WorkspaceInfo> _workspaces;

    public CopyItemSpec? Result { get; private set; }

    public DuplicateItemWindow(
        SheetItem item,
        IReadOnlyList<WorkspaceInfo> workspaces)
    {
        _workspaces = workspaces;
        InitializeComponent();

        NameBox.Text = $"Copy of {item.Name}";
        // For example, " /Reports " trims to "/Reports", loses its leading slash to become
        // "Reports", and is shown as "/Reports"; a blank location shows just "/".
        LocationBox.Text = string.IsNullOrWhiteSpace(item.Location)
            ? "/"
            : "/" + item.Location.Trim().TrimStart('/');
        if (item.WorkspaceId.HasValue && item.WorkspaceId.Value > 0)
        {
            ResultWorkspace = _workspaces.FirstOrDefault(w => w.Id == item.WorkspaceId.Value);
        }

        NameBox.SelectAll();
        NameBox.Focus();
    }

    /// <summary>
    /// Null when no workspace matched or was picked; the copy spec then carries a null id and name.
    /// </summary>
    private WorkspaceInfo? ResultWorkspace { get; set; }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        if (_workspaces.Count == 0)
        {
            MessageBox.Show(this,
                "No workspaces are available.",
                "Copy",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var picker = new PickWorkspaceWindow(_workspaces, "Choose where to save the copy.") { Owner = this };
        if (picker.ShowDialog() != true)
        {
            return;
        }

        if (picker.SelectedWorkspace is { } ws)
        {
            ResultWorkspace = ws;
            // The location box now shows only the workspace name, replacing the item's original
            // path.
            LocationBox.Text = "/" + ws.Name;
        }
    }

    private void Duplicate_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this,
                "Enter a name for the copy.",
                "Copy",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        Result = new CopyItemSpec
        {
            Name = name,
            WorkspaceId = ResultWorkspace?.Id,
            WorkspaceName = ResultWorkspace?.Name
        };

        DialogResult = true;
        Close();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
