using System.Windows;
using System.Windows.Controls;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

public partial class DuplicateItemWindow : Window
{
    private readonly Func<string, Task<IReadOnlyList<WorkspaceInfo>>>? _loadWorkspaces;

    public CopyItemSpec? Result { get; private set; }

    private WorkspaceInfo? SelectedWorkspace => WorkspaceList.SelectedItem as WorkspaceInfo;

    public DuplicateItemWindow(
        SheetItem source,
        IReadOnlyList<WorkspaceInfo> workspaces,
        Func<string, Task<IReadOnlyList<WorkspaceInfo>>>? loadWorkspaces = null)
    {
        InitializeComponent();
        _loadWorkspaces = loadWorkspaces;

        NameBox.Text = $"{source.Name} (copy)";
        ListPrompt.Text = $"Copying: {source.Name}";

        // With no workspaces, a disabled placeholder row is shown and the destination must be
        // typed.
        if (workspaces.Count == 0)
        {
            WorkspaceList.Items.Add(new ListBoxItem
            {
                Content = "Enter, type, or browse to choose a destination\n"
                    + "(Workspace name, folder in Smart folder, URL, or id:123456)",
                IsEnabled = false
            });
            WorkspaceList.IsEnabled = false;
            UpdateDestination();
        }
        else
        {
            WorkspaceList.ItemsSource = workspaces;
            WorkspaceList.SelectedIndex = 0;
        }
    }

    private void UpdateDestination()
    {
        var raw = (DestinationBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            DestinationLabel.Text = "Type a workspace name or id:123456 above, or pick from the list.";
            DestinationHint.Text = "Workspaces only. Folder paths are not supported.";
            return;
        }

        // Ids of 0 or less are treated as typed text, not as an id.
        if (WorkspaceResolver.TryParseIdPrefix(raw, out var id) && id > 0)
        {
            DestinationLabel.Text = $"Destination id: {id}";
            DestinationHint.Text = "Smartsheet workspace id";
            return;
        }

        DestinationLabel.Text = $"Destination: {raw}";
        DestinationHint.Text = "Typed name or URL";
    }

    /// <summary>
    /// Does nothing without a loader; an empty box with a selection just copies the selected name.
    /// </summary>
    private async void ResolveDestination_Click(object sender, RoutedEventArgs e)
    {
        if (_loadWorkspaces == null)
            return;

        var raw = (DestinationBox.Text ?? "").Trim();
        var selected = SelectedWorkspace;
        if (string.IsNullOrWhiteSpace(raw) && selected != null)
        {
            DestinationBox.Text = selected.Name;
            UpdateDestination();
            return;
        }

        try
        {
            var all = await _loadWorkspaces("Resolve");
            var writable = all
                .Where(w => w.CanCreateItems || string.IsNullOrWhiteSpace(w.AccessLevel))
                .ToList();

            if (WorkspaceResolver.TryParseIdPrefix(raw, out var id) && id > 0)
            {
                // An id not found in the writable list is still accepted under a placeholder name
                // "id:<n>".
                var byId = writable.FirstOrDefault(w => w.Id == id)
                    ?? new WorkspaceInfo { Id = id, Name = $"id:{id}" };
                SelectInList(byId);
            }
            else if (WorkspaceResolver.TryResolveOne(raw, writable, out var match))
            {
                SelectInList(match!);
            }
            else if (selected != null)
            {
                DestinationBox.Text = selected.Name;
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Resolve", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        UpdateDestination();
    }

    private void SelectInList(WorkspaceInfo ws)
    {
        // Reads ItemsSource first, falling back to the Items collection when the list was filled
        // directly.
        var list = WorkspaceList.ItemsSource as IReadOnlyList<WorkspaceInfo> ?? WorkspaceList.Items.OfType<WorkspaceInfo>().ToList();
        var index = -1;
        for (var i = 0; i < list.Count; i++)
        {
            // Matches by id or by case-insensitive name, so a placeholder "id:<n>" entry still
            // matches by id.
            if (list[i].Id == ws.Id || list[i].Name.Equals(ws.Name, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }

        DestinationBox.Text = ws.Name;
        UpdateDestination();

        // No match leaves the list selection unchanged while the box shows the new name.
        if (index >= 0)
            WorkspaceList.SelectedIndex = index;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder in your Smart folder" };
        if (dlg.ShowDialog() != true)
            return;

        var root = UserPrefs.ExportFolder.TrimEnd('\\', '/');
        var pick = dlg.FolderName.TrimEnd('\\', '/');
        // Appending the separator stops a sibling such as "Exports2" from matching a root
        // "Exports".
        var rootCmp = root + Path.DirectorySeparatorChar;

        // Picking the root itself maps to "My Favorites".
        if (string.Equals(pick, root, StringComparison.OrdinalIgnoreCase))
        {
            DestinationBox.Text = "My Favorites";
        }
        else if (pick.StartsWith(rootCmp, StringComparison.OrdinalIgnoreCase))
        {
            // Separators are normalised to backslashes, so "a/b" becomes "a\\b".
            var rel = pick[rootCmp.Length..].Replace('/', '\\').Replace(Path.DirectorySeparatorChar, '\\');
            DestinationBox.Text = rel;
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Choose a folder inside your Smart folder, or a Smartsheet workspace from the list.",
                "Copy destination",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        UpdateDestination();
    }

    private void DestinationBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => UpdateDestination();

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            System.Windows.MessageBox.Show("Enter a name for the copy.", "Copy", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        long? destinationWorkspaceId = null;
        string? destinationWorkspaceName = null;

        var raw = (DestinationBox.Text ?? "").Trim();
        // Typed text takes priority over the list selection.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // An id here is accepted without the positive check used by the resolve button.
            if (WorkspaceResolver.TryParseIdPrefix(raw, out var parsedId))
            {
                destinationWorkspaceId = parsedId;
                destinationWorkspaceName = $"id:{parsedId}";
            }
            else if (_loadWorkspaces == null && DestinationLooksLikeFolder(raw))
            {
                System.Windows.MessageBox.Show(
                    "Folder paths are not supported — copies go into a Smartsheet workspace.\n\n"
                    + "Enter a workspace name, URL, or id:123456.",
                    "Copy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            else if (_loadWorkspaces == null && WorkspaceResolver.TryResolveOne(raw, out var resolved)
                && resolved!.Id > 0 && WorkspaceResolver.IsTrustedId(resolved.Id))
            {
                destinationWorkspaceId = resolved.Id;
                destinationWorkspaceName = resolved.Name;
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Pick workspace, or type its exact name or copied workspace id:123456.",
                    "Copy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
        }
        else if (SelectedWorkspace is { } selected)
        {
            destinationWorkspaceId = selected.Id;
            destinationWorkspaceName = selected.Name;
        }

        Result = new CopyItemSpec
        {
            Name = NameBox.Text.Trim(),
            WorkspaceId = destinationWorkspaceId,
            WorkspaceName = destinationWorkspaceName
        };
        DialogResult = true;
    }

    /// <summary>
    /// Flags folder URLs, UNC paths, drive paths like "C:\\x", and paths under the export folder.
    /// </summary>
    private static bool DestinationLooksLikeFolder(string raw)
    {
        var root = UserPrefs.ExportFolder.TrimEnd('\\', '/');
        if (raw.Contains("/folders/", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("\\folders\\", StringComparison.OrdinalIgnoreCase))
            return true;
        if (raw.StartsWith("\\\\", StringComparison.Ordinal))
            return true;
        // Length of at least 3 means "C:" alone does not count as a folder.
        if (raw.Length >= 3 && char.IsLetter(raw[0]) && raw[1] == ':')
            return true;
        if (raw.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
}
