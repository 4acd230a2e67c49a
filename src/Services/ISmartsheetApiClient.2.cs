using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Abstraction over the operations SheetExplorer performs against the Smartsheet API.
/// </summary>
public interface ISmartsheetApiClient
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

    /// <summary>Indicates whether the sheet has forms.</summary>
    Task<bool> SheetHasFormsAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>Lists the forms of a sheet.</summary>
    Task<IReadOnlyList<SheetFormInfo>> ListSheetFormsAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>Lists the forms linked to the given <paramref name="sheets"/> within the given <paramref name="workspaces"/>.</summary>
    Task<IReadOnlyList<SheetFormInfo>> ListLinkedFormsAsync(IReadOnlyList<WorkspaceInfo> workspaces, IReadOnlyList<SheetItem> sheets, CancellationToken cancellationToken = default);

    /// <summary>Exports a sheet to Excel (.xlsx) and saves it to <paramref name="destinationPath"/>.</summary>
    Task ExportSheetToExcelAsync(long sheetId, string destinationPath, CancellationToken cancellationToken = default);

    /// <summary>Deletes a sheet.</summary>
    Task DeleteSheetAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>Deletes any item (a sheet, report, dashboard or form).</summary>
    Task DeleteItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>Indicates whether an item still exists.</summary>
    Task<bool> ItemExistsAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>Tries to restore a deleted item and indicates whether it succeeded.</summary>
    Task<bool> TryRestoreDeletedItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>Lists all the workspaces of the account.</summary>
    Task<IReadOnlyList<WorkspaceInfo>> ListWorkspacesAsync(CancellationToken cancellationToken = default);

    /// <summary>Creates a workspace with the given name and returns it.</summary>
    Task<WorkspaceInfo> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Lists who has access to the item. If <paramref name="useWorkspace"/> is true, the shares of the parent workspace are listed instead.</summary>
    Task<IReadOnlyList<ShareInfo>> ListSharesAsync(SheetItem item, bool useWorkspace, CancellationToken cancellationToken = default);

    /// <summary>Shares the item with a user by email, with the given access level. If <paramref name="useWorkspace"/> is true, the share is made at the level of the parent workspace.</summary>
    Task AddShareAsync(SheetItem item, bool useWorkspace, string email, string accessLevel, CancellationToken cancellationToken = default);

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

    /// <summary>Deletes a workspace and <b>everything that is inside</b>.</summary>
    Task DeleteWorkspaceAsync(long workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Imports an Excel (.xlsx) as a new sheet in the indicated workspace.</summary>
    Task<SheetItem> ImportSheetFromExcelAsync(long workspaceId, string sheetName, string excelPath, CancellationToken cancellationToken = default);

    /// <summary>Uploads a file as an attachment of the sheet.</summary>
    Task UploadSheetAttachmentAsync(long sheetId, string filePath, CancellationToken cancellationToken = default);

    /// <summary>Uploads the given attachments to an imported sheet.</summary>
    Task RestoreImportedAttachmentsAsync(long sheetId, IReadOnlyList<string> attachmentPaths, CancellationToken cancellationToken = default);

    /// <summary>Creates in the sheet a new discussion (with its comments).</summary>
    Task AddSheetDiscussionAsync(long sheetId, SheetDiscussionExport discussion, CancellationToken cancellationToken = default);
}
