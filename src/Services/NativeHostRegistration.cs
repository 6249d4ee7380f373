using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Registers the native-messaging host manifest with Chrome / Edge /
/// Brave / Vivaldi / Chromium so the browser extension can reach us.
///
/// HKCU only — no admin needed, and there's no alternative: Edge and
/// Brave ignore the HKLM NativeMessagingHosts path. Relative paths
/// inside the manifest don't work; must be an absolute path to the
/// exe, hence the startup registration pass rather than a one-time
/// install step that would go stale on update.
///
/// Skipped under dev-data-dir mode so a BRAVOVEL_DIR test harness
/// doesn't clobber the real per-user registration.
/// </summary>
public static class NativeHostRegistration
{
    /// <summary>
    /// Each key's default value names the manifest file, and the last path segment must match the
    /// manifest "name" so the browser can find the host. All five keys point at the same shared
    /// manifest.
    /// </summary>
    public static readonly string[] RegistryKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\com.obrotia.bravovel",
        @"Software\Microsoft\Edge\NativeMessagingHosts\com.obrotia.bravovel",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\com.obrotia.bravovel",
        @"Software\Vivaldi\NativeMessagingHosts\com.obrotia.bravovel",
        @"Software\Chromium\NativeMessagingHosts\com.obrotia.bravovel",
    ];

    /// <summary>
    /// Browsers that get a registration — for the ops-log breadcrumb.
    /// Firefox's HKCU key is separate (FirefoxRegistryKey) and is not
    /// part of <see cref="RegistryKeys"/>.
    /// </summary>
    public static readonly string[] Browsers = ["chrome", "edge", "brave", "vivaldi", "chromium", "firefox"];

    public static string ManifestPath
        => Path.Combine(SettingsStore.Dir, "native-host", "com.obrotia.bravovel.json");

    /// <summary>
    /// Only the exact value "1" skips registration. Any other value of BRAVOVEL_NO_REGISTER is
    /// ignored.
    /// </summary>
    public static bool Skipped
        => SettingsStore.IsDirOverridden
        || Environment.GetEnvironmentVariable("BRAVOVEL_NO_REGISTER") == "1";

    /// <summary>
    /// For a given exePath the output is always the same text, and Register relies on that when it
    /// compares against the file on disk.
    /// </summary>
    public static string BuildManifest(string exePath)
    {
        var manifest = new JsonObject
        {
            ["name"] = "com.obrotia.bravovel",
            ["description"] = "BravoVel local link",
            ["path"] = exePath,
            ["type"] = "stdio",
            ["allowed_origins"] = new JsonArray(
                NativeHost.AllowedOrigins.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
        };
        // Keep these serializer options stable. If the formatting changes, the next startup sees a
        // mismatch and rewrites the file once.
        return manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Firefox uses the same native-messaging launch mechanism as Chrome but
    /// the manifest schema differs: <c>allowed_extensions</c> instead of
    /// <c>allowed_origins</c>. Host name + exe path are shared, so the same
    /// binary accepts whichever browser spawns it first.
    /// </summary>
    public static string BuildFirefoxManifest(string exePath)
    {
        var manifest = new JsonObject
        {
            ["name"] = "com.obrotia.bravovel",
            ["description"] = "BravoVel local link",
            ["path"] = exePath,
            ["type"] = "stdio",
            ["allowed_extensions"] = new JsonArray(
                (JsonNode)JsonValue.Create("bravovel@bravovel.site")!),
        };
        return manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Firefox NativeMessagingHosts key lives at a distinct HKCU path
    /// from the Chromium family, under Mozilla\NativeMessagingHosts.
    /// </summary>
    public const string FirefoxRegistryKey =
        @"Software\Mozilla\NativeMessagingHosts\com.obrotia.bravovel";

    public static string FirefoxManifestPath
        => Path.Combine(SettingsStore.Dir, "native-host", "com.obrotia.bravovel.firefox.json");

    /// <summary>Idempotent: repeated calls leave the files unchanged.</summary>
    public static string Register(string exePath)
    {
        if (Skipped) return "skipped";

        bool changed = false;

        // Chromium family — shared manifest at ManifestPath.
        string manifest = BuildManifest(exePath);
        string manifestPath = ManifestPath;
        // Comparing the full text skips rewriting an identical file, so repeat startups report
        // "unchanged".
        if (SharedIo.ReadText(manifestPath) != manifest)
        {
            // The file is written before the keys are set, so a newly created key never points at
            // a file that is not there yet.
            SharedIo.WriteAtomic(manifestPath, manifest);
            changed = true;
        }
        // The non-short-circuit |= makes SetKey run for every key, even after an earlier one
        // already reported a change.
        foreach (string key in RegistryKeys)
            changed |= SetKey(key, manifestPath);

        // Firefox — separate manifest file (schema differs) + separate
        // registry path under Mozilla\NativeMessagingHosts.
        string ffManifest = BuildFirefoxManifest(exePath);
        string ffPath = FirefoxManifestPath;
        if (SharedIo.ReadText(ffPath) != ffManifest)
        {
            SharedIo.WriteAtomic(ffPath, ffManifest);
            changed = true;
        }
        changed |= SetKey(FirefoxRegistryKey, ffPath);

        return changed ? "registered" : "unchanged";
    }

    private static bool SetKey(string sub, string path)
    {
        // CreateSubKey opens the key if it exists and creates it otherwise. A null result counts
        // as "no change", not as an error.
        using var rk = Registry.CurrentUser.CreateSubKey(sub);
        if (rk is null) return false;
        // Paths that differ only in case count as equal and are not rewritten.
        if (string.Equals(rk.GetValue(null) as string, path, StringComparison.OrdinalIgnoreCase))
            return false;
        // A null name writes the key's default value, which is where the browser reads the
        // manifest path.
        rk.SetValue(null, path);
        return true;
    }

    /// <summary>
    /// Uninstall path — removes every browser key, the Firefox key and
    /// the manifest files; safe to call on its own for a repair flow.
    /// </summary>
    public static void Unregister()
    {
        if (Skipped) return;
        // Passing false means an absent key is not an error. Any other failure is swallowed so the
        // remaining keys still get removed.
        foreach (string key in RegistryKeys.Append(FirefoxRegistryKey))
            try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
        try { if (File.Exists(FirefoxManifestPath)) File.Delete(FirefoxManifestPath); } catch { }
        try
        {
            if (File.Exists(ManifestPath)) File.Delete(ManifestPath);
            // The Firefox manifest in the same folder was deleted above, so the folder can be
            // empty here. It is only removed if nothing else is left in it.
            if (Directory.Exists(Path.GetDirectoryName(ManifestPath)!) &&
                !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(ManifestPath)!).Any())
                Directory.Delete(Path.GetDirectoryName(ManifestPath)!);
        }
        catch { }
    }

    /// <summary>
    /// Called at app startup. Rewrites the manifest if the exe moved (new
    /// install dir after update, or user moved the portable folder) and
    /// heals the registry key entries. Failures logged but non-fatal —
    /// app still works for vault/passkey use without the browser link.
    /// </summary>
    public static void RegisterLogged(string exePath)
    {
        try
        {
            string r = Register(exePath);
            // "skipped" and "registered" are logged. A steady-state startup that changed nothing
            // leaves no entry.
            if (r != "unchanged")
                OpsLog.Info($"native-host.{r}", new { name = "com.obrotia.bravovel", browsers = Browsers });
        }
        catch (Exception ex)
        {
            // Registry and file errors are logged and never rethrown, so startup continues without
            // the browser link.
            OpsLog.Error("native-host.registerFailed", ex);
        }
    }
}
