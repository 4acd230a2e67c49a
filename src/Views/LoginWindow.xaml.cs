using System.Windows;
using System.Windows.Interop;
using SheetExplorer.Services;

namespace SheetExplorer.Views;

/// <summary>
/// Sign-in in a window of its own, for when the main window is not there to host the overlay.
/// The hosted LoginHost waits after the redirect until CaptureWebSessionCookiesAsync lets it
/// finish, so the caller can exchange the code first.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _followUpDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _run;
    private bool _completed;

    public event EventHandler<Uri>? Completed;
    public event EventHandler<Exception>? Failed;
    public event EventHandler? Cancelled;

    public LoginWindow(string authorizeUrl, string redirectUri)
    {
        InitializeComponent();
        Host.Completed += (_, uri) =>
        {
            _completed = true;
            Completed?.Invoke(this, uri);
        };
        Host.Failed += (_, ex) => Failed?.Invoke(this, ex);
        Host.Cancelled += (_, _) => Cancelled?.Invoke(this, EventArgs.Empty);
        Loaded += (_, _) => _run = RunAsync(authorizeUrl, redirectUri);
        // Closing before the redirect arrived is a cancel; the caller would otherwise wait forever.
        Closed += (_, _) =>
        {
            _followUpDone.TrySetResult();
            if (_completed)
                return;
            _cts.Cancel();
            Cancelled?.Invoke(this, EventArgs.Empty);
        };
    }

    public void ForceForeground()
    {
        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.SetForegroundWindow(handle);
        NativeMethods.BringWindowToTop(handle);
        Activate();
    }

    /// <summary>The hosted login already shows "Loading data…"; the title says it too.</summary>
    public void ShowLoadingData() => Title = "Sign in — loading data…";

    /// <summary>Lets the hosted login finish: it captures the website cookies and then returns.</summary>
    public async Task CaptureWebSessionCookiesAsync()
    {
        _followUpDone.TrySetResult();
        if (_run is not null)
            await _run;
    }

    private async Task RunAsync(string authorizeUrl, string redirectUri)
    {
        try
        {
            await Host.RunAsync(authorizeUrl, redirectUri, (_, _) => _followUpDone.Task, _cts.Token);
        }
        catch (Exception ex)
        {
            // Failures and cancels reach the caller through the events above.
            CrashLog.Write("Login window: " + ex.Message);
        }
    }
}
