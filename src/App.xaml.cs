using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using DALRIRIO.Licensing;
using Microsoft.Extensions.DependencyInjection;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SheetExplorer.ViewModels;
using SheetExplorer.Views;

namespace SheetExplorer;

public partial class App : Application
{
    private static readonly string ClearWebViewFlag = Path.Combine(CrashLog.FolderPath, "clear-webview.flag");

    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) => CrashLog.Write(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                CrashLog.Write(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => CrashLog.Write(args.Exception);

        // Before the view model and the map are built: both read what these load.
        UserPrefs.Load();
        VisualMapLayoutStore.Load();
        ClearWebViewProfileIfPending();

        _services = new ServiceCollection()
            .AddSingleton(LoadSettings().Smartsheet)
            .AddSingleton(new HttpClient())
            .AddSingleton<ILoginBrowser, WebViewLoginBrowser>()
            .AddSingleton<IAuthService, SmartsheetAuthService>()
            .AddSingleton<ISmartsheetApiClient, SmartsheetApiClient>()
            .AddSingleton<LicenseService>()
            .AddSingleton<MainViewModel>()
            .AddSingleton<MainWindow>()
            .BuildServiceProvider();

        var auth = _services.GetRequiredService<IAuthService>();
        SmartsheetWebSession.Configure(auth.GetValidAccessTokenAsync, async () =>
        {
            await auth.SignInAsync(MainWindow);
            return auth.IsSignedIn;
        });

        var main = _services.GetRequiredService<MainWindow>();
        MainWindow = main;
        _services.GetRequiredService<MainViewModel>().SignedOut += async (_, _) => await ResetBrowserAfterSignOutAsync(main);
        main.Show();

        // A sign-in kept from the last run goes straight to the library (behind the licence gate).
        if (auth.IsSignedIn)
            await main.LoadLibraryAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>appsettings.json from the install folder; the defaults when it is missing or unreadable.</summary>
    private static AppSettings LoadSettings()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            CrashLog.Write("appsettings.json: " + ex.Message);
        }

        return new AppSettings();
    }

    /// <summary>A sign-out asks for a fresh browser profile; it is removed here, before any web view holds it.</summary>
    private static void ClearWebViewProfileIfPending()
    {
        if (!File.Exists(ClearWebViewFlag))
            return;

        try
        {
            if (Directory.Exists(SharedWebViewEnvironment.UserDataFolder))
                Directory.Delete(SharedWebViewEnvironment.UserDataFolder, recursive: true);
            File.Delete(ClearWebViewFlag);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>The browser side of a sign-out: no saved website session, and the next sign-in starts at the login page.</summary>
    private static async Task ResetBrowserAfterSignOutAsync(MainWindow main)
    {
        try
        {
            Directory.CreateDirectory(CrashLog.FolderPath);
            File.WriteAllText(ClearWebViewFlag, DateTimeOffset.Now.ToString("o"));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }

        SmartsheetCookieStore.Clear();
        SmartsheetWebSession.Reset();
        LoginHost.SkipAutoAdvance = true;
        await main.EmbeddedLogin.ClearBrowserDataAsync();
        main.ShowLoginOverlay();
    }
}
