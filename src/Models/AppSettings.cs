/*
 * Holds the Smartsheet connection settings: client credentials, redirect, authorize, token and API
 * base addresses, and scopes. All of them sit under one root object, and each has a default that
 * applies when no value is supplied.
 */
namespace SheetExplorer.Models
{
    public sealed class AppSettings
    {
        public SmartsheetSettings Smartsheet { get; set; } = new();
    }

    public sealed class SmartsheetSettings
    {
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string RedirectUri { get; set; } = "https://localhost/";
        public string AuthorizeUrl { get; set; } = "https://app.smartsheet.com/b/authorize";
        public string TokenUrl { get; set; } = "https://api.smartsheet.com/2.0/token";
        public string ApiBaseUrl { get; set; } = "https://api.smartsheet.com/2.0";
        public string Scopes { get; set; } = "READ_SHEETS WRITE_SHEETS";

        /// <summary>
        /// True only when both ClientId and ClientSecret are non-blank and neither equals, ignoring
        /// case, the fixed literal it is compared with; the other settings are not checked.
        /// </summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(ClientId)
            && !string.Equals(ClientId, "YOUR_CLIENT_ID", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(ClientSecret)
            && !string.Equals(ClientSecret, "YOUR_CLIENT_SECRET", StringComparison.OrdinalIgnoreCase);
    }
}
