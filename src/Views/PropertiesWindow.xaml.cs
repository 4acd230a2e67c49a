/*
 * Shows one SheetItem's details in a dialog. Owner and creator are styled as mail links when they
 * look like email addresses, and the ID and permalink can be copied. The constructor fills and
 * styles the fields once; later clicks read the displayed text or the stored item.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SheetExplorer.Models;

namespace SheetExplorer.Views;

public partial class PropertiesWindow : Window
{
    private readonly SheetItem _item;

    public PropertiesWindow(SheetItem item)
    {
        InitializeComponent();
        _item = item;
        DataContext = item;
        Title = string.IsNullOrWhiteSpace(item.Name) ? "Properties" : item.Name;
        // A blank owner or creator shows a dash. It has no '@', so it gets the plain,
        // non-clickable style below.
        OwnerLink.Text = string.IsNullOrWhiteSpace(item.Owner) ? "—" : item.Owner;
        CreatedByLink.Text = string.IsNullOrWhiteSpace(item.CreatedBy) ? "—" : item.CreatedBy;
        IdBox.Text = item.Id.ToString();
        LinkBox.Text = item.Permalink ?? string.Empty;
        StyleMailLink(OwnerLink, item.Owner);
        StyleMailLink(CreatedByLink, item.CreatedBy);
    }

    private static void StyleMailLink(System.Windows.Controls.TextBlock link, string? value)
    {
        if (TryGetEmail(value, out _))
        {
            link.Cursor = Cursors.Hand;
            link.TextDecorations = TextDecorations.Underline;
        }
        else
        {
            link.Cursor = Cursors.Arrow;
            link.TextDecorations = null;
            link.Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush");
        }
    }

    private static bool TryGetEmail(string? value, out string email)
    {
        email = (value ?? string.Empty).Trim();
        // The check is loose: any trimmed text containing '@' that is longer than three characters
        // passes. For example, "a@bc" passes and "a@b" fails.
        return email.Contains('@') && email.Length > 3;
    }

    private void MailLink_OnClick(object sender, MouseButtonEventArgs e)
    {
        // This rechecks the displayed text, so clicking a dash or any other non-address does
        // nothing.
        if (sender is not System.Windows.Controls.TextBlock tb || tb.Text is not { Length: > 0 } text)
        {
            return;
        }

        if (!TryGetEmail(text, out var email)) return;
        try
        {
            // UseShellExecute passes the mailto URI to the shell's registered handler. A failure,
            // such as no handler, is shown as a warning.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:" + email)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyId_OnClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_item.Id.ToString());
        ClipboardStatusText.Text = "ID Copied to Clipboard";
    }

    private void CopyLink_OnClick(object sender, RoutedEventArgs e)
    {
        // With no permalink, the button does nothing and the status text stays unchanged.
        if (!string.IsNullOrWhiteSpace(_item.Permalink))
        {
            Clipboard.SetText(_item.Permalink);
            ClipboardStatusText.Text = "Link Copied to Clipboard";
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
