/*
 * Asks the release API for the latest release tag and compares it with the running version, while
 * honouring the app's offline mode. CheckAsync returns Blocked early when offline, unless a single
 * exception is allowed. In that case it grants one-time access to the API host, and the finally
 * block always revokes it. ParseVersion turns the tag into a three-part Version and Compare orders
 * it against the current version. Any failure comes back as a Result rather than as an exception.
 */
using System.Net.Http;
using System.Text.Json;

namespace BravoVel.Desktop.Services;

public static class UpdateChecker
{
    public const string Host = "api.github.com";
    public const string ApiUrl =
        "https://api.github.com/repos/seldebex/bravovel-releases/releases/latest";
    public const string DownloadUrl =
        "https://github.com/seldebex/bravovel-releases/releases/latest/download/BravoVel-Setup.exe";
    public const string LandingUrl = "https://bravovel.example/";
    public const string RepoUrl = "https://github.com/seldebex/bravovel-releases";
    public const string SupportUrl = "https://buymeacoffee.com/quanonix";
    public static string UserAgent => "BravoVel-Desktop/" + AppInfo.Version;

    /// <summary>
    /// Parses "v1.0.1" -> 1.0.1. Accepts optional leading v, pads missing parts with 0,
    /// tolerates "-rc1" style suffixes by truncating at the first '-', '+' or space.
    /// Returns null when no number is recognisable so a malformed tag never prompts.
    /// </summary>
    public static Version? ParseVersion(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        var s = tag.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];

        // Cutting at the first '-', '+' or space turns v1.2-rc1 into 1.2, which then parses as
        // 1.2.0.
        var cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) s = s[..cut];

        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return null;

        var nums = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs and whitespace. An empty part, as in 1..2, also
            // fails to parse, which makes the whole result null.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
            if (i < 3) nums[i] = n;
        }
        return new Version(nums[0], nums[1], nums[2]);
    }

    /// <summary>-1 if tag older than current, 0 equal, 1 newer. null if either side
    /// is unparseable — treated as "no prompt", never "update anyway".</summary>
    public static int? Compare(string? tag, string current)
    {
        var a = ParseVersion(tag);
        var b = ParseVersion(current);
        if (a is null || b is null) return null;
        // Only the sign of the result is used, and callers treat a positive value as an available
        // update.
        return a.CompareTo(b);
    }

    public sealed record Result(
        bool Ok,
        bool UpdateAvailable,
        string? LatestVersion,
        string? Error,
        bool Blocked = false);

    public static async Task<Result> CheckAsync(
        bool allowOnceWhileOffline,
        CancellationToken ct = default)
    {
        bool wasOffline = NetworkGuard.OfflineMode;

        if (wasOffline && !allowOnceWhileOffline)
            return new Result(false, false, null, Error: null, Blocked: true);

        try
        {
            if (wasOffline) NetworkGuard.GrantOnce(Host);
            OpsLog.Info("egress", new { kind = "updateCheck", dest = Host,
                what = $"GET {ApiUrl[(Uri.UriSchemeHttps.Length + 3 + Host.Length)..]}" +
                       $" (User-Agent: {UserAgent})", once = wasOffline });

            using var http = NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(10));
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiUrl);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            req.Headers.Accept.ParseAdd("application/vnd.github+json");

            // Cancellation through ct surfaces as an exception and ends in the general catch below
            // as an error result.
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                return new Result(false, false, null, Error: $"HTTP {(int)resp.StatusCode}");

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A missing tag_name leaves tag null, which Compare turns into the unrecognised-tag
            // error.
            var tag = doc.RootElement.TryGetProperty("tag_name", out var t) ? t.GetString() : null;

            var cmp = Compare(tag, AppInfo.Version);
            if (cmp is null)
                return new Result(false, false, tag, Error: "unrecognised version tag");

            // ParseVersion cannot return null here, because Compare has already parsed the same
            // tag successfully.
            var norm = ParseVersion(tag)!.ToString(3);
            OpsLog.Info("update.checked", new { latest = norm, current = AppInfo.Version,
                                                available = cmp > 0 });
            return new Result(true, cmp > 0, norm, Error: null);
        }
        catch (Exception ex) when (ex is OfflineModeException
                                   || ex.InnerException is OfflineModeException)
        {
            // An offline block raised by the guarded client, whether direct or wrapped, is
            // reported as Blocked rather than as an error.
            return new Result(false, false, null, Error: null, Blocked: true);
        }
        catch (Exception ex)
        {
            OpsLog.Error("update.error", ex);
            return new Result(false, false, null, Error: ex.Message);
        }
        finally
        {
            // The revoke runs on every exit path, including runs where no grant was made.
            NetworkGuard.RevokeGrant(Host);
        }
    }
}
