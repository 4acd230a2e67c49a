/*
 * Runs an interactive sign-in and waits for the browser to reach the redirect URI. If the app's
 * main window is a MainWindow, its embedded login overlay does the work. Otherwise a separate
 * LoginWindow reports its outcome through events into a task source, then runs the caller's
 * post-redirect step, captures web cookies and deletes a pending WebView2 cleanup flag.
 */
using Microsoft.Web.WebView2.Core;
using SheetExplorer.Services;
using System.IO;

namespace SheetExplorer.Views;

public sealed class WebViewLoginBrowser : ILoginBrowser
{
    public static string UserDataFolder => SharedWebViewEnvironment.UserDataFolder;

    public async Task CaptureAuthorizationRedirectAsync(
        string authorizeUrl,
        string redirectUri,
        System.Windows.Window? owner,
        Func<Uri, CancellationToken, Task>? afterRedirect,
        CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously, so the awaiting code does not resume inside the
        // window's event handlers.
        var tcs = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (System.Windows.Application.Current.MainWindow is MainWindow main)
        {
            main.ShowLoginOverlay();
            try
            {
                await main.EmbeddedLogin.RunAsync(authorizeUrl, redirectUri, afterRedirect, cancellationToken);
            }
            finally
            {
                // The overlay is hidden even when sign-in throws or is cancelled.
                main.HideLoginOverlay();
            }
            return;
        }

        var window = new LoginWindow(authorizeUrl, redirectUri);
        window.Completed += (_, uri) => tcs.TrySetResult(uri);
        window.Failed += (_, ex) => tcs.TrySetException(ex);
        // User cancellation faults the task with OperationCanceledException instead of marking it
        // cancelled.
        window.Cancelled += (_, _) => tcs.TrySetException(new OperationCanceledException("Sign-in was cancelled."));

        using var _ = cancellationToken.Register(() =>
        {
            tcs.TrySetCanceled(cancellationToken);
            // The token callback can run on whichever thread cancels, so closing is posted to the
            // window's dispatcher.
            window.Dispatcher.BeginInvoke(() =>
            {
                try { window.Close(); }
                catch { }
            });
        });

        try
        {
            window.Show();
            window.ForceForeground();

            var redirectUrl = await tcs.Task.WaitAsync(cancellationToken);
            window.ShowLoadingData();
            window.ForceForeground();
            if (afterRedirect is not null)
                await afterRedirect(redirectUrl, cancellationToken);

            // This runs only after a redirect and a successful post-redirect step, so a failed
            // sign-in keeps the cleanup flag.
            await window.CaptureWebSessionCookiesAsync();
            CancelPendingWebViewCleanup();
        }
        finally
        {
            try
            {
                // The window may already be closed by cancellation.
                if (window.IsLoaded)
                    window.Close();
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }
    }

    public static void CancelPendingWebViewCleanup()
    {
        try
        {
            var flag = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SheetExplorer",
                "clear-webview.flag");
            // If the flag is absent, nothing is deleted or logged.
            if (File.Exists(flag))
            {
                File.Delete(flag);
                CrashLog.Write("Cancelled pending WebView2 cleanup after successful sign-in");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }
}
