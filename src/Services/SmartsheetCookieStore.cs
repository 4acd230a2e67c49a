using System.IO;
using System.Text;
using System.Text.Json;

namespace SheetExplorer.Services;

/// <summary>Persist Smartsheet session cookies for silent restore on next launch (last 28 days only).</summary>
public static class SmartsheetCookieStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SheetExplorer",
        "websession.dat");

    private static readonly string[] CookieUrls =
    {
        "https://app.smartsheet.com",
        "https://login.smartsheet.com",
        "https://www.smartsheet.com",
        "https://smartsheet.com",
    };

    private sealed class CookieDto
    {
        public string Name { get; set; } = string.Empty;
        public string? Value { get; set; }
        public string Domain { get; set; } = string.Empty;
        public string Path { get; set; } = "/";
        public bool HttpOnly { get; set; }
        public bool Secure { get; set; }
        public bool IsSession { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public string? SameSite { get; set; }
    }

    public static async Task CaptureAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            var jar = new Dictionary<string, CookieDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in CookieUrls)
            {
                IReadOnlyList<Microsoft.Web.WebView2.Core.CoreWebView2Cookie> cookies;
                try
                {
                    cookies = await core.CookieManager.GetCookiesAsync(url);
                }
                catch
                {
                    continue;
                }

                foreach (var c in cookies)
                {
                    if (string.IsNullOrWhiteSpace(c.Name)) continue;
                    // The key joins domain, path and name with newlines, and the jar ignores case.
                    // A cookie returned for more than one of the URLs is stored once, and the last
                    // copy read wins.
                    var key = $"{c.Domain}\n{c.Path}\n{c.Name}";
                    jar[key] = ToDto(c);
                }
            }

            // If no cookies were found, the existing file is left untouched rather than
            // overwritten with an empty list.
            if (jar.Count == 0)
            {
                CrashLog.Write("SmartsheetCookieStore.Capture: no cookies");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // floor is 28 days after capture, not before it. Any cookie expiring earlier than that
            // is extended up to it.
            var floor = now.AddDays(28);
            foreach (var dto in jar.Values)
            {
                // Session cookies and any cookie expiring within 28 days are rewritten as
                // persistent with a 28-day expiry, so the saved jar outlives the browser process.
                // Example: a cookie due to expire in 3 days is stored as expiring 28 days from
                // capture.
                if (dto.IsSession || dto.Expires is null || dto.Expires < floor)
                {
                    dto.IsSession = false;
                    dto.Expires = floor;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(jar.Values.ToList(), JsonOptions);
            // The encryption is tied to the current Windows user, so the file can only be
            // decrypted by the same user account.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, protectedBytes);
            CrashLog.Write($"SmartsheetCookieStore.Capture: saved {jar.Count} cookies");
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    public static int Restore(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                CrashLog.Write("SmartsheetCookieStore.Restore: no websession.dat");
                return 0;
            }

            var encrypted = File.ReadAllBytes(FilePath);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            var list = JsonSerializer.Deserialize<List<CookieDto>>(json, JsonOptions);
            if (list is null || list.Count == 0) return 0;

            var applied = 0;
            foreach (var dto in list)
            {
                if (string.IsNullOrWhiteSpace(dto.Name)) continue;

                var domains = new List<string>();
                if (!string.IsNullOrWhiteSpace(dto.Domain))
                {
                    domains.Add(dto.Domain);
                    // Both the dotted and bare forms of the saved domain are tried, followed by
                    // the two fixed fallbacks. Without the bare form, a host-only cookie saved
                    // with a leading dot could fail to apply.
                    var alt = dto.Domain.TrimStart('.');
                    if (!domains.Contains(alt, StringComparer.OrdinalIgnoreCase))
                        domains.Add(alt);
                    if (!domains.Contains(".smartsheet.com", StringComparer.OrdinalIgnoreCase))
                        domains.Add(".smartsheet.com");
                    if (!domains.Contains("app.smartsheet.com", StringComparer.OrdinalIgnoreCase))
                        domains.Add("app.smartsheet.com");
                }
                else
                {
                    domains.Add(".smartsheet.com");
                    domains.Add("app.smartsheet.com");
                }

                var path = string.IsNullOrWhiteSpace(dto.Path) ? "/" : dto.Path;
                // Candidate domains are tried in order and the loop stops at the first one the
                // cookie manager accepts, so each saved cookie is applied at most once. A domain
                // that makes CreateCookie or AddOrUpdateCookie throw falls through to the next
                // candidate.
                foreach (var domain in domains.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var cookie = core.CookieManager.CreateCookie(dto.Name, dto.Value ?? string.Empty, domain, path);
                        cookie.IsHttpOnly = dto.HttpOnly;
                        cookie.IsSecure = dto.Secure;
                        cookie.SameSite = ParseSameSite(dto.SameSite);
                        // An expiry already in the past at restore time is pushed out 28 days from
                        // now, so every restored cookie is persistent and unexpired.
                        if (dto.Expires is { } restoreExp && restoreExp > DateTimeOffset.UtcNow)
                            cookie.Expires = restoreExp.UtcDateTime;
                        else
                            cookie.Expires = DateTime.UtcNow.AddDays(28);

                        core.CookieManager.AddOrUpdateCookie(cookie);
                        applied++;
                        break;
                    }
                    catch
                    {
                        // try next domain
                    }
                }
            }

            CrashLog.Write($"SmartsheetCookieStore.Restore: applied {applied} cookies");
            return applied;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return 0;
        }
    }

    /// <summary>
    /// This runs synchronously on the calling thread and only wraps the count in a completed task.
    /// </summary>
    public static Task<int> RestoreAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core) =>
        Task.FromResult(Restore(core));

    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
        }
    }

    private static CookieDto ToDto(Microsoft.Web.WebView2.Core.CoreWebView2Cookie c) => new()
    {
        Name = c.Name,
        Value = c.Value,
        Domain = c.Domain,
        Path = c.Path,
        HttpOnly = c.IsHttpOnly,
        Secure = c.IsSecure,
        IsSession = c.IsSession,
        Expires = c.IsSession ? null : new DateTimeOffset(c.Expires.ToUniversalTime()),
        SameSite = c.SameSite.ToString(),
    };

    private static Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind ParseSameSite(string? value)
    {
        // A missing or unrecognised SameSite value defaults to Lax.
        if (!Enum.TryParse(value, true, out Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind kind))
            return Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Lax;
        return kind;
    }
}
