// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Start: dotnet run --project stubs/SmartsheetApi --urls http://127.0.0.1:5080
// then point the app at http://127.0.0.1:5080/2.0 (authorize: /b/authorize, token: /2.0/token).
// Settings: StandIn:ClientId, StandIn:ClientSecret (appsettings, command line or environment).
SmartsheetApi.StandInApp.Build(args).Run();
