/*
 * Restores a deleted Smartsheet item by opening its page in an embedded WebView2 browser and
 * trying to undo the deletion. After navigation it runs a page script, waits, and, if the API
 * still cannot find the item, calls the deleted-items client directly. It then checks
 * ItemExistsAsync up to 90 times about a second apart, and Finish closes the window with
 * DialogResult true once the item is back. One cancellation source, created on Loaded and
 * cancelled on Cancel or close, ends every wait.
 */
using System.Threading;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

public partial class UndeleteWindow : Window
{
    private readonly ISmartsheetApiClient _api;
    private readonly SheetItem _item;
    /// <summary>
    /// Closed cancels and disposes it, so a closed window's pending waits and checks end.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Lets Finish set the dialog result and close the window at most once.
    /// </summary>
    private bool _finished;

    public UndeleteWindow(ISmartsheetApiClient api, SheetItem item)
    {
        _api = api;
        _item = item;
        InitializeComponent();

        Title = $"Restore “{item.Name}”";
        TitleText.Text = $"Restore “{item.Name}”";

        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            _cts?.Cancel();
            _cts?.Dispose();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        var cancellationToken = _cts.Token;

        try
        {
            var environment = await CoreWebView2Environment.CreateAsync();
            await Browser.EnsureCoreWebView2Async(environment);

            // Without a permalink the browser opens the site's root page.
            var url = string.IsNullOrWhiteSpace(_item.Permalink)
                ? "https://app.smartsheet.com/"
                : _item.Permalink!;
            await NavigateAsync(Browser.CoreWebView2, url, cancellationToken);

            // The restore attempt comes before the first existence check; if the item is already
            // back, the window closes without checking repeatedly.
            await TryAutoRestoreAsync(cancellationToken);

            if (await _api.ItemExistsAsync(_item, cancellationToken))
            {
                Finish(restored: true);
                return;
            }

            await WatchForRestoreAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors other than cancellation are only logged, and the window stays open for the
            // user to restore by hand or cancel.
            CrashLog.Write(ex);
        }
    }

    private async Task TryAutoRestoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Script failures are logged, not thrown, so the API fallback below still runs.
            var script = SmartsheetTrashWebLoader.BuildVisibleUndeleteScript(_item);
            var result = await Browser.CoreWebView2.ExecuteScriptAsync(script);
            CrashLog.Write($"UndeleteWindow script: {result}");
        }
        catch (Exception ex)
        {
            CrashLog.Write($"UndeleteWindow auto: {ex.Message}");
        }

        // The 800 ms pause gives the page action time to take effect; the direct undelete call
        // runs only if the item is still missing.
        await Task.Delay(800, cancellationToken);
        if (!await _api.ItemExistsAsync(_item, cancellationToken))
            await SmartsheetDeletedItemsClient.UndeleteAsync(_item.Id, _item.ItemType, _item.WorkspaceId, cancellationToken);
    }

    private async Task WatchForRestoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            var attempts = 0;
            // If 90 checks pass without the item returning, the loop ends quietly and the window
            // stays open.
            while (attempts < 90 && !cancellationToken.IsCancellationRequested)
            {
                if (await _api.ItemExistsAsync(_item, cancellationToken))
                {
                    Finish(restored: true);
                    return;
                }

                await Task.Delay(1000, cancellationToken);
                attempts++;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    private static async Task NavigateAsync(CoreWebView2 core, string url, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            tcs.TrySetResult(e.IsSuccess);
        }

        core.NavigationCompleted += OnCompleted;
        try
        {
            core.Navigate(url);

            using var reg = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            // Waits for NavigationCompleted or 20 seconds, whichever comes first, and ignores the
            // success flag, so a failed or slow load still goes on to the restore. Cancellation
            // ends this wait without throwing; the next cancellable call raises it.
            await Task.WhenAny(tcs.Task, Task.Delay(20_000, cancellationToken));
        }
        finally
        {
            // Unsubscribed in finally, so the handler does not outlive this navigation.
            core.NavigationCompleted -= OnCompleted;
        }
    }

    private void Finish(bool restored)
    {
        if (_finished)
            return;

        _finished = true;
        // Sets DialogResult and closes the window on the UI thread.
        Dispatcher.Invoke(() =>
        {
            DialogResult = restored;
            Close();
        });
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // Stops pending work before closing; Closed also cancels and disposes the source.
        _cts?.Cancel();
        DialogResult = false;
        Close();
    }
}
