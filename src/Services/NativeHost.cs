using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BravoVel.Desktop.Interop;

namespace BravoVel.Desktop.Services;

/// <summary>
/// The native-messaging host the browser extension starts (BravoVel.exe chrome-extension://id/, or
/// the Firefox manifest path and add-on id). It reads framed JSON requests from stdin and writes one
/// framed reply per request to stdout, and nothing else, until the browser closes the pipe.
/// </summary>
public static class NativeHost
{
    /// <summary>The protocol this host speaks; hello reports it so version skew is visible.</summary>
    public const int Protocol = 2;

    /// <summary>
    /// The extension origins that may start the host (written into the browser manifest). The code
    /// names no published extension id (AppDiscovery's store links hold placeholders too), so this
    /// is a placeholder in the 32-letter id format until the published ids replace it.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedOrigins =
    [
        "chrome-extension://blcaljlhpodoegcmcaloinoelpkeoimh/",
    ];

    private const string FirefoxAddonId = "bravovel@bravovel.site";
    private const string FirefoxManifestName = "com.obrotia.bravovel.firefox.json";
    /// <summary>Room left in a reply for everything around the events of a pullEvents page.</summary>
    private const int EventsBudget = NativeFraming.MaxOutgoing - 4096;

    private static readonly Regex ProfileRe = new(@"^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex FeatureRe = new(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    private static readonly Lazy<RuleSet?> BundledRules = new(() =>
    {
        try { return Detector.LoadDefault().Rules; }
        catch (Exception ex) { OpsLog.Error("native-host.rulesUnreadable", ex); return null; }
    });

    /// <summary>The shared pauses file syncPauses uses instead of SharedSitePauses.DefaultPath (self-tests).</summary>
    public static string? PausesPathOverride { get; set; }

    /// <summary>The browser that started this host, found once by Run; null when unknown.</summary>
    internal static string? ParentBrowser { get; private set; }

    /// <summary>Chrome and Edge pass the extension origin; Firefox passes its manifest path and the add-on id.</summary>
    public static bool IsHostInvocation(string[] args) => args.Any(a =>
        a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
        || a == FirefoxAddonId
        || a.EndsWith(FirefoxManifestName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Serves requests until stdin closes; returns 0 then, 1 for an origin that may not use the host.
    /// The streams default to the process's stdin and stdout.
    /// </summary>
    public static int Run(string[] args, Stream? input = null, Stream? output = null)
    {
        var origin = args.FirstOrDefault(a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));
        if (origin != null && !AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
        {
            OpsLog.Warn("native-host.refused", new { origin });
            return 1;
        }
        ParentBrowser = FindParentBrowser();
        var stdin = input ?? Console.OpenStandardInput();
        var stdout = output ?? Console.OpenStandardOutput();
        while (NativeFraming.Read(stdin) is { } msg)
        {
            // An empty message is one that was too large to read (NativeFraming drained it).
            var reply = msg.Length == 0 ? Fail("too-large") : Handle(msg);
            if (System.Text.Encoding.UTF8.GetByteCount(reply) > NativeFraming.MaxOutgoing) reply = Fail("reply-too-large");
            NativeFraming.Write(stdout, reply);
        }
        return 0;
    }

    /// <summary>
    /// One request to one reply. Never throws: a malformed request or a failure answers
    /// {"ok":false,"error":…}.
    /// </summary>
    public static string Handle(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject msg) return Fail("bad-request");
            return Str(msg, "type") switch
            {
                "hello" => new JsonObject
                {
                    ["ok"] = true, ["type"] = "hello", ["protocol"] = Protocol, ["version"] = AppInfo.Version,
                    ["rulesVersion"] = BundledRules.Value?.Version is { Length: > 0 } v ? v : "unknown",
                }.ToJsonString(),
                "heartbeat" or "setState" => HandleHeartbeat(msg),
                "pushSettings" => PushSettings(msg),
                "pullSettings" => PullSettings(),
                "pullCompanyLink" => PullCompanyLink(),
                "pushCompanyLink" => PushCompanyLink(msg),
                "syncPauses" => SyncPauses(msg),
                "pullEvents" => PullEvents(msg),
                "pushEvents" => new JsonObject
                {
                    ["ok"] = true,
                    ["added"] = msg["events"] is JsonArray events ? BrowserEventStore.Append(events.OfType<JsonNode>()) : 0,
                }.ToJsonString(),
                _ => Fail("unknown-type"),
            };
        }
        catch (JsonException) { return Fail("bad-request"); }
        catch (Exception ex)
        {
            OpsLog.Error("native-host.failed", ex);
            return Fail("failed");
        }
    }

    /// <summary>
    /// The heartbeat to record: the browser is the host's parent process when known (the extension's
    /// own claim otherwise); an unsafe profile id becomes "default"; a message without the flags
    /// counts as on.
    /// </summary>
    public static HeartbeatEntry HeartbeatFrom(JsonObject msg, string? parentBrowser)
    {
        var fromProcess = Heartbeat.NormalizeBrowser(parentBrowser);
        var profile = Str(msg, "profile");
        var enabled = Bool(msg, "enabled") ?? true;
        var features = new Dictionary<string, bool>();
        if (msg["features"] is JsonObject f)
            foreach (var (key, node) in f)
                if (FeatureRe.IsMatch(key) && node is JsonValue v && v.TryGetValue<bool>(out var on)) features[key] = on;
        return new HeartbeatEntry
        {
            At = SharedIo.NowMs(),
            Browser = fromProcess ?? Heartbeat.NormalizeBrowser(Str(msg, "browser")) ?? "",
            Via = fromProcess != null ? "process" : "reported",
            Profile = profile != null && ProfileRe.IsMatch(profile) ? profile : "default",
            Enabled = enabled,
            Protecting = enabled && (Bool(msg, "protecting") ?? true),
            Features = features,
            Protocol = (int)Math.Clamp(Long(msg, "protocol") ?? 0, 0, int.MaxValue),
            Version = Cap(Str(msg, "version")),
            RulesVersion = Cap(Str(msg, "rulesVersion")),
        };
    }

    private static string HandleHeartbeat(JsonObject msg)
    {
        var entry = HeartbeatFrom(msg, ParentBrowser);
        // A browser that is not one of ours is discarded.
        if (entry.Browser.Length > 0) Heartbeat.Record(entry);
        return new JsonObject { ["ok"] = true, ["app"] = AppStatus.Read() }.ToJsonString();
    }

    /// <summary>The browser's settings change: cleaned, then written if it is newer (and, with ifUpdatedAt, nothing came between).</summary>
    private static string PushSettings(JsonObject msg)
    {
        var dropped = new List<string>();
        var model = msg["settings"]?.Deserialize<SharedSettingsModel>(SharedSettings.Opts) ?? new SharedSettingsModel();
        var clean = SharedSettings.Clean(model, dropped);
        var (written, moved) = SharedSettings.TryWrite(clean, Long(msg, "updatedAt") ?? SharedIo.NowMs(), "browser", Long(msg, "ifUpdatedAt"));
        return new JsonObject
        {
            ["ok"] = true, ["applied"] = written, ["versionMoved"] = moved,
            ["dropped"] = new JsonArray(dropped.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
        }.ToJsonString();
    }

    private static string PullSettings()
    {
        var f = SharedSettings.Read();
        return new JsonObject
        {
            ["ok"] = true,
            ["settings"] = f is null ? null : JsonSerializer.SerializeToNode(f.Settings, SharedSettings.Opts),
            ["updatedAt"] = f?.UpdatedAt, ["source"] = f?.Source, ["rejected"] = SharedSettings.LastRejected,
        }.ToJsonString();
    }

    /// <summary>The shared company link without its signature (the reply never carries one).</summary>
    private static string PullCompanyLink()
    {
        var link = SharedCompanyLink.Read();
        return new JsonObject
        {
            ["ok"] = true,
            ["link"] = link is null ? null : JsonSerializer.SerializeToNode(link),
            ["rejected"] = SharedCompanyLink.LastRejected,
        }.ToJsonString();
    }

    /// <summary>A link or unlink made in the browser, handed to the app through company-link.json.</summary>
    private static string PushCompanyLink(JsonObject msg)
    {
        if (msg["link"]?.Deserialize<SharedCompanyLinkRecord>() is not { } link) return Fail("bad-request");
        link.Source = "browser";
        return new JsonObject { ["ok"] = true, ["applied"] = SharedCompanyLink.TryWrite(link, null) }.ToJsonString();
    }

    /// <summary>Merges the browser's website pauses into the shared file and answers with all of it.</summary>
    private static string SyncPauses(JsonObject msg)
    {
        var entries = new List<KeyValuePair<string, SitePauseEntry>>();
        if (msg["pauses"] is JsonObject pauses)
            foreach (var (key, node) in pauses)
                // A malformed entry is dropped on its own.
                try { if (node?.Deserialize<SitePauseEntry>() is { } e) entries.Add(new(key, e)); } catch (JsonException) { }
        var merged = SharedSitePauses.MergeWrite(entries, "browser", PausesPathOverride ?? SharedSitePauses.DefaultPath);
        return new JsonObject { ["ok"] = true, ["pauses"] = JsonSerializer.SerializeToNode(merged) }.ToJsonString();
    }

    /// <summary>
    /// One page of the desktop history after "since", oldest or (by default) newest first. A run of
    /// events with the same time is never split, so paging on the last "at" reaches every event.
    /// </summary>
    private static string PullEvents(JsonObject msg)
    {
        var since = Long(msg, "since") ?? 0;
        var limit = (int)Math.Clamp(Long(msg, "limit") ?? 100, 1, 500);
        var asc = Str(msg, "order") == "asc";
        var after = new HistoryStore { ReadOnly = true }.Load().Events
            .Select(e => (At: DesktopEventMapper.AtMs(e), Event: e)).Where(x => x.At > since);
        var ordered = (asc ? after.OrderBy(x => x.At).ThenBy(x => x.Event.Seq)
                           : after.OrderByDescending(x => x.At).ThenByDescending(x => x.Event.Seq)).ToList();
        var page = new JsonArray();
        var size = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i >= limit && ordered[i].At != ordered[i - 1].At) break;
            var ev = DesktopEventMapper.ToDesktopEvent(ordered[i].Event, BundledRules.Value);
            size += ev.ToJsonString().Length;
            if (size > EventsBudget)
            {
                // Too big for one reply: end before this time's run, unless the page is that run.
                var keep = i;
                while (keep > 0 && ordered[keep - 1].At == ordered[i].At) keep--;
                while (keep > 0 && page.Count > keep) page.RemoveAt(page.Count - 1);
                break;
            }
            page.Add(ev);
        }
        return new JsonObject
        {
            ["ok"] = true, ["order"] = asc ? "asc" : "desc", ["events"] = page, ["more"] = page.Count < ordered.Count,
        }.ToJsonString();
    }

    private static string Fail(string error) => new JsonObject { ["ok"] = false, ["error"] = error }.ToJsonString();

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    private static long? Long(JsonObject o, string key) =>
        o[key] is JsonValue v ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (long)d : null : null;

    private static string Cap(string? s) => s is null ? "" : s.Length > 64 ? s[..64] : s;

    /// <summary>
    /// The browser among this process's ancestors. Chrome on Windows starts hosts through cmd.exe,
    /// so cmd and conhost are passed over. Null when it cannot be told.
    /// </summary>
    private static string? FindParentBrowser()
    {
        var pid = (uint)Environment.ProcessId;
        for (var hop = 0; hop < 4 && ProcessContext.ParentOf(pid) is { } p; hop++, pid = p.Id)
            if (!p.Name.Equals("cmd", StringComparison.OrdinalIgnoreCase) && !p.Name.Equals("conhost", StringComparison.OrdinalIgnoreCase))
                return Heartbeat.NormalizeBrowser(p.Name);
        return null;
    }
}
