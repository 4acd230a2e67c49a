// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Building the app (shared by Program.cs and StandInServer), the in-process host for tests, the
// error and bearer-token middleware, and the small JSON response helpers.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SmartsheetApi;

/// <summary>The stand-in started in-process, e.g. by tests: <c>await using var server = await StandInServer.StartAsync();</c></summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
        Store = app.Services.GetRequiredService<Store>();
    }

    /// <summary>Root URL without a trailing slash, e.g. "http://127.0.0.1:43121"; the REST base is BaseUrl + "/2.0".</summary>
    public string BaseUrl { get; }

    /// <summary>The live in-memory state.</summary>
    public Store Store { get; }

    /// <summary>Starts the server on url (port 0 picks a free port) and returns once it listens.</summary>
    public static async Task<StandInServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var app = StandInApp.Build([], quiet: true);
        app.Urls.Clear();
        app.Urls.Add(url);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? url;
        return new StandInServer(app, address.TrimEnd('/'));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>Builds the stand-in's WebApplication; both <c>dotnet run</c> and StandInServer use this.</summary>
public static class StandInApp
{
    public static WebApplication Build(string[] args, bool quiet = false)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (quiet) builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = new Store
        {
            ClientId = builder.Configuration["StandIn:ClientId"] ?? Store.DefaultClientId,
            ClientSecret = builder.Configuration["StandIn:ClientSecret"] ?? Store.DefaultClientSecret,
        };
        builder.Services.AddSingleton(store);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);

        var app = builder.Build();
        app.Use(HandleErrors);
        app.Use((context, next) => RequireBearer(context, next, store));
        Endpoints.MapAuth(app);
        Endpoints.MapFiles(app);
        var api = app.MapGroup("/2.0");
        Endpoints.MapItems(api);
        Endpoints.MapSheets(api);
        Endpoints.MapSharing(api);
        app.MapFallback("{*path}", () => Api.Error(404, 1006, "Not Found"));
        return app;
    }

    private static async Task HandleErrors(HttpContext context, Func<Task> next)
    {
        try
        {
            await next();
        }
        catch (Exception ex) when (!context.Response.HasStarted)
        {
            var (status, code, message) = ex switch
            {
                ApiException a => (a.Status, a.ErrorCode, a.Message),
                BadHttpRequestException or InvalidDataException or JsonException => (400, 1008, "Unable to parse request: " + ex.Message),
                _ => (500, 4000, "An unexpected error has occurred: " + ex.Message),
            };
            context.Response.Clear();
            await Api.Error(status, code, message).ExecuteAsync(context);
        }
    }

    /// <summary>Every /2.0/ route but /2.0/token needs a bearer token this server issued and that has not expired.</summary>
    private static Task RequireBearer(HttpContext context, Func<Task> next, Store store)
    {
        var path = context.Request.Path;
        if (path.StartsWithSegments("/2.0") && !path.StartsWithSegments("/2.0/token"))
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !store.TokenValid(header[7..].Trim()))
                throw new ApiException(401, 1002, "Your Access Token is invalid.");
        }
        return next();
    }
}

/// <summary>An API error: written as {"errorCode","message","refId"} with the HTTP status.</summary>
public sealed class ApiException(int status, int errorCode, string message) : Exception(message)
{
    public int Status { get; } = status;
    public int ErrorCode { get; } = errorCode;

    public static ApiException NotFound() => new(404, 1006, "Not Found");
    public static ApiException Forbidden() => new(403, 1004, "You are not authorized to perform this action.");
    public static ApiException BadRequest(string message) => new(400, 1008, message);
}

/// <summary>Response shapes shared by every endpoint.</summary>
internal static class Api
{
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    public static IResult Error(int status, int errorCode, string message) =>
        Results.Json(new { errorCode, message, refId = Store.RandomToken(12) }, statusCode: status);

    /// <summary>The write envelope {"message":"SUCCESS","resultCode":0,"result":…}.</summary>
    public static IResult Ok(object? result = null) => Results.Json(new { message = "SUCCESS", resultCode = 0, result });

    /// <summary>The list envelope (IndexResult), honouring page, pageSize and includeAll.</summary>
    public static IResult Page<T>(HttpRequest request, IEnumerable<T> all)
    {
        var list = all.ToList();
        bool includeAll = Flag(request, "includeAll");
        int size = includeAll ? Math.Max(1, list.Count) : Math.Max(1, Int(request, "pageSize") ?? 100);
        int page = includeAll ? 1 : Math.Max(1, Int(request, "page") ?? 1);
        int totalPages = (list.Count + size - 1) / size;
        var data = list.Skip((page - 1) * size).Take(size);
        return Results.Json(new { pageNumber = page, pageSize = size, totalPages, totalCount = list.Count, data });
    }

    public static int? Int(HttpRequest request, string name) => int.TryParse(request.Query[name], out var v) ? v : null;

    public static bool Flag(HttpRequest request, string name) => string.Equals(request.Query[name], "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the comma-separated include parameter names this value.</summary>
    public static bool Includes(HttpRequest request, string what) =>
        request.Query["include"].ToString().Split(',').Any(x => x.Trim().Equals(what, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads a JSON body; anything unreadable is a 400.</summary>
    public static async Task<T> Body<T>(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, ReadOptions) ?? throw ApiException.BadRequest("The request body is empty.");
        }
        catch (JsonException ex)
        {
            throw ApiException.BadRequest("Unable to parse request: " + ex.Message);
        }
    }

    public static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
