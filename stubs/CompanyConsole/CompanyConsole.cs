// STAND-IN for the company console, the server that links PCs to a company and sets their policy.
// It is not the real console (a server that commands other machines is not rebuilt here): it lets
// the desktop program's CompanyLink run against this machine. It listens on 127.0.0.1 only and
// answers the two calls CompanyLink makes:
//   POST /api/client/policy  link and sync: the company is looked up in a companies file, and its
//                            settings and override password hash come back, or the matching error
//                            (unknown_company, invalid_enrollment, enrollment_revoked,
//                            enrollment_expired, suspended, expired, seat_limit)
//   POST /api/client/report  the aggregate statistics report, which is kept (Reports)
// The companies file is a JSON array; each company:
//   { "id": "VG-XXXX-XXXX-XXXX", "name": "…", "plan": "…", "status": "active|suspended|expired",
//     "endsAt": "2030-01-01T00:00:00Z", "seats": 25, "settings": { … }, "settingsUpdatedAt": 1760000000000,
//     "syncHours": 6, "overridePassword": "…",
//     "enrollments": [ { "token": "vge1.…", "expiresAt": "2030-01-01T00:00:00Z", "revoked": false } ] }
// Run: dotnet run --project stubs/CompanyConsole -- <companies.json> [port=5178]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CompanyConsole;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CompanyConsole <companies.json> [port=5178]");
            return 2;
        }
        int port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 5178;
        using var server = CompanyConsoleServer.Start(port, args[0]);
        server.Log = Console.WriteLine;
        Console.WriteLine("Company console stand-in at " + server.Url + " (Enter stops it)");
        Console.ReadLine();
        return 0;
    }
}

/// <summary>The loopback server: one request at a time, answered from the companies file read at start.</summary>
public sealed class CompanyConsoleServer : IDisposable
{
    /// <summary>The client accepts 100 000 to 10 000 000 PBKDF2 iterations; this is its default.</summary>
    private const int OverrideIterations = 210_000;

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, JsonObject> _companies;
    /// <summary>The override password of each company, hashed once with a salt of its own.</summary>
    private readonly Dictionary<string, JsonObject> _overrides = new();
    /// <summary>Machines linked to each company, counted against its seats.</summary>
    private readonly Dictionary<string, HashSet<string>> _machines = new();
    private readonly List<JsonObject> _reports = new();
    private readonly object _gate = new();

    public string Url { get; }
    public Action<string>? Log { get; set; }

    /// <summary>Every report body received, oldest first.</summary>
    public IReadOnlyList<JsonObject> Reports { get { lock (_gate) return _reports.ToList(); } }

    private CompanyConsoleServer(int port, string companiesFile)
    {
        _companies = (JsonNode.Parse(File.ReadAllText(companiesFile)) as JsonArray ?? throw new InvalidDataException("The companies file must hold a JSON array."))
            .OfType<JsonObject>()
            .ToDictionary(c => Text(c["id"]) ?? throw new InvalidDataException("A company has no id."));
        foreach (var (id, c) in _companies)
        {
            if (Text(c["overridePassword"]) is not { Length: > 0 } password) continue;
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, OverrideIterations, HashAlgorithmName.SHA256, 32);
            _overrides[id] = new JsonObject
            {
                ["salt"] = Convert.ToBase64String(salt),
                ["hash"] = Convert.ToBase64String(hash),
                ["iterations"] = OverrideIterations,
            };
        }
        Url = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(Url + "/");
    }

    public static CompanyConsoleServer Start(int port, string companiesFile)
    {
        var server = new CompanyConsoleServer(port, companiesFile);
        server._listener.Start();
        _ = Task.Run(server.Serve);
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { Answer(ctx); }
            catch (Exception ex) { Log?.Invoke("request failed: " + ex.Message); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        (int Status, JsonObject Body) reply;
        if (ctx.Request.HttpMethod != "POST" || path is not ("/api/client/policy" or "/api/client/report"))
            reply = Fail(404, "not_found");
        else
        {
            JsonObject? request = null;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                request = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            }
            catch (JsonException) { }
            lock (_gate)
                reply = request is null ? Fail(400, "bad_request")
                    : path == "/api/client/policy" ? Policy(request) : Report(request);
            Log?.Invoke("POST " + path + " " + Text(request?["companyId"]) + " -> " + reply.Status + " " + reply.Body.ToJsonString());
        }
        var bytes = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
        ctx.Response.StatusCode = reply.Status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    /// <summary>Link (with or without an enrollment token) and sync.</summary>
    private (int, JsonObject) Policy(JsonObject request)
    {
        string? id = Text(request["companyId"]), machine = Text(request["machineId"]), token = Text(request["enrollToken"]);
        if (id is null || !_companies.TryGetValue(id, out var company)) return Fail(404, "unknown_company");
        if (token is not null)
        {
            // A token is good only for the company whose list holds it.
            var enrollment = (company["enrollments"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e => Text(e["token"]) == token);
            if (enrollment is null) return Fail(403, "invalid_enrollment");
            if (enrollment["revoked"] is JsonValue rv && rv.TryGetValue<bool>(out var revoked) && revoked) return Fail(403, "enrollment_revoked");
            if (!(DateTimeOffset.TryParse(Text(enrollment["expiresAt"]), out var expires) && expires > DateTimeOffset.UtcNow))
                return Fail(403, "enrollment_expired");
        }
        var status = Status(company);
        if (status != "active") return Fail(403, status);
        if (string.IsNullOrEmpty(machine)) return Fail(400, "bad_request");
        var machines = _machines.TryGetValue(id, out var m) ? m : _machines[id] = new HashSet<string>();
        if (!machines.Contains(machine) && company["seats"] is JsonValue sv && sv.TryGetValue<int>(out var seats) && machines.Count >= seats)
            return Fail(403, "seat_limit");
        machines.Add(machine);
        return (200, new JsonObject
        {
            ["ok"] = true,
            ["company"] = new JsonObject
            {
                ["id"] = id,
                ["name"] = company["name"]?.DeepClone(),
                ["plan"] = company["plan"]?.DeepClone(),
                ["status"] = status,
                ["endsAt"] = company["endsAt"]?.DeepClone(),
            },
            ["settings"] = company["settings"]?.DeepClone() ?? new JsonObject(),
            ["settingsUpdatedAt"] = company["settingsUpdatedAt"]?.DeepClone() ?? 0,
            ["override"] = _overrides.TryGetValue(id, out var o) ? o.DeepClone() : null,
            ["syncHours"] = company["syncHours"]?.DeepClone() ?? 6,
        });
    }

    /// <summary>Keeps the report of a machine linked to a company in good standing.</summary>
    private (int, JsonObject) Report(JsonObject request)
    {
        var id = Text(request["companyId"]);
        if (id is null || !_companies.TryGetValue(id, out var company)) return Fail(404, "unknown_company");
        var status = Status(company);
        if (status != "active") return Fail(403, status);
        if (!(_machines.TryGetValue(id, out var machines) && Text(request["machineId"]) is { } machine && machines.Contains(machine)))
            return Fail(403, "not_linked");
        _reports.Add((JsonObject)request.DeepClone());
        return (200, new JsonObject { ["ok"] = true });
    }

    /// <summary>The company's status; an active subscription whose end date has passed is expired.</summary>
    private static string Status(JsonObject company)
    {
        var status = Text(company["status"]) ?? "active";
        return status == "active" && DateTimeOffset.TryParse(Text(company["endsAt"]), out var ends) && ends <= DateTimeOffset.UtcNow
            ? "expired" : status;
    }

    private static (int, JsonObject) Fail(int status, string error) =>
        (status, new JsonObject { ["ok"] = false, ["error"] = error });

    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
