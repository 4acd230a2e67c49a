using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SheetExplorer.Models;

/// <summary>
/// One listed item (sheet, report, dashboard or form) as the grid, the visual map and the local
/// trash hold it. The JSON names follow the service's listings, so the same names round-trip
/// through trash.dat.
/// </summary>
public partial class SheetItem : ObservableObject
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Sheet, Report, Dashboard, Form or Workspace; the listings leave it to the client.</summary>
    public string ItemType { get; set; } = ItemTypes.Sheet;

    [JsonPropertyName("accessLevel")]
    public string AccessLevel { get; set; } = string.Empty;

    [JsonPropertyName("permalink")]
    public string? Permalink { get; set; }

    public string? FormUrl { get; set; }

    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    [JsonPropertyName("ownerId")]
    public long? OwnerId { get; set; }

    public string? CreatedBy { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("modifiedAt")]
    public DateTimeOffset? ModifiedAt { get; set; }

    [ObservableProperty]
    private DateTimeOffset? _deletedAt;

    /// <summary>"Workspace / Folder" path, or "Sheets (Personal)" for items outside workspaces.</summary>
    [ObservableProperty]
    private string? _location;

    public long? WorkspaceId { get; set; }

    public string? DefaultView { get; set; }

    /// <summary>For a form row, the sheet its answers land in.</summary>
    public long? LinkedSheetId { get; set; }

    /// <summary>The row this one nests under in the grid (a form under its sheet); null at top level.</summary>
    public long? ParentItemId { get; set; }

    public int NestLevel { get; set; }

    public bool IsFormDataSheet { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private bool _hasAttachments;

    [ObservableProperty]
    private bool _hasConversations;

    [ObservableProperty]
    private bool _hasSheetLinks;

    [ObservableProperty]
    private bool _hasWorkflows;

    public long? TrashItemId { get; set; }

    public string? TrashUniqueId { get; set; }

    public string? TrashContainerDirectId { get; set; }

    public long? TrashWorkspaceId { get; set; }

    public string? TrashWorkspaceDirectId { get; set; }

    public bool IsForm => ItemType == ItemTypes.Form;

    public bool IsReport => ItemType == ItemTypes.Report;

    public bool IsDashboard => ItemType == ItemTypes.Dashboard;

    /// <summary>A form is sheet data too, which is why callers that mean plain sheets add !IsForm.</summary>
    public bool IsSheet => ItemType == ItemTypes.Sheet || IsForm;

    public bool IsOwnerAccess => string.Equals(AccessLevel, "OWNER", StringComparison.OrdinalIgnoreCase);

    public bool IsEditorAccess => AccessLevel.ToUpperInvariant() is "ADMIN" or "EDITOR" or "EDITOR_SHARE";

    /// <summary>Text of the Owner / Editor / Viewer pill; null when the level is unknown.</summary>
    public string? AccessDisplay => AccessLevel.ToUpperInvariant() switch
    {
        "OWNER" => "Owner",
        "ADMIN" => "Admin",
        "EDITOR" or "EDITOR_SHARE" => "Editor",
        "COMMENTER" => "Commenter",
        "VIEWER" => "Viewer",
        "" => null,
        _ => AccessLevel
    };

    public string? OpenUrl => string.IsNullOrWhiteSpace(Permalink) ? null : Permalink;

    /// <summary>A form is favorited through its sheet, so both rows share one favorite.</summary>
    public string FavoriteApiType => ItemTypes.ToFavoriteType(ItemType);

    public long FavoriteObjectId => IsForm ? LinkedSheetId ?? Id : Id;

    /// <summary>Forms go with their sheet and workspaces have their own command, so neither is deleted here.</summary>
    public bool CanDelete => (IsSheet && !IsForm) || IsReport || IsDashboard;

    public bool CanMultiSelect => ItemType != ItemTypes.Workspace;

    public bool IsOwnedBy(long userId) => userId > 0 && OwnerId == userId;
}
