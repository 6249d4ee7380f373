using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services;

/// <summary>
/// settings.json in the per-user folder. Current is never mutated in place: a change is a Clone
/// passed to Replace, so readers never see half of it.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    /// <summary>Points every per-user file at another folder (self-tests, screenshots, tests).</summary>
    public static string? DirOverride { get; set; }

    /// <summary>DirOverride, else BRAVOVEL_DIR, else %LOCALAPPDATA%\BravoVel. Not created here.</summary>
    public static string Dir => DirOverride
        ?? (Environment.GetEnvironmentVariable("BRAVOVEL_DIR") is { Length: > 0 } env ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoVel"));

    public static bool IsDirOverridden => DirOverride != null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRAVOVEL_DIR"));

    public static string FilePath => Path.Combine(Dir, "settings.json");

    public AppSettings Current { get; private set; } = new();

    public event Action? Changed;

    /// <summary>A missing or corrupt file gives the defaults; never throws.</summary>
    public AppSettings Load()
    {
        AppSettings s;
        try
        {
            s = SharedIo.ReadText(FilePath) is { } json ? JsonSerializer.Deserialize<AppSettings>(json, Opts) ?? new() : new();
        }
        catch (Exception ex)
        {
            OpsLog.Error("settings.unreadable", ex);
            s = new();
        }
        // Expired pauses and those "until restart" from an earlier boot end here.
        SitePauses.Prune(s.PausedTargets, SharedIo.NowMs(), SitePauses.CurrentBootAt());
        Current = s;
        return s;
    }

    /// <summary>Writes the new settings at once (another store may read them right away), then raises Changed.</summary>
    public void Replace(AppSettings next)
    {
        Current = next;
        try { SharedIo.WriteAtomic(FilePath, JsonSerializer.Serialize(next, Opts)); }
        catch (Exception ex) { OpsLog.Error("settings.saveFailed", ex); }
        Changed?.Invoke();
    }

    /// <summary>The names of the writable properties whose values differ, in declaration order.</summary>
    public static List<string> DiffKeys(AppSettings a, AppSettings b)
    {
        var ja = JsonSerializer.SerializeToNode(a, Opts)!.AsObject();
        var jb = JsonSerializer.SerializeToNode(b, Opts)!.AsObject();
        return typeof(AppSettings).GetProperties()
            .Where(p => p.CanWrite && !JsonNode.DeepEquals(ja[p.Name], jb[p.Name]))
            .Select(p => p.Name).ToList();
    }
}
