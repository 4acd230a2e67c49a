namespace SheetExplorer.Models;

/// <summary>Options for copying a sheet or dashboard.</summary>
public sealed class CopyItemSpec
{
    public string Name { get; init; } = string.Empty;

    /// <summary>Target workspace id, or null for the same workspace as the original.</summary>
    public long? WorkspaceId { get; init; }

    /// <summary>
    /// Shown on the new row only; the id, not this name, decides where the copy goes.
    /// </summary>
    public string? WorkspaceName { get; init; }

    /// <summary>Display value for the workspace column on the new row.</summary>
    public string Location => string.IsNullOrWhiteSpace(WorkspaceName) ? "My Recent" : WorkspaceName;
}
