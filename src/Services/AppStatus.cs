using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services;

/// <summary>
/// The desktop app publishes its own state — is it on, is it paused, is it linked to a company —
/// in a tiny file next to the settings.
///
/// It is deliberately a *file*, so the state survives the app restarting and can be read even when
/// the app is not running.
///
/// Signed with the shared secret, so a local process cannot simply fake “I am paused”.
/// </summary>
public static class AppStatus
{
    public const string FileName = "app-status.json";
    public static string FilePath => Path.Combine(SettingsStore.Dir, FileName);

    private static string? _last;

    private static string Canonical(JsonObject o) => "app-status|" + o.ToJsonString();

    /// <summary>Publish the app's current state. Called on every status refresh, so cheap — and skips the
    /// disk write entirely when nothing has changed.</summary>
    public static void Write(bool enabled, bool paused, bool companyLinked)
    {
        // The key includes the settings directory, so switching directory rewrites the file even
        // if the flags are unchanged.
        var key = $"{SettingsStore.Dir}|{enabled}|{paused}|{companyLinked}";
        // A deleted file is recreated even when nothing changed.
        if (key == _last && File.Exists(FilePath)) return;
        // Set before writing. The catch clears it so a failed write is retried on the next call.
        _last = key;
        try
        {
            var doc = new JsonObject
            {
                ["at"] = SharedIo.NowMs(),
                ["enabled"] = enabled,
                ["paused"] = paused,
                ["protecting"] = enabled && !paused,
                ["companyLinked"] = companyLinked,
            };
            // Signed before "sig" is added. Read removes "sig" before recomputing, so both sides
            // sign the same properties in the same order.
            doc["sig"] = SharedIntegrity.Sign(Canonical(doc), FilePath);
            SharedIo.WriteAtomic(FilePath, doc.ToJsonString());
            SharedIntegrity.RestrictToCurrentUser(FilePath);
        }
        catch { _last = null; }
    }

    /// <summary>
    /// The published state, or <c>null</c> if it is missing, unreadable, or unsigned for this
    /// settings directory.
    /// </summary>
    public static JsonObject? Read()
    {
        try
        {
            var raw = SharedIo.ReadText(FilePath);
            var doc = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw) as JsonObject;
            if (doc is null) return null;
            // A missing or non-string sig becomes null, and Verify decides the outcome.
            var sig = (doc["sig"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
            doc.Remove("sig");
            return SharedIntegrity.Acceptable(SharedIntegrity.Verify(Canonical(doc), sig, FilePath)) ? doc : null;
        }
        catch { return null; }
    }
}
