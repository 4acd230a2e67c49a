using System.Windows.Media;

namespace SheetExplorer.Models;

/// <summary>Visual-layout folder for one workspace under an owner column.</summary>
public sealed class VisualWorkspaceGroup
{
    public long? WorkspaceId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string OwnerKey { get; set; } = string.Empty;

    public ImageSource? Icon { get; set; }

    public List<SheetItem> Items { get; set; } = new();

    /// <summary>Stable key for canvas layout storage (survives full rebuilds on workspace moves).</summary>
    public string LayoutKey => $"ws:{OwnerKey}|{Name}";
}

/// <summary>Visual-layout column for one workspace owner.</summary>
public sealed class VisualOwnerGroup
{
    public string OwnerKey { get; set; } = string.Empty;

    public string OwnerLabel { get; set; } = string.Empty;

    public bool IsCurrentUser { get; set; }

    /// <summary>
    /// The "owner:" prefix keeps owner keys apart from workspace keys that start with "ws:".
    /// </summary>
    public string LayoutKey => $"owner:{OwnerKey}";

    public List<VisualWorkspaceGroup> Workspaces { get; set; } = new();
}

/// <summary>Cross-workspace drag payload for visual layout.</summary>
public sealed class VisualItemMoveRequest
{
    /// <summary>
    /// Source and Target are both required, so the handler knows where the item leaves and where it
    /// lands.
    /// </summary>
    public required SheetItem Item { get; init; }

    public required VisualWorkspaceGroup Source { get; init; }

    public required VisualWorkspaceGroup Target { get; init; }
}

/// <summary>Band-select hit event from the visual canvas.</summary>
public sealed class VisualBandSelectEventArgs : EventArgs
{
    public required IReadOnlyList<SheetItem> Items { get; init; }

    /// <summary>
    /// When true the hit items join the current selection instead of replacing it.
    /// </summary>
    public bool Additive { get; init; }
}
