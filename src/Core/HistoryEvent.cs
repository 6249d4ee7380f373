using System.Globalization;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>
/// One row of the history log: metadata only (a masked preview, never a raw match), sealed into
/// the hash chain by HistoryStore.Add. Browser events mirrored from the extension carry Source
/// "browser".
/// </summary>
public sealed class HistoryEvent
{
    private string _windowTitle = "";

    /// <summary>ISO-8601 UTC; set by HistoryStore.Add when empty.</summary>
    public string Ts { get; set; } = "";
    public string App { get; set; } = "";
    /// <summary>Null is stored as "", so a missing title never breaks the chain or truncation.</summary>
    public string WindowTitle { get => _windowTitle; set => _windowTitle = value ?? ""; }
    public string Action { get; set; } = "";
    /// <summary>The severity label, e.g. "High".</summary>
    public string Severity { get; set; } = "";
    public int Count { get; set; }
    public List<string> Categories { get; set; } = [];
    public List<string> DetectorIds { get; set; } = [];
    public string MaskedPreview { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string RulesVersion { get; set; } = "";
    public bool PolicyForceRedaction { get; set; }
    public bool PolicyDisableOverride { get; set; }
    public string? Method { get; set; }
    public string? OverrideReason { get; set; }
    public long Seq { get; set; }
    public string PrevHash { get; set; } = "";
    public string Hash { get; set; } = "";
    /// <summary>Written before the chain existed (a migrated v1 event).</summary>
    public bool Legacy { get; set; }
    /// <summary>The v1 timestamp; null once migrated.</summary>
    [JsonPropertyName("Time")] public DateTime? LegacyTime { get; set; }
    /// <summary>"browser" for events mirrored from the extension, null for desktop ones.</summary>
    public string? Source { get; set; }
    public string? Kind { get; set; }
    public string? Feature { get; set; }

    [JsonIgnore] public bool IsBrowser => Source == "browser";

    [JsonIgnore]
    public DateTime LocalTime =>
        DateTime.TryParse(Ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime() : DateTime.MinValue;
}
