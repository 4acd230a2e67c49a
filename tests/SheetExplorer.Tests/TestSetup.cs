using System.Runtime.CompilerServices;

namespace SheetExplorer.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Every local store lives under LocalApplicationData; on Linux that follows XDG_DATA_HOME, so
    /// the tests point it at a folder of their own before any store is touched.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "SheetExplorerTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public static string NewTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "SheetExplorerTest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
