using System.Text.Json;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Proof that the browser extension is installed and actively watching prompts.
///
/// The extensions record one entry per browser and profile in a single signed file next to the
/// settings. The desktop app reads that file to show, per browser, whether protection is on and how
/// long ago each browser last checked in.
/// </summary>
public static class Heartbeat
{
    /// <summary>
    /// The extension is alive if it reported within this window.
    /// </summary>
    public static readonly TimeSpan LinkedWindow = TimeSpan.FromSeconds(150);
    public const string FileName = "extension-heartbeats.json";
    public const string LegacyFileName = "extension-heartbeat.json";
    /// <summary>Keep a week so a closed browser's entry still shows *how long ago* it checked in,
    /// without growing the file forever.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(7);
    /// <summary>Every browser extension BravoVel ships. Unknown names are discarded.</summary>
    public static readonly string[] Browsers = ["chrome", "msedge", "brave", "opera", "vivaldi", "firefox"];

    /// <summary>
    /// Opts is also used to serialize the signed text in Canonical, so changing it changes the
    /// signed bytes and existing signatures stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
    private sealed class FileDoc
    {
        [System.Text.Json.Serialization.JsonPropertyName("entries")]
        public SortedDictionary<string, HeartbeatEntry> Entries { get; set; } = new(StringComparer.Ordinal);
        [System.Text.Json.Serialization.JsonPropertyName("sig")]
        public string? Sig { get; set; }
    }

    public static string FilePath => Path.Combine(SettingsStore.Dir, FileName);

    /// <summary>
    /// Map a browser *process* name (what the foreground window and clipboard watcher report) to the
    /// one identity the extensions key their heartbeats on; <c>null</c> for anything that is not one.
    /// </summary>
    public static string? NormalizeBrowser(string? proc)
    {
        if (string.IsNullOrWhiteSpace(proc)) return null;
        // ".exe" is removed case-insensitively before lowering, so " MSEdge.EXE " becomes
        // "msedge".
        var p = proc.Trim().Replace(".exe", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
        return Browsers.Contains(p) ? p : null;
    }

    /// <summary>True when the foreground window is a browser — what the clipboard toast keys off.</summary>
    public static bool IsBrowserProcess(string? proc) => NormalizeBrowser(proc) != null;

    /// <summary>
    /// The exact bytes that get signed. Same sort as <see cref="Record"/>'s write so desktop and
    /// extension agree regardless of dictionary order.
    /// </summary>
    private static string Canonical(SortedDictionary<string, HeartbeatEntry> entries) =>
        "heartbeats|" + JsonSerializer.Serialize(entries, Opts);

    /// <summary>
    /// A missing, blank or malformed file reads as empty with rejected false. Only a signature
    /// check that is neither Valid nor NoKey sets rejected.
    /// </summary>
    private static SortedDictionary<string, HeartbeatEntry> ReadFile(out bool rejected)
    {
        rejected = false;
        try
        {
            var raw = SharedIo.ReadText(FilePath);
            if (string.IsNullOrWhiteSpace(raw)) return new(StringComparer.Ordinal);
            var doc = JsonSerializer.Deserialize<FileDoc>(raw, Opts);
            if (doc?.Entries is null) return new(StringComparer.Ordinal);
            // Copied with an ordinal comparer so Canonical serializes in the same key order the
            // writer signed, whatever comparer deserialization produced.
            var entries = new SortedDictionary<string, HeartbeatEntry>(doc.Entries, StringComparer.Ordinal);
            return SharedIntegrity.Verify(Canonical(entries), doc.Sig, FilePath) switch
            {
                SharedIntegrity.Check.Valid or SharedIntegrity.Check.NoKey => entries,
                _ => RejectedEmpty(out rejected),
            };
        }
        catch { return new(StringComparer.Ordinal); }
    }

    private static SortedDictionary<string, HeartbeatEntry> RejectedEmpty(out bool rejected)
    {
        rejected = true;
        return new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Record one browser's heartbeat, with the whole read-modify-write held under the file's lock,
    /// so per-browser entries written at the same time cannot clobber each other.
    /// </summary>
    public static void Record(HeartbeatEntry e)
    {
        SharedIo.WithLock(FilePath, () =>
        {
            // A rejected or unreadable file reads as empty here, so this write replaces it with
            // only the surviving new entry and a fresh signature.
            var map = ReadFile(out _);
            var now = SharedIo.NowMs();
            // Keys are collected with ToList before removing, because the map cannot change while
            // it is enumerated. KeepFor is 604,800,000 ms.
            foreach (var k in map.Where(kv => now - kv.Value.At > KeepFor.TotalMilliseconds).Select(kv => kv.Key).ToList())
                map.Remove(k);
            // Keyed "browser|profile": a repeat beat from the same profile replaces its entry, and
            // each profile gets its own entry.
            map[e.Browser + "|" + e.Profile] = e;
            // Evicts the oldest At first. Past 24 entries, even the new entry goes if its At is
            // the oldest.
            while (map.Count > MaxEntries)
                map.Remove(map.OrderBy(kv => kv.Value.At).First().Key);
            // Signed after pruning and eviction so the signature covers exactly the map that is
            // written.
            var doc = new FileDoc { Entries = map, Sig = SharedIntegrity.Sign(Canonical(map), FilePath) };
            SharedIo.WriteAtomic(FilePath, JsonSerializer.Serialize(doc, Opts));
            SharedIntegrity.RestrictToCurrentUser(FilePath);
            return 0;
        });
        // Runs after the lock is released so the next ReadAll sees this write rather than a cached
        // list up to 2 seconds old.
        Invalidate();
    }

    private static List<HeartbeatEntry> _cache = new();
    private static DateTime _cacheAt = DateTime.MinValue;
    /// <summary>Entries retained in one file. A real machine has a handful of browsers × profiles; the
    /// cap means a misconfigured one cannot grow the file without limit.</summary>
    public const int MaxEntries = 24;
    private static string? _cacheDir;   // invalidate the cache when the settings directory changes
    private static int _cacheGen;       // bumped by Invalidate
    private static readonly object CacheGate = new();

    /// <summary>
    /// Compatibility writer for callers that still report a single beat; it records one entry through
    /// <see cref="Record"/>.
    /// </summary>
    public static void Write(string version, string browser = "chrome")
        => Record(new HeartbeatEntry { At = SharedIo.NowMs(), Version = version ?? "", Browser = NormalizeBrowser(browser) ?? "chrome", Profile = "default", Enabled = true, Protecting = true, Via = "reported" });

    /// <summary>True when the current feed failed verification (file present, not just missing).</summary>
    public static bool LastRejected { get; private set; }

    /// <summary>
    /// Forget the cached file so the next <see cref="ReadAll"/> re-reads it instead of using the
    /// 2-second cache.
    /// </summary>
    public static void Invalidate()
    {
        lock (CacheGate) { _cacheAt = DateTime.MinValue; _cacheGen++; }
    }

    public static IReadOnlyList<HeartbeatEntry> ReadAll()
    {
        // The cache serves only the same settings directory and lasts under 2 seconds. Changing
        // directory forces a re-read.
        int gen;
        lock (CacheGate) { if (_cacheDir == SettingsStore.Dir && DateTime.UtcNow - _cacheAt < TimeSpan.FromSeconds(2)) return _cache; gen = _cacheGen; }
        // The file is read outside CacheGate so slow disk access never blocks Cached(). Concurrent
        // readers may both read, and the last to finish fills the cache, unless an Invalidate ran
        // since its read began.
        var list = ReadFile(out var rejected).Values.ToList();
        lock (CacheGate) if (gen == _cacheGen) { _cache = list; _cacheAt = DateTime.UtcNow; _cacheDir = SettingsStore.Dir; LastRejected = rejected; }
        return list;
    }

    /// <summary>The shared feed's entries WITHOUT reading the file (empty until a read has run).</summary>
    public static IReadOnlyList<HeartbeatEntry> Cached() { lock (CacheGate) return _cacheDir == SettingsStore.Dir ? _cache : Array.Empty<HeartbeatEntry>(); }

    /// <summary>
    /// The most recent heartbeat across every browser. Kept for the status line's legacy wording; the
    /// badge itself now uses <see cref="CoverageFor"/> so coverage is per browser rather than global.
    /// </summary>
    public static (DateTimeOffset At, string Version)? Read()
    {
        var e = ReadAll().OrderByDescending(e => e.At).FirstOrDefault();
        return e is null ? null : (DateTimeOffset.FromUnixTimeMilliseconds(e.At), e.Version);
    }

    /// <summary>
    /// Fresh means under 150 seconds old and no more than 5 minutes in the future. A beat stamped 6
    /// minutes ahead is not linked, and null is never linked.
    /// </summary>
    public static bool IsLinked(DateTimeOffset? at, DateTimeOffset now)
        => at is { } t && now - t < LinkedWindow && t - now < TimeSpan.FromMinutes(5);

    /// <summary>
    /// Where one browser stands (see <see cref="BrowserCoverage"/>). A browser with no fresh heartbeat is
    /// <i>unknown</i>, so the caller must not punish the user for a window they never opened.
    /// </summary>
    public static BrowserCoverage CoverageFor(IReadOnlyList<HeartbeatEntry> entries, string? browserProcess, DateTimeOffset now, string feature = "promptGuard")
    {
        var browser = NormalizeBrowser(browserProcess);
        if (browser is null) return BrowserCoverage.None;
        // Every profile of this browser with a fresh beat must pass. One profile with protection
        // off makes the whole browser Off.
        var fresh = entries.Where(e => e.Browser == browser && IsLinked(DateTimeOffset.FromUnixTimeMilliseconds(e.At), now)).ToList();
        if (fresh.Count == 0) return BrowserCoverage.None;
        return fresh.All(e => e.Enabled && e.Protecting && e.Feature(feature)) ? BrowserCoverage.Covered : BrowserCoverage.Off;
    }

    /// <summary>The browser (if any) that is covered right now — what the toast should name.</summary>
    public static string? CoveredBrowser(IReadOnlyList<HeartbeatEntry> entries, IEnumerable<string?> processes, DateTimeOffset now, string feature = "promptGuard")
        => processes.Select(NormalizeBrowser).FirstOrDefault(b => b is not null && CoverageFor(entries, b, now, feature) == BrowserCoverage.Covered);

    /// <summary>
    /// True only when the foreground browser is <i>specifically</i> one whose extension is reporting
    /// fresh AND has its clipboard guard on. Same window as the status badge.
    /// </summary>
    public static bool ShouldSkipClipboardToast(IReadOnlyList<HeartbeatEntry> entries, DateTimeOffset now, string? foregroundProcess)
        => CoverageFor(entries, foregroundProcess, now, "clickfixGuard") == BrowserCoverage.Covered;

    public static string DisplayName(string browser) => browser switch
    {
        "chrome" => "Chrome", "msedge" => "Edge", "brave" => "Brave",
        "opera" => "Opera", "vivaldi" => "Vivaldi", "firefox" => "Firefox",
        _ => browser,
    };

    /// <summary>Multi-line status, one per browser, for Support and the Connections tab.</summary>
    public static List<(string Text, bool Lost)> StatusLines(DateTimeOffset now)
    {
        var lines = new List<(string, bool)>();
        // A browser whose entries are all older than the window still gets a line, as stale and
        // lost, until KeepFor prunes it.
        foreach (var g in ReadAll().GroupBy(e => e.Browser).OrderBy(g => g.Key))
        {
            var latest = g.Max(e => e.At);
            var when = Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(latest));
            var name = DisplayName(g.Key);
            // Only this browser's group is passed, so the coverage check sees no other browser's
            // entries.
            lines.Add(CoverageFor(g.ToList(), g.Key, now) switch
            {
                BrowserCoverage.Covered => (Loc.T("link.browserOn", name, when), false),
                BrowserCoverage.Off     => (Loc.T("link.browserOff", name, when), true),
                _                       => (Loc.T("link.browserStale", name, when), true),
            });
        }
        return lines;
    }

    public static string StatusText(DateTimeOffset now)
    {
        // Uses the newest entry across all browsers, so one live browser makes this read as
        // linked.
        var h = Read();
        if (h is { } v && IsLinked(v.At, now)) return Loc.T("link.linked", Ago(now - v.At));
        return h is { } seen ? Loc.T("link.notLinkedSeen", Ago(now - seen.At)) : Loc.T("link.notLinked");
    }

    public static string Ago(TimeSpan d)
    {
        // A future timestamp would give a negative span, and it is shown as just now.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        if (d.TotalSeconds < 60) return Loc.T("link.justNow");
        // Values are truncated, not rounded: 119 seconds shows 1 minute, 47h59m shows 47 hours,
        // and 48 hours shows 2 days.
        if (d.TotalMinutes < 60) return Loc.T("link.minAgo", (int)d.TotalMinutes);
        if (d.TotalHours < 48) return Loc.T("link.hoursAgo", (int)d.TotalHours);
        return Loc.T("link.daysAgo", (int)d.TotalDays);
    }
}
