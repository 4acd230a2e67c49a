/*
 * Mutable data holder for a form, with an optional URL and optional linked sheet id.
 */
namespace SheetExplorer.Models;

public sealed class SheetFormInfo
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Url { get; set; }

    public long? LinkedSheetId { get; set; }
}
