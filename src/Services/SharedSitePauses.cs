using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services;

/// <summary>
/// site-pauses.json: the website pauses shared by the app and the extension (through the native
/// host). Each side merges its changes in; the newest change to a key wins.
/// </summary>
public static class SharedSitePauses
{
    private const int MaxEntries = 500;

    public static string DefaultPath => Path.Combine(SettingsStore.Dir, "site-pauses.json");

    /// <summary>The stored pauses; a malformed entry is skipped and any failure reads as empty.</summary>
    public static Dictionary<string, SitePauseEntry> Read(string? path = null)
    {
        var result = new Dictionary<string, SitePauseEntry>(StringComparer.Ordinal);
        try
        {
            if (JsonNode.Parse(SharedIo.ReadText(path ?? DefaultPath) ?? "{}") is not JsonObject o) return result;
            foreach (var (key, node) in o)
                try { if (node?.Deserialize<SitePauseEntry>() is { } e) result[key] = e; } catch { }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Merges website entries from one side (stamped with its source) into the file under its lock,
    /// prunes, keeps the newest 500, writes and returns the result.
    /// </summary>
    public static Dictionary<string, SitePauseEntry> MergeWrite(IEnumerable<KeyValuePair<string, SitePauseEntry>> entries, string source, string? path = null, long? bootAt = null)
    {
        path ??= DefaultPath;
        var boot = bootAt ?? SitePauses.CurrentBootAt();
        return SharedIo.WithLock(path, () =>
        {
            var map = Read(path);
            var incoming = new Dictionary<string, SitePauseEntry>(StringComparer.Ordinal);
            foreach (var (key, entry) in entries)
            {
                if (!SitePauses.IsWebsiteKey(key)) continue;
                var e = SitePauses.Copy(entry);
                e.Source = source;
                if (e.Until == -1 && e.BootAt is null) e.BootAt = boot;
                incoming[key] = e;
            }
            SitePauses.Merge(map, incoming, true);
            SitePauses.Prune(map, SharedIo.NowMs(), boot);
            if (map.Count > MaxEntries)
                map = map.OrderByDescending(kv => kv.Value.UpdatedAt).Take(MaxEntries).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            SharedIo.WriteAtomic(path, JsonSerializer.Serialize(map));
            return map;
        });
    }
}
