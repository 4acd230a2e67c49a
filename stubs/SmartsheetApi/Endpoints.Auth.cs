// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// OAuth: GET /b/authorize (approves at once) and POST /2.0/token; plus GET /2.0/users/me.

namespace SmartsheetApi;

internal static partial class Endpoints
{
    public static void MapAuth(WebApplication app)
    {
        app.MapGet("/b/authorize", (HttpRequest request, Store store) =>
        {
            var q = request.Query;
            string redirect = q["redirect_uri"].ToString();
            string answer = (q["client_id"] != store.ClientId ? "error=invalid_client" : "code=" + store.NewCode(store.ClientId))
                + "&state=" + Uri.EscapeDataString(q["state"].ToString());
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + answer);
        });

        app.MapPost("/2.0/token", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            string grantType = form["grant_type"].ToString();
            string value = (grantType == "authorization_code" ? form["code"] : form["refresh_token"]).ToString();
            if (form["client_id"] != store.ClientId || form["client_secret"] != store.ClientSecret)
                throw new ApiException(401, 1003, "Invalid client id or client secret.");
            var tokens = store.Grant(grantType, value, store.ClientId)
                ?? throw ApiException.BadRequest(grantType == "authorization_code" ? "Invalid or used authorization code." : "Invalid refresh token.");
            return Results.Json(new
            {
                access_token = tokens.Access,
                token_type = "bearer",
                refresh_token = tokens.Refresh,
                expires_in = (long)Math.Max(0, store.AccessTokenLifetime.TotalSeconds),
            });
        });

        app.MapGet("/2.0/users/me", () => Results.Json(new
        {
            id = Store.UserId,
            email = Store.UserEmail,
            firstName = Store.UserFirstName,
            lastName = Store.UserLastName,
            timeZone = Store.UserTimeZone,
        }));
    }
}
