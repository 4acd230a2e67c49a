/*
 * Mutable data classes for importing sheets: a package names a workbook path plus attachment paths
 * and discussions, while preview groups nest sheets that carry attachments and comment texts.
 * Every list property starts as an empty list and strings start empty, so callers can add items
 * without null checks.
 */
namespace SheetExplorer.Models;

public sealed class SheetCommentExport
{
    public string Text { get; set; } = string.Empty;
}

public sealed class SheetDiscussionExport
{
    public string? Title { get; set; }

    public List<SheetCommentExport> Comments { get; set; } = new();
}

public sealed class ImportSheetPackage
{
    /// <summary>
    /// Used as the sheet name whenever a package is built without setting one.
    /// </summary>
    public string SheetName { get; set; } = "Imported sheet";

    public string ExcelPath { get; set; } = string.Empty;

    public List<string> AttachmentPaths { get; set; } = new();

    public List<SheetDiscussionExport> Discussions { get; set; } = new();
}

/// <summary>What one import source was: a single workbook, a folder or a zip.</summary>
public enum ImportPreviewKind
{
    File,
    Folder,
    Zip
}

public sealed class ImportPreviewGroup
{
    public ImportPreviewKind Kind { get; set; }

    public string Title { get; set; } = string.Empty;

    public List<ImportPreviewSheet> Sheets { get; set; } = new();
}

public sealed class ImportPreviewSheet
{
    public string RelativePath { get; set; } = string.Empty;

    public string SheetName { get; set; } = string.Empty;

    public List<ImportPreviewAttachment> Attachments { get; set; } = new();

    public List<string> Comments { get; set; } = new();
}

public sealed class ImportPreviewAttachment
{
    /// <summary>
    /// Null when an attachment has no row number.
    /// </summary>
    public int? RowNumber { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;
}
