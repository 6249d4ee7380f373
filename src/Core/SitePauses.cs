using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>
/// One paused website ("example.com") or app ("app:slack"). Until is the end in Unix ms, -1 until
/// the next restart, 0 for a tombstone (resumed). The JSON names are shared with the extension.
/// </summary>
public sealed class SitePauseEntry
{
    [JsonPropertyName("until")] public long Until { get; set; }
    /// <summary>15m, 1h, 3h, tomorrow or restart.</summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "";
    /// <summary>Security warnings are paused too.</summary>
    [JsonPropertyName("security")] public bool Security { get; set; }
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    /// <summary>desktop or browser.</summary>
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("bootAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BootAt { get; set; }
}

/// <summary>What the company allows: pausing at all, a longest pause, and forced redaction.</summary>
public sealed record SitePausePolicy(bool AllowSitePause, int? MaxSitePauseMinutes, bool ForceRedaction)
{
    public static readonly SitePausePolicy Default = new(true, null, false);

    /// <summary>The admin overrides on top: DisableOverride forbids pausing, ForceRedaction is never paused.</summary>
    public static SitePausePolicy WithOverrides(SitePausePolicy p, bool forceRedaction, bool disableOverride)
    {
        if (disableOverride) p = p with { AllowSitePause = false };
        if (forceRedaction) p = p with { ForceRedaction = true };
        return p;
    }
}

/// <summary>
/// "Pause warnings on this site / app" for a while. The desktop keeps its pauses in the settings;
/// website pauses are shared with the extension through site-pauses.json (newest change wins).
/// </summary>
public static class SitePauses
{
    public static readonly IReadOnlyList<string> Modes = ["15m", "1h", "3h", "tomorrow", "restart"];

    /// <summary>How long a resume (tombstone) is kept so it reaches the other side.</summary>
    private const long TombstoneKeepMs = 7 * 86_400_000L;
    /// <summary>Two readings of the boot time within this drift are the same boot.</summary>
    private const long BootSlackMs = 120_000;

    public static long ToMs(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    /// <summary>The end of a pause made now: Unix ms, -1 until restart, null for an unknown mode.</summary>
    public static long? UntilFor(string mode, DateTime now) => mode switch
    {
        "15m" => ToMs(now) + 900_000,
        "1h" => ToMs(now) + 3_600_000,
        "3h" => ToMs(now) + 10_800_000,
        "tomorrow" => ToMs(NextSixAm(now)),
        "restart" => -1,
        _ => null,
    };

    /// <summary>06:00 today when it is earlier than that, else 06:00 the next day.</summary>
    public static DateTime NextSixAm(DateTime now)
    {
        var six = now.Date.AddHours(6);
        return now < six ? six : six.AddDays(1);
    }

    /// <summary>The modes the policy allows now; under a cap, only those that end within it.</summary>
    public static IReadOnlyList<string> OfferedModes(SitePausePolicy p, DateTime now)
    {
        if (!p.AllowSitePause || p.ForceRedaction) return [];
        if (p.MaxSitePauseMinutes is not { } cap) return Modes;
        return Modes.Where(m => m != "restart" && UntilFor(m, now) - ToMs(now) <= cap * 60_000L).ToList();
    }

    public static SitePauseEntry? Create(string mode, bool security, DateTime now, SitePausePolicy p, string source)
    {
        if (!OfferedModes(p, now).Contains(mode) || UntilFor(mode, now) is not { } until) return null;
        var at = ToMs(now);
        return new SitePauseEntry
        {
            Until = until, Mode = mode, Security = security, At = at, UpdatedAt = at, Source = source,
            BootAt = mode == "restart" ? CurrentBootAt() : null,
        };
    }

    /// <summary>When Windows started, in Unix ms.</summary>
    public static long CurrentBootAt() => SharedIo.NowMs() - Environment.TickCount64;

    /// <summary>The end after the company's cap: a pause received from elsewhere is clamped to At + cap.</summary>
    public static long EffectiveUntil(SitePauseEntry e, SitePausePolicy p)
    {
        if (p.MaxSitePauseMinutes is not { } cap || e.Until == 0) return e.Until;
        var capEnd = e.At + cap * 60_000L;
        return e.Until == -1 ? capEnd : Math.Min(e.Until, capEnd);
    }

    public static bool IsActive(SitePauseEntry e, long now, long boot, SitePausePolicy p)
    {
        if (!p.AllowSitePause || e.Until == 0) return false;
        if (e.Until == -1 && (e.BootAt is not { } b || Math.Abs(b - boot) > BootSlackMs)) return false;
        var until = EffectiveUntil(e, p);
        return until == -1 || now < until;
    }

    /// <summary>Whether the pause silences this warning: security ones only when chosen, forced redaction never.</summary>
    public static bool Covers(SitePauseEntry e, bool security, long now, long boot, SitePausePolicy p) =>
        IsActive(e, now, boot, p) && (security ? e.Security : !p.ForceRedaction);

    /// <summary>A resume: kept for a while so it overrides the pause on the other side.</summary>
    public static SitePauseEntry Tombstone(long now, string source) =>
        new() { Until = 0, Mode = "resume", At = now, UpdatedAt = now, Source = source };

    /// <summary>The exact key, else the closest parent domain on a dot boundary; app keys match exactly.</summary>
    public static (string Key, SitePauseEntry Entry)? Find(IReadOnlyDictionary<string, SitePauseEntry> paused, string target)
    {
        var t = target.Trim().ToLowerInvariant();
        if (paused.TryGetValue(t, out var exact)) return (t, exact);
        if (t.StartsWith("app:", StringComparison.Ordinal)) return null;
        for (int dot = t.IndexOf('.'); dot >= 0; dot = t.IndexOf('.', dot + 1))
            if (paused.TryGetValue(t[(dot + 1)..], out var parent)) return (t[(dot + 1)..], parent);
        return null;
    }

    public static string AppKey(string process) => "app:" + MonitorPolicy.Normalize(process).ToLowerInvariant();

    /// <summary>A lower-case host name with at least one dot.</summary>
    public static bool IsWebsiteKey(string key) =>
        System.Text.RegularExpressions.Regex.IsMatch(key, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$");

    private static bool Stale(SitePauseEntry e, long now, long boot) =>
        e.Until == 0 ? now - e.UpdatedAt > TombstoneKeepMs
        : e.Until == -1 ? e.BootAt is not { } b || Math.Abs(b - boot) > BootSlackMs
        : e.Until <= now;

    /// <summary>Drops expired pauses, restart pauses of an earlier boot and old tombstones; returns how many.</summary>
    public static int Prune(Dictionary<string, SitePauseEntry> d, long now, long boot)
    {
        var gone = d.Where(kv => Stale(kv.Value, now, boot)).Select(kv => kv.Key).ToList();
        foreach (var k in gone) d.Remove(k);
        return gone.Count;
    }

    /// <summary>Takes each incoming entry that is newer than the local one; returns the changed keys.</summary>
    public static List<string> Merge(Dictionary<string, SitePauseEntry> local, IReadOnlyDictionary<string, SitePauseEntry> incoming, bool websitesOnly)
    {
        var now = SharedIo.NowMs();
        var boot = CurrentBootAt();
        var changed = new List<string>();
        foreach (var (key, e) in incoming)
        {
            if (websitesOnly && !IsWebsiteKey(key)) continue;
            if (Stale(e, now, boot)) continue;
            if (local.TryGetValue(key, out var mine) && mine.UpdatedAt >= e.UpdatedAt) continue;
            local[key] = Copy(e);
            changed.Add(key);
        }
        return changed;
    }

    /// <summary>The company's longest pause in minutes, if it is 1..10080 (a week).</summary>
    public static int? CleanCap(long minutes) => minutes is >= 1 and <= 10080 ? (int)minutes : null;

    internal static SitePauseEntry Copy(SitePauseEntry e) => new()
    {
        Until = e.Until, Mode = e.Mode, Security = e.Security, At = e.At, UpdatedAt = e.UpdatedAt, Source = e.Source, BootAt = e.BootAt,
    };
}
