namespace SheetExplorer.Models;

public sealed class CopyItemSpec
{
    /// <summary>
    /// The target workspace, or null for none; WorkspaceName is kept alongside it for display.
    /// </summary>
    public long? WorkspaceId { get; set; }

    public string? WorkspaceName { get; set; }

    public string Name { get; set; } = string.Empty;
}
