// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// OAuth: GET /b/authorize (approves at once) and POST /2.0/token; plus GET /2.0/users/me.
using System.Security.Cryptography;
using System.Text;

namespace SmartsheetApi;

internal static partial class Endpoints
{
    public static void MapAuth(WebApplication app)
    {
        app.MapGet("/b/authorize", (HttpRequest request, Store store) =>
        {
            var q = request.Query;
            string redirect = string.IsNullOrEmpty(q["redirect_uri"]) ? "https://localhost/" : q["redirect_uri"].ToString();
            string answer = q["client_id"] != store.ClientId ? "error=invalid_client"
                : !string.IsNullOrEmpty(q["response_type"]) && q["response_type"] != "code" ? "error=unsupported_response_type"
                : "code=" + store.NewCode(store.ClientId);
            if (!string.IsNullOrEmpty(q["state"])) answer += "&state=" + Uri.EscapeDataString(q["state"].ToString());
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + answer);
        });

        app.MapPost("/2.0/token", async (HttpRequest request, Store store) =>
        {
            if (!request.HasFormContentType) throw ApiException.BadRequest("Expected application/x-www-form-urlencoded.");
            var form = await request.ReadFormAsync();
            string grantType = form["grant_type"].ToString();
            string value = (grantType == "authorization_code" ? form["code"] : form["refresh_token"]).ToString();
            // The client proves itself with client_secret, or with hash = SHA-256 hex of "<secret>|<code or refresh token>".
            string secret = form["client_secret"].ToString(), hash = form["hash"].ToString();
            bool secretOk = secret == store.ClientSecret
                || (hash.Length > 0 && hash.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(store.ClientSecret + "|" + value))), StringComparison.OrdinalIgnoreCase));
            if (form["client_id"] != store.ClientId || !secretOk)
                throw new ApiException(401, 1003, "Invalid client id or client secret.");
            if (grantType is not ("authorization_code" or "refresh_token"))
                throw ApiException.BadRequest("Unsupported grant_type.");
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
