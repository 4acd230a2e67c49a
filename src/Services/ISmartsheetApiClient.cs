using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Client for the service's web API used by the explorer views. Calls take a cancellation token,
/// and failed responses surface as exceptions unless a member is documented to swallow them.
/// </summary>
public interface ISmartsheetApiClient
{
    /// <summary>
    /// Details of the most recent Excel export, or null when none is recorded.
    /// </summary>
    ExcelExportResult? LastExcelExport { get; }

    /// <summary>
    /// Lists sheets, optionally scoped to a workspace and narrowed by search text, owner, update
    /// filter, archived state and content type.
    /// </summary>
    Task<IReadOnlyList<SheetItem>> ListSheetsAsync(
        long? workspaceId,
        string? search,
        string? ownerEmail,
        IReadOnlyList<string>? selectedOwnerEmails = null,
        SheetUpdateFilter? updateFilter = null,
        bool showArchived = false,
        string? contentType = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists a workspace's contents; the show flags choose which item kinds besides sheets are
    /// included.
    /// </summary>
    Task<WorkspaceContents> ListWorkspaceContentsAsync(
        long workspaceId,
        bool showReports,
        bool showDashboards,
        bool showTemplates,
        string? search = null,
        string? ownerEmail = null,
        IReadOnlyList<string>? selectedOwnerEmails = null,
        SheetUpdateFilter? updateFilter = null,
        bool showArchived = false,
        System.Threading.CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SheetItem>> ListReportsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListDashboardsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListRecentOpenedAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListTrashAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListApplicationDataCentersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SheetItem>> ListWorkspacesPickerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the detail panel data for one sheet.
    /// </summary>
    Task<SheetDetailInfo> GetSheetDetailAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when the row count cannot be determined.
    /// </summary>
    Task<int?> GetSheetTotalRowCountAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Page and page size select a slice of the sheet grid for display.
    /// </summary>
    Task<SheetGridData> GetSheetGridAsync(long sheetId, int page, int pageSize, CancellationToken cancellationToken = default);

    Task<SheetContentsData> GetSheetContentsAsync(long sheetId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SheetRowItem>> ListSheetRowsAsync(long sheetId, int page, int pageSize, CancellationToken cancellationToken = default);

    Task<long> CountSheetRowsAsync(long sheetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the sheet as an Excel file at the destination path, replacing any existing file.
    /// </summary>
    Task ExportSheetToExcelAsync(long sheetId, string destinationPath, CancellationToken cancellationToken = default);

    Task ExportItemToExcelAsync(SheetItem item, string destinationPath, CancellationToken cancellationToken = default);

    Task DeleteSheetAsync(long sheetId, CancellationToken cancellationToken = default);

    Task DeleteItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// True only when the item can still be read; any failing status, not just not-found, yields
    /// false.
    /// </summary>
    Task<bool> ItemExistsAsync(SheetItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Best effort: returns false instead of throwing when no restore route succeeds.
    /// </summary>
    Task<bool> TryRestoreDeletedItemAsync(SheetItem item, CancellationToken cancellationToken = default);

    Task DeleteWorkspaceAsync(long workspaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a workbook as a new sheet in the workspace and returns the created item.
    /// </summary>
    Task<SheetItem> ImportSheetFromExcelAsync(long workspaceId, string sheetName, string excelPath, CancellationToken cancellationToken = default);

    Task UploadSheetAttachmentAsync(long sheetId, string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Files named in the backup pattern are attached to the matching row, others to the sheet.
    /// </summary>
    Task RestoreImportedAttachmentsAsync(long sheetId, IReadOnlyList<string> attachmentPaths, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recreates a backed-up discussion; failures are logged rather than thrown.
    /// </summary>
    Task AddSheetDiscussionAsync(long sheetId, SheetDiscussionExport discussion, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkspaceInfo>> ListWorkspacesAsync(CancellationToken cancellationToken = default);
    Task<WorkspaceInfo> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// When useWorkspace is set, shares are read from the item's workspace instead of the item
    /// itself.
    /// </summary>
    Task<IReadOnlyList<ShareInfo>> ListSharesAsync(SheetItem item, bool useWorkspace, CancellationToken cancellationToken = default);
    Task AddShareAsync(SheetItem item, bool useWorkspace, string email, string accessLevel, CancellationToken cancellationToken = default);
}
