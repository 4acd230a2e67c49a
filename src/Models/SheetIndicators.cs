namespace SheetExplorer.Models;

/// <summary>
/// Small per-row badges shown next to a sheet name in the all-sheets view.
/// </summary>
public readonly record struct SheetIndicators(
    bool HasAttachments,
    bool HasConversations,
    bool HasSheetLinks,
    bool HasWorkflows);
