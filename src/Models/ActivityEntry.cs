using CommunityToolkit.Mvvm.ComponentModel;

namespace SheetExplorer.Models;

/// <summary>
/// One line of a sheet's activity log. Times are shown in the account's time zone once
/// SetDisplayZone has been given it, else in the machine's own.
/// </summary>
public partial class ActivityEntry : ObservableObject
{
    public static TimeZoneInfo? DisplayZone { get; private set; }

    /// <summary>
    /// Takes the profile's time zone id; an unknown or missing id falls back to the local zone.
    /// </summary>
    public static void SetDisplayZone(string? timeZone)
    {
        try
        {
            DisplayZone = string.IsNullOrWhiteSpace(timeZone)
                ? TimeZoneInfo.Local
                : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            DisplayZone = TimeZoneInfo.Local;
        }
    }

    /// <summary>One of ActivityActions.All.</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>Title as the source gave it, e.g. "Rows Inserted (3)"; null shows the action.</summary>
    public string? RawTitle { get; set; }

    public string Collaborator { get; set; } = string.Empty;

    public DateTimeOffset Timestamp { get; set; }

    public List<string> Details { get; set; } = new();

    [ObservableProperty]
    private bool _isExpanded;

    public string DisplayTitle => string.IsNullOrWhiteSpace(RawTitle) ? Action : RawTitle;

    private DateTimeOffset DisplayTime =>
        DisplayZone is null ? Timestamp.ToLocalTime() : TimeZoneInfo.ConvertTime(Timestamp, DisplayZone);

    public string TimeText => DisplayTime.ToString("h:mm tt");

    /// <summary>The day heading the log groups entries under.</summary>
    public string DateKey => DisplayTime.ToString("dddd, MMMM d, yyyy");
}

/// <summary>The action names the activity sources produce, in the order the filter lists them.</summary>
public static class ActivityActions
{
    public static IEnumerable<string> All { get; } =
    [
        "Cell Changes",
        "Column Changes",
        "Row Changes",
        "Attachments",
        "Comments",
        "Sharing",
        "Forms",
        "Publishing",
        "Shared Filters",
        "Export & Print",
        "Automation",
        "Conditional Formatting",
        "Sheet Summary Changes",
        "Project Settings",
        "Views",
        "Sheet Creation & Location"
    ];
}
