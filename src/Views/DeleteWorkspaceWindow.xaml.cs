/*
 * Confirms a workspace deletion: shows the name, or a generic label when blank, and returns true
 * on Delete and false on Cancel through DialogResult.
 */
using System.Windows;

namespace SheetExplorer.Views;

public partial class DeleteWorkspaceWindow : Window
{
    public DeleteWorkspaceWindow(string workspaceName)
    {
        InitializeComponent();
        // Whitespace-only names also get the generic label.
        WorkspaceNameText.Text = string.IsNullOrWhiteSpace(workspaceName)
            ? "This workspace"
            : $"Workspace: {workspaceName}";
    }

    private void Delete_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
