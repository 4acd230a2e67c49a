/*
 * A modal list of workspaces that returns the chosen one in SelectedWorkspace, which
 * PickWorkspaceForCopyAsync reads only when ShowDialog returns true.
 */
using System.Windows;
using SheetExplorer.Models;

namespace SheetExplorer.Views;

public partial class PickWorkspaceWindow : Window
{
    public WorkspaceInfo? SelectedWorkspace { get; private set; }

    public PickWorkspaceWindow(IReadOnlyList<WorkspaceInfo> workspaces, string? prompt = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(prompt))
            PromptText.Text = prompt;

        List.ItemsSource = workspaces;
        if (workspaces.Count > 0)
            List.SelectedIndex = 0;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        SelectedWorkspace = List.SelectedItem as WorkspaceInfo;
        // Setting DialogResult closes the window, and with nothing selected it closes as
        // cancelled.
        DialogResult = SelectedWorkspace != null;
    }
}
