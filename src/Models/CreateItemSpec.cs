using CommunityToolkit.Mvvm.ComponentModel;

namespace SheetExplorer.Models;

public partial class CreateItemSpec : ObservableObject
{
    [ObservableProperty]
    private string _itemType = "Sheet";

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private WorkspaceInfo? _workspace;

    [ObservableProperty]
    private bool _workspaceOnly;

    [ObservableProperty]
    private bool _createNewWorkspace;

    [ObservableProperty]
    private string _newWorkspaceName = string.Empty;

    [ObservableProperty]
    private string _sheetView = "GRID";

    /// <summary>
    /// Set only when a new workspace is created first, so its id wins over both the picked
    /// workspace and the WorkspaceOnly rule.
    /// </summary>
    private long? _workspaceIdOverride;

    /// <summary>Workspace to create in: an explicitly set id, else the picked workspace, or 0 when only a workspace is created.</summary>
    public long WorkspaceId
    {
        // With WorkspaceOnly and no override this yields 0; a missing Workspace also yields 0
        // rather than null.
        get => _workspaceIdOverride ?? (WorkspaceOnly ? 0 : Workspace?.Id ?? 0);
        set => _workspaceIdOverride = value;
    }

    /// <summary>
    /// Exact, case-sensitive match, so "sheet" would not count as a sheet.
    /// </summary>
    public bool IsSheet => ItemType == "Sheet";
}
