using System.Windows;
using Microsoft.Win32;
using SheetExplorer.Models;
using SheetExplorer.ViewModels;

namespace SheetExplorer.Views;

public partial class CreateItemWindow : Window
{
    private readonly CreateItemSpec _spec;

    /// <summary>
    /// Never null: a cancelled dialog still returns the spec, so callers must check ShowDialog
    /// first.
    /// </summary>
    public CreateItemSpec? Result => _spec;

    public CreateItemWindow(IReadOnlyList<WorkspaceInfo>? preloadedWorkspaces = null)
    {
        InitializeComponent();
        _spec = new CreateItemSpec();
        DataContext = _spec;
        // Default name is prefilled so a new workspace can be created without typing.
        _spec.NewWorkspaceName = $"{Environment.UserName} Workspace";
        // An empty or null list leaves the XAML-bound list untouched.
        if (Workspaces != null && preloadedWorkspaces is { Count: > 0 })
            Workspaces.ItemsSource = preloadedWorkspaces;
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel and CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
            return;

        // Only the file name and type are taken; the file's contents are not read here.
        _spec.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
        _spec.ItemType = "Sheet";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_spec.CreateNewWorkspace)
        {
            if (string.IsNullOrWhiteSpace(_spec.NewWorkspaceName))
            {
                System.Windows.MessageBox.Show("Enter a name for the new workspace.", "Create", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A new workspace still needs an item name unless only the workspace is being created.
            if (!_spec.WorkspaceOnly && string.IsNullOrWhiteSpace(_spec.Name))
            {
                System.Windows.MessageBox.Show("Enter a name for what you're creating, or check “Workspace only”.", "Create", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        else if (!_spec.WorkspaceOnly)
        {
            if (string.IsNullOrWhiteSpace(_spec.Name))
            {
                System.Windows.MessageBox.Show("Enter a name for what you're creating.", "Create", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Inside this branch WorkspaceOnly is already false, so this only checks that a
            // workspace was picked.
            if (!_spec.WorkspaceOnly && _spec.Workspace == null)
            {
                System.Windows.MessageBox.Show("Pick the workspace to create this in, or create a new workspace.", "Create", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        DialogResult = true;
    }
}
