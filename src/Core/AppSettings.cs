using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>A user-defined detector: a regular expression with a name and a severity.</summary>
public sealed class CustomRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    /// <summary>low, medium, high or critical.</summary>
    public string Severity { get; set; } = "high";
    /// <summary>Null or empty means a full mask.</summary>
    public string? Mask { get; set; }
    public bool CaseSensitive { get; set; }
}

/// <summary>
/// Everything the user can set, stored in settings.json. Every writable property is listed in
/// SelfTestUx.SettingsWithUi or SettingsWithoutUi; other members are read-only or methods.
/// Loading fills the collections in place, so they keep their case-insensitive comparers.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public sealed class AppSettings
{
    public bool MasterEnabled { get; set; } = true;
    public bool OfflineMode { get; set; }
    /// <summary>Category id → on; a missing key is on.</summary>
    public Dictionary<string, bool> Categories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Pack id → on; a missing key is on.</summary>
    public Dictionary<string, bool> Packs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>low, medium, high or critical.</summary>
    public string MinSeverity { get; set; } = "medium";
    public List<string> MonitoredApps { get; set; } = [];
    public bool ScanOnEnter { get; set; } = true;
    public bool ClipboardGuard { get; set; } = true;
    public bool ImageScan { get; set; }
    public bool ProtectEveryApp { get; set; }
    public List<string> ProtectEveryAppExclusions { get; set; } = [];
    public bool CoverBrowsersWithoutExtension { get; set; } = true;
    /// <summary>App → "chat" or "document".</summary>
    public Dictionary<string, string> EnterModes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>App → strict, relaxed or off.</summary>
    public Dictionary<string, string> AppStrictness { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ConfidentialTerms { get; set; } = [];
    public List<string> ProtectedLabels { get; set; } = [];
    /// <summary>off, monitor, warn or block; null when never set.</summary>
    public string? UsbMode { get; set; }
    public string? PrintMode { get; set; }
    public List<string> PrintBlockedApps { get; set; } = [];
    public BorderMode BorderMode { get; set; }
    public string BorderColorProtecting { get; set; } = "#22c55e";
    public string BorderColorUnprotected { get; set; } = "#ef4444";
    public string Language { get; set; } = "auto";
    public bool StartWithWindows { get; set; } = true;
    public bool AiEnabled { get; set; }
    public double AiThreshold { get; set; } = AiDetector.DefaultThreshold;
    public bool HibpEnabled { get; set; }
    /// <summary>system, light or dark.</summary>
    public string Theme { get; set; } = "system";
    public bool AlwaysMask { get; set; }
    public bool ShowPill { get; set; }
    public bool ClipSyncEnabled { get; set; }

    public double? PillX { get; set; }
    public double? PillY { get; set; }
    public int? MonitoredAppsDefaultsVersion { get; set; }
    /// <summary>Unix ms of the last sync with the extension's shared settings.</summary>
    public long SharedSyncAt { get; set; }
    /// <summary>The baseline of the three-way merge with the extension.</summary>
    public SharedSettingsModel? SharedBase { get; set; }
    /// <summary>"det:{detector}@{app}" → expiry in Unix ms, or -1 for ever.</summary>
    public Dictionary<string, long> Snoozes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SitePauseEntry> PausedTargets { get; set; } = new(StringComparer.Ordinal);
    public List<string> DisabledDetectors { get; set; } = [];
    public List<string> Allowlist { get; set; } = [];
    public List<CustomRule> CustomRules { get; set; } = [];
    public List<string> AiDisabledTypes { get; set; } = [];
    public DateTime? AiConsentUtc { get; set; }
    public DateTime? HibpConsentUtc { get; set; }
    public bool SetupDone { get; set; }
    public string? SetupStep { get; set; }
    public string? SetupAudience { get; set; }
    public string? SetupIndustry { get; set; }

    [JsonIgnore] public Severity MinSeverityEnum => SeverityExt.Parse(MinSeverity);

    /// <summary>A deep copy, so a change never shows half-applied to readers of the current one.</summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this))!;

    public bool IsPackEnabled(string packId) => !Packs.TryGetValue(packId, out var on) || on;

    /// <summary>The categories that are on, of those given (a missing key is on).</summary>
    public HashSet<string> EnabledCategories(IEnumerable<string> categoryIds) =>
        categoryIds.Where(c => !Categories.TryGetValue(c, out var on) || on).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The packs that are on; a list the policy sets overwrites the user's choice.</summary>
    public HashSet<string> EnabledPacks(IEnumerable<string> packIds, IEnumerable<string>? policyPacks) =>
        (policyPacks?.Any() == true ? policyPacks : packIds.Where(IsPackEnabled)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The least severity that warns in this app: strict flags everything, relaxed only high and
    /// critical, anything else the general level; null when checks are off there.
    /// </summary>
    public Severity? MinSeverityFor(string app) =>
        AppStrictness.FirstOrDefault(kv => MonitorPolicy.Normalize(kv.Key).Equals(MonitorPolicy.Normalize(app), StringComparison.OrdinalIgnoreCase))
            .Value?.Trim().ToLowerInvariant() switch
        {
            "strict" => Severity.Low,
            "relaxed" => Severity.High,
            "off" => null,
            _ => MinSeverityEnum,
        };

    /// <summary>True while the detector is snoozed in this app (or snoozed for ever).</summary>
    public bool IsSnoozed(string detectorId, string app) =>
        Snoozes.TryGetValue($"det:{detectorId}@{MonitorPolicy.Normalize(app)}", out var until)
        && (until == -1 || until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}
