using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Have-I-Been-Pwned Pwned Passwords check via k-anonymity: only the first 5 hex chars of
/// the password's SHA-1 leave the machine; the full hash never does. Public corpus, no
/// API key.
/// </summary>
public sealed class HibpClient
{
    public const string Host = "api.pwnedpasswords.com";

    public sealed record Result(bool Ok, int Count, bool Error, bool Blocked = false);

    private static readonly HttpClient Http;

    static HibpClient()
    {
        // One shared client for all checks. An 8 s timeout surfaces as a cancellation, which is
        // reported as Error.
        Http = NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(8));
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("BravoVel-Desktop/" + AppInfo.Version);
        // Response padding: HIBP adds fake lines so an observer can't tell how many real
        // hashes share the 5-char prefix (traffic-analysis hardening).
        Http.DefaultRequestHeaders.Add("Add-Padding", "true");
    }

    /// <summary>The k-anonymity prefix — the only part of the hash that leaves the machine.</summary>
    public static string PrefixFor(string password) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password))).Substring(0, 5);

    public async Task<Result> CheckAsync(string password, CancellationToken ct = default)
    {
        // An empty password is reported as not found, and no request is made.
        if (string.IsNullOrEmpty(password)) return new Result(true, 0, false);
        try
        {
            NetworkGuard.EnsureAllowed(Host);
            var hex = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
            var prefix = hex[..5];
            // A SHA-1 hex string is 40 chars: the 5-char prefix is sent, and the 35-char suffix is
            // only ever compared locally against the returned lines.
            var suffix = hex[5..];
            var body = await Http.GetStringAsync("https://" + Host + "/range/" + prefix, ct);
            foreach (var line in body.Split('\n'))
            {
                var parts = line.Trim().Split(':');
                // ToHexString yields uppercase, so the comparison ignores case in case the
                // response uses lowercase.
                if (parts.Length == 2 && string.Equals(parts[0], suffix, StringComparison.OrdinalIgnoreCase))
                    return new Result(false, int.TryParse(parts[1], out var n) ? n : 0, false);
            }
            return new Result(true, 0, false);
        }
        catch (OfflineModeException)
        {
            // Blocked means offline mode refused the call, which is kept distinct from a network
            // Error.
            return new Result(false, 0, false, Blocked: true);
        }
        catch (HttpRequestException ex) when (ex.InnerException is OfflineModeException)
        {
            // The offline guard can also fire inside the HTTP pipeline, where it arrives wrapped
            // in HttpRequestException.
            return new Result(false, 0, false, Blocked: true);
        }
        catch (OperationCanceledException)
        {
            return new Result(false, 0, true); // timeout / cancelled
        }
        catch (Exception ex)
        {
            OpsLog.Error("hibp.error", ex);
            return new Result(false, 0, true);
        }
    }
}
