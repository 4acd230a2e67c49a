/*
 * Describes one workspace and whether its access level allows creating items in it.
 */
namespace SheetExplorer.Models;

public sealed class WorkspaceInfo
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Permalink { get; set; }

    public string AccessLevel { get; set; } = string.Empty;

    /// <summary>
    /// True only for OWNER or ADMIN in any letter case; the empty default gives false.
    /// </summary>
    public bool CanCreateItems =>
        string.Equals(AccessLevel, "OWNER", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(AccessLevel, "ADMIN", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Name;
}
