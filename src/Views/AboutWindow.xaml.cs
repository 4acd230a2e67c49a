using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SheetExplorer.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        // This must run before any assignment below, because VersionText and the other named text
        // elements are created by the XAML load and are null until then.
        InitializeComponent();

        var asm = Assembly.GetExecutingAssembly();
        // The informational version is preferred, and it can carry build metadata after a '+'.
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The fallbacks are tried in order: informational version, then the assembly version, then
        // the literal "1.0.0".
        var version = info ?? asm.GetName().Version?.ToString() ?? "1.0.0";
        // For example, "1.4.0+build7" has '+' at index 5, so the version becomes "1.4.0". The
        // check plus > 0 skips both -1 (no '+') and 0, and cutting at index 0 would leave an empty
        // string.
        var plus = version.IndexOf('+');
        if (plus > 0)
            version = version[..plus];

        // A fixed publisher name is used when the assembly has no company attribute.
        var publisher = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "QuameNix";
        var copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? $"Copyright © {DateTime.Now.Year}";

        VersionText.Text = "Version " + version;
        PublisherText.Text = "Publisher: " + publisher + " (contact@publisher.example)";
        CopyrightText.Text = copyright;

        // This is the same folder that the "open data folder" button opens and that holds most of
        // the files listed below.
        DataFolderText.Text = Services.CrashLog.FolderPath;
        // This list is a string literal, so it is not generated from the API client. Changes to
        // the calls the program makes will only show here if this text is edited to match.
        RestEndpointsText.Text =
            "GET  users/me — signed-in profile (name, email, time zone)\n" +
            "GET  sheets?include=ownerInfo — Home grid sheet list\n" +
            "GET  reports?include=ownerInfo — Home grid reports\n" +
            "GET  sights?include=ownerInfo — Home grid dashboards\n" +
            "GET  favorites — star / favorite state on rows\n" +
            "POST favorites — add a favorite\n" +
            "DELETE favorites/{type}/{id} — remove a favorite\n" +
            "GET  sheets|reports|sights/{id}/path — Location column path\n" +
            "GET  sheets|reports|sights/{id} — dates, metadata, confirm delete\n" +
            "GET  sheets/{id}/forms and ?include=forms — form discovery (often unavailable)\n" +
            "GET  search — extra form / name search after load\n" +
            "GET  sheets/{id}/publish — published form URL and default view\n" +
            "GET  sheets/{id}/shares — sharing dialog and default-view hints\n" +
            "POST {target}/shares and PUT shares/{id} — share / access changes\n" +
            "GET  workspaces — location filter and Create / Import destinations\n" +
            "POST workspaces — create a workspace\n" +
            "DELETE workspaces/{id} — delete workspace\n" +
            "POST workspaces/{id}/sheets — Create sheet\n" +
            "POST workspaces/{id}/sights — Create dashboard\n" +
            "POST sheets|reports|sights/{id}/copy — Copy\n" +
            "POST sheets|reports|sights/{id}/move — Visual map move between workspaces\n" +
            "POST workspaces/{id}/sheets/import — Import Excel\n" +
            "GET  sheets/{id} (Excel accept) — Export to Excel\n" +
            "GET  sheets/{id}?include=discussions,attachments — Backup contents\n" +
            "GET  sheets/{id}/attachments?pageSize=1 — name-column attachment icon (after load)\n" +
            "GET  sheets/{id}/discussions?pageSize=1 — name-column conversation icon (after load)\n" +
            "GET  sheets/{id}/crosssheetreferences?pageSize=1 — name-column sheet-link icon (after load)\n" +
            "GET  sheets/{id}/automationrules?pageSize=1 — name-column workflow icon (after load)\n" +
            "GET/POST sheets/{id}/attachments — backup / import attachments\n" +
            "GET/POST sheets/{id}/discussions — backup / import comments\n" +
            "POST filteredEvents — Activity log (Event Reporting, when available)\n" +
            "GET  sheets/{id}/automationrules — activity: Automated Workflow Created\n" +
            "GET  sheets/{id}?include=discussions,attachments — activity comment/attachment details\n" +
            "DELETE sheets|reports|sights/{id} — Move to Trash\n" +
            "POST …/restore|/undelete|/move — restore attempts\n" +
            "GET  folders/personal — Sheets (Personal) folder\n" +
            "GET/PUT …/publish — publish settings used when copying";
        // These are calls made through the website and the embedded browser rather than the public
        // REST API, each listed with the page or action it serves.
        WebEndpointsText.Text =
            "GET  https://app.smartsheet.com/b/authorize — OAuth sign-in page\n" +
            "WebView  https://app.smartsheet.com/… — Open (in App) tabs\n" +
            "WebView  https://app.smartsheet.com/folders/personal — Sheets (Personal)\n" +
            "WebView  https://app.smartsheet.com/deleted — Deleted Items page\n" +
            "POST /b/home  fa_loadDeletedContainers — load Trash list\n" +
            "POST /b/home  fa_moveContainers / undelete — restore from Trash\n" +
            "POST /b/home  fa_homeLoadData — home-tree form objects\n" +
            "POST /b/home  fa_getContainerHistory / fa_loadActivityLog — Activity window\n" +
            "DOM scrape of an open sheet tab — discover form rows for the grid";
        // Each path is computed at runtime, so the window shows the real locations on this
        // machine. The WebView2 profile path comes from SharedWebViewEnvironment, and
        // appsettings.json is resolved against AppContext.BaseDirectory (the install folder)
        // rather than the data folder.
        LocalFilesText.Text =
            Path.Combine(Services.CrashLog.FolderPath, "prefs.json") + " — settings (open actions, zip defaults, auto refresh, website cookie refresh, layout, log level)\n" +
            Path.Combine(Services.CrashLog.FolderPath, "visual-layout.json") + " — Visual map positions and zoom\n" +
            Path.Combine(Services.CrashLog.FolderPath, "credentials.dat") + " — DPAPI-protected OAuth tokens\n" +
            Path.Combine(Services.CrashLog.FolderPath, "websession.dat") + " — encrypted Smartsheet web cookies for Open (in App)\n" +
            Path.Combine(Services.CrashLog.FolderPath, "trash.dat") + " — local Deleted Items cache\n" +
            Services.CrashLog.FilePath + " — application log\n" +
            Path.Combine(Services.CrashLog.FolderPath, "clear-webview.flag") + " — sign-out flag to reset the WebView profile\n" +
            Services.SharedWebViewEnvironment.UserDataFolder + " — Edge WebView2 profile (login + in-app tabs)\n" +
            Path.Combine(AppContext.BaseDirectory, "appsettings.json") + " — OAuth client configuration (install folder)";
        TechText.Text =
            "• .NET 9 Windows desktop (WPF)\n" +
            "• CommunityToolkit.Mvvm (commands and observable view-model)\n" +
            "• Microsoft.Extensions.DependencyInjection\n" +
            "• Microsoft Edge WebView2\n" +
            "• Windows DPAPI (ProtectedData) for tokens and session files\n" +
            "• Smartsheet REST API 2.0 and Smartsheet OAuth 2.0\n" +
            "• Smartsheet website session (cookies) for features the public API does not provide";
    }

    private void DataFolder_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder may not exist yet on a fresh install, and the shell cannot open a missing
            // path. CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Services.CrashLog.FolderPath);
            // UseShellExecute must be true so the folder path is handed to the shell and opens in
            // a file browser. With the .NET default of false, the path would be started as an
            // executable and fail.
            Process.Start(new ProcessStartInfo(Services.CrashLog.FolderPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Errors are reported in a dialog owned by this window instead of escaping the click
            // handler, where they would go unhandled.
            MessageBox.Show(this, ex.Message, "Open data folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
