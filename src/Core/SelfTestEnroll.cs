/*
 * Runs the enrollment-link self-test and reports each result through the caller's check callback.
 * It builds a version-tagged token that carries the test company id and a base-36 expiry. It then
 * checks that EnrollmentLink.Parse accepts the custom-scheme, https and bare forms, keeps only
 * acceptable server origins, and returns null for each malformed input. A temp directory then
 * backs the pending-request handoff, and also a CompanyLink whose HttpClient is wired to
 * StubHandler, which records request bodies and answers with the canned Reply. In the server part
 * the successful link runs first, so the later sync and the failed links are checked against the
 * id it stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Onboarding links: the forms that all name one company and where it enrols, the filesystem
/// handshake that hands a protocol launch to the running app, and that the invite token reaches
/// the server exactly once.
/// </summary>
public static class SelfTestEnroll
{
    /// <summary>
    /// Used in the token, in the expected results and in the stub's reply JSON; the rejected list
    /// alters its first group to get a token whose company id no longer matches.
    /// </summary>
    private const string TestCompanyId = "VG-7K2M-Q9XD-4HTP";

    /// <summary>
    /// Each check goes to the callback as name, pass flag and detail. Only the filesystem and
    /// server checks sit inside the try, so an exception there becomes one failed "Enrollment
    /// self-test" report, while the parse checks above it are not guarded.
    /// </summary>
    public static void Run(Action<string, bool, string> check)
    {
        Console.WriteLine();
        Console.WriteLine("-- enrollment links --");
        // Lets most checks omit the detail, which then defaults to an empty string.
        void report(string name, bool ok, string detail = "") => check(name, ok, detail);

        // A token that expires in seven days; the expiry is unix seconds in base 36.
        var exp = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
        // The token is dot-separated: version tag, company id, expiry, a fixed 0 field and a fixed
        // tail. Several rejected inputs below are made by changing exactly one of these parts.
        string token = $"vge1.{TestCompanyId}.{ToBase36(exp)}.0.AbCdEfGhIjKlMnOpQrSt_-";

        var link = EnrollmentLink.Parse("bravovel://enroll?t=" + token);
        report("bravovel://enroll?t= gives company id, token, expiry, default server",
            link != null && link.CompanyId == TestCompanyId && link.Token == token
            && link.ExpiresAt.ToUnixTimeSeconds() == exp && link.Server == null
            && link.ServerHost == "www.bravovel.site",
            link?.ToString() ?? "null");

        // Wraps the link in quotes and percent-escapes the token, as a shell would pass it to the
        // handler's quoted %1 argument; the parse result must still hold the unescaped token.
        var quoted = EnrollmentLink.Parse("\"bravovel://enroll/?t=" + Uri.EscapeDataString(token) + "\"");
        report("Quoted %1 argument and an escaped token parse the same",
            quoted != null && quoted.Token == token, quoted?.Token ?? "null");

        var withServer = EnrollmentLink.Parse("bravovel://enroll?t=" + token
            + "&s=" + Uri.EscapeDataString("https://console.example.com/x"));
        report("s= keeps the https console origin only",
            withServer?.Server == "https://console.example.com", withServer?.Server ?? "null");
        report("s= with the apex site maps to the canonical server",
            EnrollmentLink.Parse("bravovel://enroll?t=" + token + "&s=https://bravovel.site")
                ?.Server == "https://www.bravovel.site", "");
        report("s= over plain http (not loopback) refuses the whole link",
            EnrollmentLink.Parse("bravovel://enroll?t=" + token + "&s=http://evil.example") == null, "");
        report("s= with user info is refused",
            EnrollmentLink.Parse("bravovel://enroll?t=" + token + "&s=https://a:b@evil.example") == null, "");
        report("s= http loopback is allowed (local console)",
            EnrollmentLink.Parse("bravovel://enroll?t=" + token + "&s=http://127.0.0.1:5178")
                ?.Server == "http://127.0.0.1:5178", "");

        // The https forms, and a bare token.
        report("https://bravovel.site/enroll#t= parses",
            EnrollmentLink.Parse("https://bravovel.site/enroll#t=" + token)?.CompanyId == TestCompanyId, "");
        report("https://www.bravovel.site/enroll?t= parses",
            EnrollmentLink.Parse("https://www.bravovel.site/enroll/?t=" + token)?.CompanyId == TestCompanyId, "");
        report("Bare token parses", EnrollmentLink.Parse(token)?.CompanyId == TestCompanyId, "");

        // Everything that is not an enrollment link at all.
        string[] rejected =
        [
            "https://evil.example/enroll#t=" + token,
            "http://bravovel.site/enroll#t=" + token,        // https only
            "https://bravovel.site/other#t=" + token,        // wrong path
            "bravovel://link?t=" + token,                    // wrong host
            "bravovel://enroll?token=" + token,              // wrong parameter
            "bravovel://enroll",                             // no token at all
            "ftp://bravovel.site/enroll#t=" + token,
            "bravovel://enroll?t=" + token.Replace("VG-7K2M", "VG-7K2U"), // altered company id
            "bravovel://enroll?t=" + token + "x",                       // trailing junk
            "bravovel://enroll?t=" + "vge2" + token[4..],               // wrong version tag
            "bravovel://enroll?t=" + token.Replace("." + ToBase36(exp) + ".", "." + ToBase36(exp).ToUpperInvariant() + "."),
            "bravovel://enroll?t=" + new string('a', 3000),             // far too long
            "", "   ", TestCompanyId,                                    // no scheme — not a URL
        ];
        // Names longer than 70 characters are cut and given an ellipsis; the 3000-character entry
        // is one that gets cut this way.
        foreach (var r in rejected)
            report("Rejected: " + (r.Length > 70 ? r[..70] + "…" : r),
                EnrollmentLink.Parse(r) == null, "");
        // ParseToken is given the token alone with a null second argument; its expiry is one
        // minute in the past, so IsExpired must be true now.
        report("Expired token is recognised as expired",
            EnrollmentLink.ParseToken(
                "vge1." + TestCompanyId + "." + ToBase36(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()) + ".0.AbCdEfGhIjKlMnOpQrSt_-", null)
                ?.IsExpired(DateTimeOffset.UtcNow) == true, "");
        report("Valid token is not expired", link?.IsExpired(DateTimeOffset.UtcNow) == false, "");
        report("IsUriArg: bravovel: URL yes, other args no",
            EnrollmentLink.IsUriArg("bravovel://enroll?t=x")
            && EnrollmentLink.IsUriArg("\"BRAVOVEL://enroll\"")
            && !EnrollmentLink.IsUriArg("--silent") && !EnrollmentLink.IsUriArg(null), "");
        // The executable path is quoted so that spaces in it survive, and the link follows
        // --enroll as one quoted argument.
        report("Protocol handler command passes the URL as one quoted argument after --enroll",
            EnrollmentLink.HandlerCommand(@"C:\Users\x\AppData\Local\Programs\BravoVel\BravoVel.exe")
            == "\"C:\\Users\\x\\AppData\\Local\\Programs\\BravoVel\\BravoVel.exe\" --enroll \"%1\"", "");

        // Filesystem handshake: a second instance hands the link over and goes.
        string dir = Path.Combine(Path.GetTempPath(), "vg-enroll-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            string pending = Path.Combine(dir, "enroll-request.json");
            report("Pending request written",
                link != null && EnrollmentLink.WritePending(link, pending) && File.Exists(pending), "");
            // TakePending must return the link and delete the file, so the second call right after
            // it finds nothing and gives null.
            var taken = EnrollmentLink.TakePending(pending);
            report("Pending request read back once and deleted",
                taken?.Token == token && !File.Exists(pending)
                && EnrollmentLink.TakePending(pending) == null, "");
            // A request older than its freshness window is dropped without being handled.
            EnrollmentLink.WritePending(link!, pending);
            // The file was just written, so passing a clock eleven minutes ahead makes it look
            // stale; it must be dropped and also deleted.
            report("Pending request older than 10 minutes is dropped",
                EnrollmentLink.TakePending(pending, DateTimeOffset.UtcNow.AddMinutes(11)) == null
                && !File.Exists(pending), "");
            // Overwrites the pending file with text that is not valid JSON, so TakePending must
            // return null rather than throw.
            File.WriteAllText(pending, "{not json");
            report("Corrupt pending file is ignored",
                EnrollmentLink.TakePending(pending) == null, "");

            // The token reaches the server exactly once, with the join, and is never stored.
            var handler = new StubHandler();
            using var client = new HttpClient(handler);
            // Every request through this client is answered by StubHandler whatever its host;
            // Server is set only so that the link has an origin to address.
            var company = new CompanyLink(Path.Combine(dir, "company.json"), client);
            company.State.Server = "https://enroll.test";
            // A success body whose company id equals TestCompanyId, so that State.Id can be
            // compared after linking.
            handler.Reply = (200, "{\"ok\":true,\"company\":{\"id\":\"VG-7K2M-Q9XD-4HTP\",\"name\":\"Rollout Ltd\",\"plan\":\"team\",\"status\":\"active\"},\"settings\":{},\"settingsUpdatedAt\":1760000000000,\"override\":null,\"syncHours\":6,\"enrollment\":{\"ok\":true}}");

            // Run is synchronous, so each async call is blocked on with GetAwaiter().GetResult().
            var result = company.LinkAsync(TestCompanyId, token: token).GetAwaiter().GetResult();
            // Null if no request was sent, which fails the check and reports "no request" as its
            // detail.
            var body = handler.Bodies.LastOrDefault();
            report("LinkAsync with an enrollment link sends enrollToken and links",
                result.Ok && body?["enrollToken"]?.GetValue<string>() == token
                && company.State.Id == TestCompanyId,
                body?.ToJsonString() ?? "no request");
            // Reads the company.json written by the successful link; if it was not written, the
            // read throws and the catch reports it.
            report("The token is not stored in company.json",
                !File.ReadAllText(Path.Combine(dir, "company.json")).Contains(token), "");

            // A later sync must not resend it.
            handler.Reply = (200, handler.Reply.text);
            // Reply stays a success. If the sync sent nothing, Bodies.Last() would still be the
            // link request, which holds the token, and the check would fail.
            company.SyncAsync().GetAwaiter().GetResult();
            report("A later sync does not send the token again",
                handler.Bodies.Last()["enrollToken"] == null, "");

            // Server verdicts come back as their error codes.
            handler.Reply = (403, "{\"ok\":false,\"error\":\"enrollment_expired\"}");
            // A different company id with a 403 reply; the error string from the JSON body must
            // come back unchanged in the result.
            var expiredReply = company.LinkAsync("VG-AAAA-BBBB-CCCC", token: token).GetAwaiter().GetResult();
            report("Server enrollment_expired comes back as that error code",
                !expiredReply.Ok && expiredReply.Error == "enrollment_expired", expiredReply.Error ?? "");
            handler.Reply = (403, "{\"ok\":false,\"error\":\"enrollment_revoked\"}");
            report("Server enrollment_revoked comes back as that error code",
                company.LinkAsync("VG-AAAA-BBBB-CCCC", token: token).GetAwaiter().GetResult().Error
                == "enrollment_revoked", "");
            // After two refused links, the state must still hold the id from the first, successful
            // link.
            report("Failed enrollment keeps the existing link",
                company.State.Id == TestCompanyId, "");
            // Reached only when no earlier step threw.
            NetworkGuard.DisallowHost("enroll.test");
        }
        catch (Exception ex) { report("Enrollment self-test", false, ex.ToString()); }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Lowercase digits, most significant first. For example 100 gives 100 % 36 = 28, which is 's',
    /// then 2, so the result is "2s". The do-while makes 0 give "0". The uppercased-expiry
    /// rejection relies on this output being lowercase.
    /// </summary>
    private static string ToBase36(long v)
    {
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var s = new StringBuilder();
        do { s.Insert(0, digits[(int)(v % 36)]); v /= 36; } while (v > 0);
        return s.ToString();
    }

    // Stands in for the server: records every request body and answers with Reply.
    private sealed class StubHandler : HttpMessageHandler
    {
        /// <summary>
        /// Until a check sets it, each request gets a 404 with an empty JSON object.
        /// </summary>
        public (int status, string text) Reply = (404, "{}");
        /// <summary>
        /// Bodies are kept in send order, so Last() is always the most recent request.
        /// </summary>
        public List<JsonObject> Bodies { get; } = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request without content is recorded as an empty object.
            var text = request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(ct);
            // A body that parses to something other than a JSON object is also stored as an empty
            // object, so indexing into Bodies never meets a non-object.
            Bodies.Add((JsonNode.Parse(text) as JsonObject) ?? new JsonObject());
            // The integer status is cast straight to HttpStatusCode, so 403 and 200 give the
            // matching response codes.
            return new HttpResponseMessage((System.Net.HttpStatusCode)Reply.status)
            { Content = new StringContent(Reply.text, Encoding.UTF8, "application/json") };
        }
    }
}
