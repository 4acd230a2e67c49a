namespace SheetExplorer.Models
{
    // The user-facing kinds of file SheetExplorer can open / import / export.
    // `Workspace` is a container, not a loadable file, so it is not in `All`.
    public static class ItemTypes
    {
        public const string Sheet = "Sheet";
        public const string Report = "Report";
        public const string Dashboard = "Dashboard";
        public const string Form = "Form";
        public const string Workspace = "Workspace";

        public static readonly string[] All = { Sheet, Report, Dashboard, Form };

        /// <summary>Maps a loadable item type to the token the Smartsheet favorites API uses:
        /// report, sight (Dashboard), or sheet for everything else.</summary>
        public static string ToFavoriteType(string itemType) => itemType switch
        {
            Report => "report",
            Dashboard => "sight",
            _ => "sheet"
        };

        /// <summary>
        /// Any name containing "form" matches, including words like "platform" or "information".
        /// </summary>
        public static bool LooksLikeFormName(string name)
            => !string.IsNullOrWhiteSpace(name)
               && name.Contains("form", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks run in order, so a name with both "board" and "gantt" is treated as Board;
        /// "dashboard" also matches "board".
        /// </summary>
        public static string InferViewFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Table";
            if (name.Contains("board", StringComparison.OrdinalIgnoreCase)
                || name.Contains("kanban", StringComparison.OrdinalIgnoreCase)
                || name.Contains("card", StringComparison.OrdinalIgnoreCase))
                return "Board";
            if (name.Contains("gantt", StringComparison.OrdinalIgnoreCase)) return "Gantt";
            if (name.Contains("timeline", StringComparison.OrdinalIgnoreCase)) return "Timeline";
            return "Table";
        }
    }

    // Smartsheet's per-user folders go by "Sheets" or "Sheets (Personal)". Keep them out of the
    // real-folder lists so they can't masquerade as a user-created folder.
    public static class LocationNames
    {
        public const string SheetsPersonal = "Sheets (Personal)";

        /// <summary>
        /// Matches both spellings case-insensitively; null returns false.
        /// </summary>
        public static bool IsSheetsFolder(string? name) =>
            string.Equals(name, SheetsPersonal, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Sheets", StringComparison.OrdinalIgnoreCase);
    }
}
