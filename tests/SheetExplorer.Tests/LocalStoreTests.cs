/*
 * Checks the files kept in the data folder. UserPrefs writes prefs.json under CrashLog.FolderPath
 * and normalises a hand-edited copy on Load. CrashLog writes lines filtered by its Level, and
 * VisualMapLayoutStore saves node positions and a camera snapshot. All are static and file-backed,
 * so tests leave them usable for the next test.
 */
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

public class LocalStoreTests
{
    private static string PrefsPath => Path.Combine(CrashLog.FolderPath, "prefs.json");

    [Fact]
    public void Preferences_are_saved_to_the_data_folder_and_a_hand_edited_file_loads_normalised()
    {
        // The email is saved trimmed, and the layout "visual" is stored as "Visual".
        UserPrefs.SaveLastEmail(" me@example.test ");
        UserPrefs.SaveHomeLayout("visual");
        var saved = File.ReadAllText(PrefsPath);
        Assert.Contains("me@example.test", saved);
        Assert.Contains("\"Visual\"", saved);

        File.WriteAllText(PrefsPath, """
            {"LastEmail":"  ","AutoRefreshIntervalMinutes":99999,"WebsiteCookieRefreshIntervalMinutes":-4,
             "LogLevel":"warning","DefaultNameAction":"OpenInBrowser","HomeLayout":"Visual"}
            """);
        UserPrefs.Load();

        // A blank email loads as null, 99999 minutes is capped at 1440, -4 is raised to 0, and
        // "warning" is read case-insensitively into CrashLog.Level.
        Assert.Null(UserPrefs.LastEmail);
        Assert.Equal(1440, UserPrefs.AutoRefreshIntervalMinutes);
        Assert.Equal(0, UserPrefs.WebsiteCookieRefreshIntervalMinutes);
        Assert.Equal(LogLevel.Warning, CrashLog.Level);
        // "OpenInBrowser" as the name action turns OpenNameInApp off.
        Assert.False(UserPrefs.OpenNameInApp);
        Assert.Equal("Visual", UserPrefs.HomeLayout);
        // Leaves logging at Verbose so that later Write calls are not filtered out.
        UserPrefs.SaveLogLevel(LogLevel.Verbose);
    }

    [Fact]
    public void The_log_creates_its_folder_and_honours_the_level()
    {
        CrashLog.Write("first line");
        var before = File.ReadAllText(CrashLog.FilePath);
        Assert.Contains("first line", before);

        var level = CrashLog.Level;
        // At Error level a plain message is dropped but an exception is still written; the old
        // level is put back straight after.
        CrashLog.Level = LogLevel.Error;
        CrashLog.Write("skipped at error level");
        CrashLog.Write(new InvalidOperationException("kept at error level"));
        CrashLog.Level = level;

        var after = File.ReadAllText(CrashLog.FilePath);
        Assert.DoesNotContain("skipped at error level", after);
        Assert.Contains("kept at error level", after);
    }

    [Fact]
    public void The_visual_map_layout_saved_in_one_run_is_loaded_in_the_next()
    {
        VisualMapLayoutStore.SavePosition("ws:me|Team", 120, 80);
        VisualMapLayoutStore.SaveSnapshot(null, zoom: 1.5, padX: 400, padY: 300, scrollX: 55, scrollY: 66);
        // The zoom set only in memory is not saved, so Load brings back 1.5 from the file.
        VisualMapLayoutStore.SetZoomInMemory(0.5);

        VisualMapLayoutStore.Load();

        Assert.True(VisualMapLayoutStore.HasCamera);
        Assert.Equal((1.5, 400.0, 300.0, 55.0, 66.0), (VisualMapLayoutStore.Zoom, VisualMapLayoutStore.PadX,
            VisualMapLayoutStore.PadY, VisualMapLayoutStore.ScrollX, VisualMapLayoutStore.ScrollY));
        // Saved as "ws:me|Team" and found as "WS:ME|TEAM", so position keys ignore case.
        Assert.True(VisualMapLayoutStore.TryGet("WS:ME|TEAM", out var point));
        Assert.Equal((120.0, 80.0), (point.X, point.Y));

        File.WriteAllText(VisualMapLayoutStore.FileLocation, """{"Zoom":9,"HasCamera":false,"Positions":{}}""");
        VisualMapLayoutStore.Load();
        // A zoom of 9 is capped at 2.4. With no camera, ScrollX reads 0, and the empty Positions
        // map drops the earlier node.
        Assert.Equal((2.4, 400.0, 0.0), (VisualMapLayoutStore.Zoom, VisualMapLayoutStore.PadX, VisualMapLayoutStore.ScrollX));
        Assert.False(VisualMapLayoutStore.TryGet("ws:me|Team", out _));
        VisualMapLayoutStore.Reset();
    }
}
