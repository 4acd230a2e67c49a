using System.IO;
using Microsoft.Web.WebView2.Core;

namespace SheetExplorer.Services;

/// <summary>
/// One WebView2 environment, and so one browser profile, for every web view in the process: the
/// login, the in-app tabs and the hidden web-session browsers share their cookies through it.
/// </summary>
public static class SharedWebViewEnvironment
{
    private static readonly object Gate = new();
    private static Task<CoreWebView2Environment>? _environment;

    public static string UserDataFolder { get; } = Path.Combine(CrashLog.FolderPath, "WebView2");

    /// <summary>Created on first use; later and concurrent callers get the same environment.</summary>
    public static Task<CoreWebView2Environment> GetAsync()
    {
        lock (Gate)
        {
            if (_environment is null || _environment.IsFaulted || _environment.IsCanceled)
            {
                Directory.CreateDirectory(UserDataFolder);
                _environment = CoreWebView2Environment.CreateAsync(null, UserDataFolder);
            }

            return _environment;
        }
    }
}
