using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Straight enrollment. One long unguessable token replaces typing Company ID + code.
/// Carried as <c>bravovel://enroll?t=vge1.&lt;token&gt;</c>, as our own web host's
/// <c>/enroll</c> entry, or as a bare <c>vge1.</c> token. This class only
/// <b>parses and validates</b> the token; nothing here goes to the network.
/// </summary>
public static class EnrollmentLink
{
    public const string Scheme = "bravovel";
    public static string PendingPath => Path.Combine(SettingsStore.Dir, PendingFileName);
    /// <summary>Our web hosts (bare + www) whose <c>/enroll</c> path is accepted.</summary>
    private static readonly string[] WebHosts = { "bravovel.site", "www.bravovel.site" };

    /// <summary>One-shot IPC drop for the running instance (secondary→primary).</summary>
    public const string PendingFileName = "enroll-request.json";

    /// <summary>Per-user (HKCU) — no admin prompt.</summary>
    private const string ClassesKey = @"Software\Classes\bravovel";

    /// <summary>
    /// Machine policy, read HKLM first then HKCU. Values (optional):
    /// <c>CompanyId</c>(+<c>CompanyServer</c>).
    /// </summary>
    private const string PolicyKey = @"SOFTWARE\Policies\BravoVel";

    /// <summary>Validates a vge1 token and its expiry; the server is normalized.</summary>
    public static EnrollRequest? ParseToken(string? token, string? server = null)
    {
        // The longest token the regex accepts is 65 characters. This cap runs before Trim, so a
        // token padded past 120 is rejected.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 120) return null;
        var m = TokenRe.Match(token.Trim());
        if (!m.Success) return null;
        long exp;
        try { exp = Base36(m.Groups[2].Value); }
        catch { return null; }
        // 253402300799 is 9999-12-31T23:59:59Z, the largest value FromUnixTimeSeconds accepts.
        // Without this bound a long expiry would throw instead of returning null. Only the range
        // is checked here, not whether the time has passed.
        if (exp <= 0 || exp > 253402300799L) return null;
        return new EnrollRequest(m.Groups[1].Value, token.Trim(), NormalizeServer(server),
                                 DateTimeOffset.FromUnixTimeSeconds(exp));
    }

    private static long Base36(string s)
    {
        long v = 0;
        foreach (var ch in s)
        {
            int d;
            if (ch >= '0' && ch <= '9') d = ch - '0';
            else if (ch >= 'a' && ch <= 'z') d = ch - 'a' + 10;
            else throw new FormatException();
            // A digit adds d after scaling by 36, so "1a" is 1*36+10 = 46. The regex caps the
            // input at 10 digits, which stays within a long. The check still turns any longer
            // input into an OverflowException that the caller catches.
            v = checked(v * 36 + d);
        }
        return v;
    }

    /// <summary>
    /// Parses either link form: the custom scheme (<c>enroll</c> target, query args)
    /// or our own host's https <c>/enroll</c> entry (fragment first, query as fallback).
    /// Any other path and any foreign host are rejected. A given server must normalize.
    /// </summary>
    public static EnrollRequest? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 2048) return null;
        var s = raw.Trim().Trim('"');
        // A bare 'vge1.<token>' string parses too.
        if (s.StartsWith("vge1.", StringComparison.Ordinal)) return ParseToken(s);
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
        Dictionary<string, string> args;
        if (u.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            var target = u.Host.Length > 0 ? u.Host : u.AbsolutePath;
            if (!target.Trim('/').Equals("enroll", StringComparison.OrdinalIgnoreCase)) return null;
            args = QueryArgs(u.Query);
        }
        else if (u.Scheme == Uri.UriSchemeHttps
                 && WebHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase)
                 && u.AbsolutePath.TrimEnd('/').Equals("/enroll", StringComparison.OrdinalIgnoreCase))
        {
            // Prefer the #fragment (kept off logs/Referer); merge query as fallback.
            args = QueryArgs(u.Fragment);
            // TryAdd keeps the fragment's value when a key appears in both parts.
            foreach (var kv in QueryArgs(u.Query)) args.TryAdd(kv.Key, kv.Value);
        }
        else return null;
        if (!args.TryGetValue("t", out var tok)) return null;
        string? server = null;
        if (args.TryGetValue("s", out var sv))
        {
            server = NormalizeServer(sv);
            // A server that is present but fails to normalize rejects the whole link; it does not
            // fall back to no server.
            if (server == null) return null;
        }
        return ParseToken(tok, server);
    }

    private static Dictionary<string, string> QueryArgs(string q)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in q.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = kv.IndexOf('=');
            // Pairs without '=' or with an empty key are skipped.
            if (eq <= 0) continue;
            // '+' is turned into a space before unescaping, so an encoded "%2B" still comes out as
            // '+'. For a repeated key, the first occurrence wins. A pair that throws while
            // decoding is dropped.
            try { d.TryAdd(Uri.UnescapeDataString(kv[..eq]), Uri.UnescapeDataString(kv[(eq + 1)..].Replace('+', ' '))); }
            catch { }
        }
        return d;
    }

    /// <summary>Absolute https (or loopback http), no userinfo; reduced to scheme and
    /// authority. A token bound to our bare domain is re-bound to its <b>www</b> host;
    /// other hosts are left exactly as verified.</summary>
    public static string? NormalizeServer(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return null;
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var u) || u.UserInfo.Length > 0) return null;
        bool allow = u.Scheme == Uri.UriSchemeHttps
                     || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);
        if (!allow) return null;
        var n = u.GetLeftPart(UriPartial.Authority);
        // Our bare domain goes to its www host; any other host is kept as is.
        return n.Equals("https://bravovel.site", StringComparison.OrdinalIgnoreCase)
            ? "https://www.bravovel.site" : n;
    }

    public static bool IsUriArg(string? a) => a != null && a.Trim('"').StartsWith("bravovel:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Secondary→primary IPC while the main window is up. False on I/O failure
    /// (the caller must not close the process over a dropped link).</summary>
    public static bool WritePending(EnrollRequest r, string? path = null)
    {
        try
        {
            var o = new System.Text.Json.Nodes.JsonObject
            {
                ["token"] = r.Token, ["server"] = r.Server,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            SharedIo.WriteAtomic(path ?? PendingPath, o.ToJsonString());
            return true;
        }
        catch (Exception e)
        {
            OpsLog.Error("enroll.pendingWriteFailed", e);
            return false;
        }
    }

    /// <summary>Consume-once, 10-minute freshness, malformed-file-deleted-not-retried.</summary>
    public static EnrollRequest? TakePending(string? path = null, DateTimeOffset? now = null)
    {
        var p = path ?? PendingPath;
        try
        {
            if (!File.Exists(p)) return null;
            var t = SharedIo.ReadText(p);
            // The file is deleted before it is parsed, so a stale or malformed request is consumed
            // once and never retried. A failed delete is ignored.
            try { File.Delete(p); } catch { }
            if (string.IsNullOrWhiteSpace(t)) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(t) is not System.Text.Json.Nodes.JsonObject o) return null;
            var at = o["at"] is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<long>(out var l) ? l : 0L;
            // 600000 ms is 10 minutes. A missing or non-positive "at" is treated as stale.
            if (at <= 0 || (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() - at > 600000L) return null;
            var serverV = o["server"] is System.Text.Json.Nodes.JsonValue os && os.TryGetValue<string>(out var ss) ? ss : null;
            // Values read from the file pass the same token and server checks as a link.
            return ParseToken(o["token"] is System.Text.Json.Nodes.JsonValue ov && ov.TryGetValue<string>(out var t2) ? t2 : null, serverV);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// HKCU open-URL handler (no admin). Rewritten on every register.
    /// </summary>
    public static void RegisterProtocol(string exePath)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(ClassesKey);
            if (k == null) return;
            k.SetValue("", "URL:BravoVel enrollment link");
            // The empty "URL Protocol" value is what marks this key as a URL scheme handler.
            k.SetValue("URL Protocol", "");
            // ",0" selects the first icon in the exe.
            using (var ic = k.CreateSubKey(@"DefaultIcon")) ic?.SetValue("", "\"" + exePath + "\",0");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            cmd?.SetValue("", HandlerCommand(exePath));
            OpsLog.Info("enroll.protocolRegistered", new { scheme = Scheme });
        }
        catch (Exception e)
        {
            OpsLog.Error("enroll.protocolRegisterFailed", e);
        }
    }

    /// <summary>The command line the handler carries: the exe followed by
    /// <c>--enroll &quot;%1&quot;</c>.</summary>
    public static string HandlerCommand(string exePath) => "\"" + exePath + "\" --enroll \"%1\"";

    public static void UnregisterProtocol()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(ClassesKey, throwOnMissingSubKey: false); }
        catch { /* already absent */ }
    }

    /// <summary>The machine's <b>policy</b> company, HKLM first then HKCU. The first
    /// valid <c>CompanyId</c> wins; its server is normalized or null.</summary>
    public static (string? CompanyId, string? Server) ManagedCompany()
    {
        // HKLM is read first, so a machine policy overrides a per-user one.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var k = root.OpenSubKey(PolicyKey);
                // A non-string CompanyId, such as a DWORD, is skipped.
                if (k?.GetValue("CompanyId") is not string raw) continue;
                var id = CompanyLink.NormalizeId(raw);
                if (id == null) continue;
                // An invalid CompanyServer yields a null server, but the company id is still
                // returned.
                return (id, k.GetValue("CompanyServer") is string sv ? NormalizeServer(sv) : null);
            }
            catch { /* unreadable policy → skip */ }
        }
        return (null, null);
    }

    // 'vge1.' + company id + '.' + base36 expiry seconds (1-10) + '.' + base36 segment (1-8) + '.' + 22-char base64url tag
    private static readonly Regex TokenRe = new(@"^vge1\.(VG-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4})\.([0-9a-z]{1,10})\.([0-9a-z]{1,8})\.([A-Za-z0-9_-]{22})$", RegexOptions.CultureInvariant);
}
