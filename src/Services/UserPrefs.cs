/*
 * Keeps user preferences in static properties backed by a JSON file in the per-user local
 * application-data folder. Load fills the properties from the file and skips blank or unrecognized
 * values, so the defaults survive. Each Save method changes one setting in memory and then
 * rewrites the whole file from every property's current value. Load and Save swallow all
 * exceptions, so a failed read or write leaves the in-memory values as they are. The log level is
 * also pushed to CrashLog.Level, both when it is loaded and when it is saved.
 */
using System.IO;
using System.Text.Json;

namespace SheetExplorer.Services
{
    /// <summary>
    /// Lightweight persistence for user preferences (last entered login email,
    /// default actions, zip defaults, refresh intervals, log level and home layout),
    /// stored in a local prefs.json file.
    /// </summary>
    public static class UserPrefs
    {
        /// <summary>
        /// These are the only two values the Save…Action methods store; OpenNameInApp and
        /// OpenLocationInApp test only for OpenInBrowser.
        /// </summary>
        public const string NameActionOpenInApp = "OpenInApp";
        public const string NameActionOpenInBrowser = "OpenInBrowser";

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Save creates the SheetExplorer folder when it is missing; this path is never changed.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SheetExplorer",
            "prefs.json");

        /// <summary>
        /// Stays null until Load or SaveLastEmail gets a non-blank email.
        /// </summary>
        public static string? LastEmail { get; private set; }
        public static string DefaultNameAction { get; private set; } = NameActionOpenInApp;
        public static string DefaultLocationAction { get; private set; } = NameActionOpenInApp;
        public static bool ZipExport { get; private set; }
        public static bool ZipBackup { get; private set; }
        /// <summary>
        /// Both intervals default to 15 and are kept within 0–1440 by NormalizeInterval.
        /// </summary>
        public static int AutoRefreshIntervalMinutes { get; private set; } = 15;
        public static int WebsiteCookieRefreshIntervalMinutes { get; private set; } = 15;
        /// <summary>
        /// Verbose is also the fallback when the stored text does not parse.
        /// </summary>
        public static LogLevel LogLevel { get; private set; } = LogLevel.Verbose;

        /// <summary>
        /// Saved home-screen layout: "Grid" (the original sheet grid) or "Visual"
        /// (the editable relationship map). Remembered across launches.
        /// </summary>
        public static string HomeLayout { get; private set; } = "Grid";

        /// <summary>
        /// True for every value except OpenInBrowser, so an unrecognized value read from the file
        /// still opens in the app.
        /// </summary>
        public static bool OpenNameInApp =>
            !string.Equals(DefaultNameAction, NameActionOpenInBrowser, StringComparison.OrdinalIgnoreCase);

        public static bool OpenLocationInApp =>
            !string.Equals(DefaultLocationAction, NameActionOpenInBrowser, StringComparison.OrdinalIgnoreCase);

        public static void Load()
        {
            try
            {
                // With no file, every property keeps its default.
                if (!File.Exists(FilePath)) return;
                var json = File.ReadAllText(FilePath);
                // JSON that is literally null gives a null dto, hence the null-conditionals below;
                // malformed JSON throws and lands in the catch, and properties assigned before the
                // failure keep their new values.
                var dto = JsonSerializer.Deserialize<PrefsDto>(json, JsonOptions);
                // Unlike the actions below, LastEmail is overwritten: a blank stored value clears
                // it to null.
                LastEmail = string.IsNullOrWhiteSpace(dto?.LastEmail) ? null : dto!.LastEmail!.Trim();
                // The trimmed text is kept as is, not narrowed to one of the two action constants.
                if (!string.IsNullOrWhiteSpace(dto?.DefaultNameAction))
                    DefaultNameAction = dto!.DefaultNameAction!.Trim();
                if (!string.IsNullOrWhiteSpace(dto?.DefaultLocationAction))
                    DefaultLocationAction = dto!.DefaultLocationAction!.Trim();
                // A missing field deserializes as false, the same result as a null dto.
                ZipExport = dto?.ZipExport ?? false;
                ZipBackup = dto?.ZipBackup ?? false;
                // A missing interval stays null and becomes 15; a stored 2000 becomes 1440, and -5
                // becomes 0.
                AutoRefreshIntervalMinutes = NormalizeInterval(dto?.AutoRefreshIntervalMinutes);
                WebsiteCookieRefreshIntervalMinutes = NormalizeInterval(dto?.WebsiteCookieRefreshIntervalMinutes);
                // Parsing ignores case, so "verbose" works; null or unknown text gives Verbose.
                LogLevel = ParseLogLevel(dto?.LogLevel);
                CrashLog.Level = LogLevel;
                // Only "Visual" changes the layout; any other value leaves the current one.
                if (string.Equals(dto?.HomeLayout, "Visual", StringComparison.OrdinalIgnoreCase))
                    HomeLayout = "Visual";
            }
            catch
            {
                // Missing / unreadable prefs never block startup.
            }
        }

        public static void SaveLogLevel(LogLevel level)
        {
            // CrashLog gets the new level at once, even if the following save fails.
            LogLevel = level;
            CrashLog.Level = level;
            Save();
        }

        private static LogLevel ParseLogLevel(string? value) =>
            Enum.TryParse<LogLevel>(value, ignoreCase: true, out var level) ? level : LogLevel.Verbose;

        public static void SaveLastEmail(string? email)
        {
            // A blank argument keeps the previous email, but the file is still rewritten.
            if (!string.IsNullOrWhiteSpace(email))
                LastEmail = email.Trim();
            Save();
        }

        public static void SaveDefaultNameAction(string action)
        {
            // Any value other than OpenInBrowser, in any case, is stored as OpenInApp.
            DefaultNameAction = string.Equals(action, NameActionOpenInBrowser, StringComparison.OrdinalIgnoreCase)
                ? NameActionOpenInBrowser
                : NameActionOpenInApp;
            Save();
        }

        public static void SaveDefaultLocationAction(string action)
        {
            DefaultLocationAction = string.Equals(action, NameActionOpenInBrowser, StringComparison.OrdinalIgnoreCase)
                ? NameActionOpenInBrowser
                : NameActionOpenInApp;
            Save();
        }

        public static void SaveZipDefaults(bool zipExport, bool zipBackup)
        {
            ZipExport = zipExport;
            ZipBackup = zipBackup;
            Save();
        }

        public static void SaveAutoRefreshIntervalMinutes(int minutes)
        {
            AutoRefreshIntervalMinutes = NormalizeInterval(minutes);
            Save();
        }

        public static void SaveHomeLayout(string layout)
        {
            // Anything other than "Visual" is saved as "Grid".
            HomeLayout = string.Equals(layout, "Visual", StringComparison.OrdinalIgnoreCase) ? "Visual" : "Grid";
            Save();
        }

        public static void SaveWebsiteCookieRefreshIntervalMinutes(int minutes)
        {
            WebsiteCookieRefreshIntervalMinutes = NormalizeInterval(minutes);
            Save();
        }

        public static int NormalizeInterval(int? minutes)
        {
            // Null means the value was never stored, so the default of 15 applies. Zero is kept;
            // only values outside 0–1440 are clamped.
            if (!minutes.HasValue) return 15;
            return Math.Clamp(minutes.Value, 0, 1440);
        }

        private static void Save()
        {
            try
            {
                // FilePath always has a directory part, so the null-forgiving operator holds.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Every property is written on every save, so each call persists the complete
                // current state.
                var dto = new PrefsDto
                {
                    LastEmail = LastEmail,
                    DefaultNameAction = DefaultNameAction,
                    DefaultLocationAction = DefaultLocationAction,
                    ZipExport = ZipExport,
                    ZipBackup = ZipBackup,
                    AutoRefreshIntervalMinutes = AutoRefreshIntervalMinutes,
                    WebsiteCookieRefreshIntervalMinutes = WebsiteCookieRefreshIntervalMinutes,
                    LogLevel = LogLevel.ToString(),
                    HomeLayout = HomeLayout
                };
                // If the write fails, memory holds the new value while the file keeps the old one
                // until the next successful save.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(dto, JsonOptions));
            }
            catch
            {
                // Persistence is best-effort; a failed save never breaks the app.
            }
        }

        /// <summary>
        /// The intervals are nullable so Load can tell a missing field from a stored 0. LogLevel is
        /// kept as its enum name.
        /// </summary>
        private sealed class PrefsDto
        {
            public string? LastEmail { get; set; }
            public string? DefaultNameAction { get; set; }
            public string? DefaultLocationAction { get; set; }
            public bool ZipExport { get; set; }
            public bool ZipBackup { get; set; }
            public int? AutoRefreshIntervalMinutes { get; set; }
            public int? WebsiteCookieRefreshIntervalMinutes { get; set; }
            public string? LogLevel { get; set; }
            public string? HomeLayout { get; set; }
        }
    }
}
