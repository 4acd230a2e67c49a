using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Deleted Items through the signed-in website session, for when the trash page loader found
/// nothing: the same list request the loader makes, and the restore request the page sends when
/// its Undelete command runs. Both need a warm session and do nothing without one.
/// </summary>
public static class SmartsheetDeletedItemsClient
{
    private const string UndeleteUrl =
        "https://app.smartsheet.com/b/home?formName=ajax&formAction=fa_moveContainers&ss_v=534.0.0";

    public static async Task<IReadOnlyList<SheetItem>> ListAsync(CancellationToken cancellationToken)
    {
        var body = await SmartsheetWebSession.TryFetchInSessionAsync(SmartsheetTrashWebLoader.DeletedAjaxUrl, null, cancellationToken);
        return body is null ? [] : SmartsheetTrashWebLoader.ParseDeletedContainers(body);
    }

    /// <summary>
    /// Moves the item out of the trash, back into its workspace when it had one. Items are named by
    /// the trash list's uniqueID form, "type code:id". The outcome is only logged; callers check
    /// afterwards whether the item exists again.
    /// </summary>
    public static async Task UndeleteAsync(long id, string itemType, long? workspaceId, CancellationToken cancellationToken)
    {
        var form = $"uniqueIDs={Uri.EscapeDataString(UniqueId(id, itemType))}&action=undelete";
        if (workspaceId is > 0)
            form += "&workspaceID=" + workspaceId;

        var body = await SmartsheetWebSession.TryFetchInSessionAsync(UndeleteUrl, form, cancellationToken);
        CrashLog.Write(body is null
            ? $"Deleted items undelete {id}: no website session"
            : $"Deleted items undelete {id}: {(body.Length > 240 ? body[..240] + "…" : body)}");
    }

    /// <summary>The trash list's type codes: 2 sheet, 3 report, 8 dashboard.</summary>
    private static string UniqueId(long id, string itemType) => itemType switch
    {
        ItemTypes.Report => $"3:{id}",
        ItemTypes.Dashboard => $"8:{id}",
        _ => $"2:{id}"
    };
}
