/*
 * Declares the client operations the app uses against the sheet service: listing reports,
 * dashboards, workspaces and shares, exporting and importing Excel workbooks, deleting and
 * restoring items, and restoring attachments and discussions onto an imported sheet. Every method
 * takes an optional cancellation token and is asynchronous.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public partial interface ISmartsheetApiClient
{
    Task<IReadOnlyList<SheetItem>> ListReportsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListDashboardsAsync(CancellationToken cancellationToken = default);

    Task ExportSheetToExcelAsync(long sheetId, string destinationPath, CancellationToken cancellationToken = default);

    Task DeleteSheetAsync(long sheetId, CancellationToken cancellationToken = default);

    Task DeleteItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    Task<bool> ItemExistsAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports through its result whether any restore attempt was accepted, so callers can fall
    /// back without catching an exception.
    /// </summary>
    Task<bool> TryRestoreDeletedItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    Task DeleteWorkspaceAsync(long workspaceId, CancellationToken cancellationToken = default);

    Task<SheetItem> ImportSheetFromExcelAsync(long workspaceId, string sheetName, string excelPath, CancellationToken cancellationToken = default);

    Task UploadSheetAttachmentAsync(long sheetId, string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each path's file name decides its target: a Row_n_ prefix aims at that row of the sheet, and
    /// anything else goes to the sheet itself.
    /// </summary>
    Task RestoreImportedAttachmentsAsync(long sheetId, IReadOnlyList<string> attachmentPaths, CancellationToken cancellationToken = default);

    Task AddSheetDiscussionAsync(long sheetId, SheetDiscussionExport discussion, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkspaceInfo>> ListWorkspacesAsync(CancellationToken cancellationToken = default);
    Task<WorkspaceInfo> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// With useWorkspace true and a workspace id on the item, the shares of that workspace are
    /// listed instead of the item's own.
    /// </summary>
    Task<IReadOnlyList<ShareInfo>> ListSharesAsync(SheetItem item, bool useWorkspace, CancellationToken cancellationToken = default);
    Task AddShareAsync(SheetItem item, bool useWorkspace, string email, string accessLevel, CancellationToken cancellationToken = default);
}
