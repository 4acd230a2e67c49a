using System.ComponentModel;
using System.Windows;

namespace SheetExplorer.Views;

public partial class ProgressWindow : Window
{
    /// <summary>
    /// Cancelled by the Cancel button or by the user closing the window; callers observe it
    /// through Token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _finished;

    public ProgressWindow(string title, string detail)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        DetailText.Text = detail;
    }

    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Idempotent: a second call, or one after the user closed the window, does nothing.
    /// </summary>
    public void Complete()
    {
        if (_finished) return;
        _finished = true;
        if (IsVisible) Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        RequestCancel();
        Complete();
    }

    private void Window_OnClosing(object? sender, CancelEventArgs e)
    {
        // Any close by the user, including the title-bar button or Escape, counts as a cancel
        // request; the close made by Complete does not.
        if (!_finished) RequestCancel();
        _finished = true;
    }

    private void RequestCancel()
    {
        try
        {
            if (!_cts.IsCancellationRequested) _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }
    }
}
