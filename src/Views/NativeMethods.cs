using System.Runtime.InteropServices;

namespace SheetExplorer.Views;

/// <summary>
/// Win32 helpers used to bring the application window back to the foreground.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Both imports return a Win32 BOOL that is marshalled to bool; false means the window was not
    /// brought forward.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
    public static extern bool BringWindowToTop(nint hWnd);
}
