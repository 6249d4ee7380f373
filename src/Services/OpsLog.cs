/*
 * Writes diagnostic entries as one JSON line each, reads them back and exports them. Write,
 * ReadRecent and ExportTo all take the same lock, so a rotation cannot happen in the middle of a
 * read or a copy. Write swallows every failure. It raises Written only after a line has been
 * appended.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services;

/// The agent's own diagnostics: one JSON object per line with ts/level/event/data, in ops.log.jsonl
/// under the settings directory. Rotates once at ~2MB (to ops.log.1.jsonl) so local disk is bounded.
public sealed class OpsEntry
{
    [JsonPropertyName("ts")] public string Ts { get; set; } = "";
    [JsonPropertyName("level")] public string Level { get; set; } = "info";
    [JsonPropertyName("event")] public string Event { get; set; } = "";
    [JsonPropertyName("data")] public JsonElement? Data { get; set; }
    [JsonIgnore] public string DataText => Data?.GetRawText() ?? "";
}

public static class OpsLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Relaxed escaping leaves characters such as &lt; &gt; and non-ASCII text unescaped in the
    /// file. WhenWritingNull drops the null extra from Error's anonymous object.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private const long MaxBytes = 2 * 1024 * 1024;

    public static string FilePath => Path.Combine(SettingsStore.Dir, "ops.log.jsonl");
    public static string RotatedPath => Path.Combine(SettingsStore.Dir, "ops.log.1.jsonl");
    public static bool Enabled { get; set; } = true;

    public static void Info(string evt, object? data = null) => Write(evt, data, "info");
    public static void Warn(string evt, object? data = null) => Write(evt, data, "warn");
    /// <summary>
    /// Only the exception's type name and message are recorded, not its stack trace.
    /// </summary>
    public static void Error(string evt, Exception ex, object? extra = null)
        => Write(evt, new { exception = ex.GetType().Name, message = ex.Message, extra }, "error");

    public static void Write(string evt, object? data = null, string level = "info")
    {
        if (!Enabled) return;
        try
        {
            var entry = new Dictionary<string, object?>
            {
                ["ts"] = DateTime.UtcNow.ToString("o"), ["level"] = level, ["event"] = evt,
            };
            // Without data the key is left out, so a parsed entry has Data null and DataText
            // empty.
            if (data is not null) entry["data"] = data;
            var line = JsonSerializer.Serialize(entry, Opts);
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsStore.Dir);
                var fi = new FileInfo(FilePath);
                // The size check runs before appending, so the live file can pass the limit by one
                // line. Example: at 2,097,153 bytes it is copied aside and deleted, and this line
                // starts a new file. Each rotation overwrites the previous backup.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    File.Copy(FilePath, RotatedPath, overwrite: true);
                    File.Delete(FilePath);
                }
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            Written?.Invoke();
        }
        catch { /* diagnostics must never throw into the caller */ }
    }

    public static event Action? Written;

    /// Recent entries newest-first, at most max.
    public static List<OpsEntry> ReadRecent(int max = 2000)
    {
        var result = new List<OpsEntry>();
        try
        {
            string[] all;
            lock (Gate)
            {
                // Lines are read under the lock but parsed after it is released.
                if (!File.Exists(FilePath)) return result;
                all = File.ReadAllLines(FilePath);
            }
            // Walking backwards gives newest-first order. Blank lines are skipped and do not count
            // toward max.
            for (var i = all.Length - 1; i >= 0 && result.Count < max; i--)
            {
                if (string.IsNullOrWhiteSpace(all[i])) continue;
                // A line that fails to parse is kept as a placeholder warn entry and counts toward
                // max.
                try
                {
                    var e = JsonSerializer.Deserialize<OpsEntry>(all[i]);
                    if (e is not null) result.Add(e);
                }
                catch { result.Add(new OpsEntry { Level = "warn", Event = "unparseable-line" }); }
            }
        }
        catch { }
        return result;
    }

    /// Concatenated export: rotated file first, then the live file.
    public static void ExportTo(string dest)
    {
        lock (Gate)
        {
            // Unlike Write, export failures are not caught and reach the caller. An existing dest
            // is overwritten.
            using var outStream = File.Create(dest);
            foreach (var f in new[] { RotatedPath, FilePath })
                if (File.Exists(f))
                {
                    using var inStream = File.OpenRead(f);
                    inStream.CopyTo(outStream);
                }
        }
    }
}
