using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services;

/// <summary>
/// One entry of app-heartbeats.jsonl — the single source of truth of which browser profiles are
/// active. Written directly by the native host (setState) and the desktop synthesis scan(s).
/// </summary>
public sealed class HeartbeatEntry
{
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("protecting")] public bool Protecting { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("browser")] public string Browser { get; set; } = "";
    [JsonPropertyName("profile")] public string Profile { get; set; } = "";
    [JsonPropertyName("protocol")] public int Protocol { get; set; }
    /// <summary>
    /// Only an explicit false disables a feature. Feature() treats a missing key as supported, so
    /// an entry with an empty map reports every feature on.
    /// </summary>
    [JsonPropertyName("features")] public Dictionary<string, bool> Features { get; set; } = new();
    [JsonPropertyName("rulesVersion")] public string RulesVersion { get; set; } = "";
    [JsonPropertyName("via")] public string Via { get; set; } = "";

    /// <summary>Missing feature = supported (single canonical missing≠false rule).</summary>
    public bool Feature(string f) => !Features.TryGetValue(f, out var v) || v;
}
