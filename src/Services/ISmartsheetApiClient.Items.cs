using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Abstraction over the operations SheetExplorer performs against the Smartsheet API.
/// </summary>
public partial interface ISmartsheetApiClient
{
    /// <summary>
    /// Returns the account that the client is authenticated as.
    /// </summary>
    Task<SmartsheetUser> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all sheets, reports, dashboards and forms, together with the
    /// folders and workspaces that contain them.
    /// </summary>
    Task<IReadOnlyList<SheetItem>> ListAllItemsAsync(IProgress<string> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the keys (type and identifier) of the user's favorites, for all the supported types at once.
    /// </summary>
    Task<HashSet<(string, long)>> GetFavoriteKeysAsync(CancellationToken cancellationToken = default);

    /// <summary>Marks the <paramref name="objectId"/> as favorite of the given <paramref name="favoriteType"/>.</summary>
    Task AddFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default);

    /// <summary>Removes the favorite mark from the <paramref name="objectId"/>.</summary>
    Task RemoveFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default);

    /// <summary>Indicates whether the <paramref name="objectId"/> is currently favorite.</summary>
    Task<bool> IsFavoriteAsync(string favoriteType, long objectId, CancellationToken cancellationToken = default);

    /// <summary>Gets the item's full path.</summary>
    Task<string> GetItemPathAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes an item with the details that the default listing does not bring.
    /// </summary>
    Task EnrichItemDetailsAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>Gets the indicators of a sheet.</summary>
    Task<SheetIndicators> GetSheetIndicatorsAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>Lists the forms of a sheet.</summary>
    Task<IReadOnlyList<SheetFormInfo>> ListSheetFormsAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>Lists the forms linked to the given <paramref name="sheets"/> within the given <paramref name="workspaces"/>.</summary>
    Task<IReadOnlyList<SheetFormInfo>> ListLinkedFormsAsync(IReadOnlyList<WorkspaceInfo> workspaces, IReadOnlyList<SheetItem> sheets, CancellationToken cancellationToken = default);

    /// <summary>Updates the access level of an existing share (by identifier).</summary>
    Task UpdateShareAsync(SheetItem item, bool useWorkspace, string shareId, string accessLevel, CancellationToken cancellationToken = default);

    /// <summary>Revokes the sharing identified by <paramref name="shareId"/>.</summary>
    Task DeleteShareAsync(SheetItem item, bool useWorkspace, string shareId, CancellationToken cancellationToken = default);

    /// <summary>Gets the sheet's publishing configuration.</summary>
    Task<PublishStatus> GetPublishStatusAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>Enables/disables the sheet's publishing.</summary>
    Task SetPublishEnabledAsync(SheetItem item, bool anyoneWithLink, CancellationToken cancellationToken = default);

    /// <summary>Lists a sheet's actions, optionally within a date range.</summary>
    Task<IReadOnlyList<ActivityEntry>> ListSheetActivityAsync(SheetItem item, DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken cancellationToken = default);

    /// <summary>Creates a new blank sheet in the indicated workspace and returns it. <paramref name="preferredView"/> sets the sheet's initial presentation.</summary>
    Task<SheetItem> CreateSheetAsync(long workspaceId, string name, string preferredView = null, CancellationToken cancellationToken = default);

    /// <summary>Creates a new dashboard inside the indicated workspace and returns it.</summary>
    Task<SheetItem> CreateDashboardAsync(long workspaceId, string name, CancellationToken cancellationToken = default);

    /// <summary>Copies an item (sheet, report or dashboard) to the indicated workspace, optionally with a new name, and returns the copy.</summary>
    Task<SheetItem> CopyItemAsync(SheetItem item, long? destinationWorkspaceId = null, string newName = null, CancellationToken cancellationToken = default);

    /// <summary>Moves an item (sheet, report or dashboard) to the indicated workspace, optionally with a new name.</summary>
    Task MoveItemAsync(SheetItem item, long? destinationWorkspaceId, string destinationName = null, CancellationToken cancellationToken = default);

    /// <summary>Backs up the indicated items as Excel (.xlsx).</summary>
    Task BackupSheetsAsync(IReadOnlyList<SheetItem> sheets, string overallZipPath, bool zipEachSheet, IProgress<string> progress = null, CancellationToken cancellationToken = default);
}
