using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Company policy: settings an organization enforces over the signed-in user's
/// own settings.
/// </summary>
public sealed class CompanyPolicy
{
    public string? CompanyName { get; init; }
    // Defaults true: imposing a policy must always lock (fail-safe), EXCEPT when an
    // admin explicitly wrote "lockSettings": false — then that choice is honored.
    public bool LockSettings { get; init; } = true;
    public bool ForceRedaction { get; init; }
    public bool DisableOverride { get; init; }
    public bool AlwaysOn { get; init; }
    public string? AdminMessage { get; init; }
    public string? MinimumSeverity { get; init; }
    public string[]? EnabledPacks { get; init; }
    public string[]? DisabledCategories { get; init; }
    public string[]? DisabledDetectors { get; init; }
    public List<CustomRule>? CustomRules { get; init; }
    public string[]? ConfidentialTerms { get; init; }
    public string[]? Allowlist { get; init; }
    public bool? OfflineMode { get; init; }
    public string[]? MonitoredApps { get; init; }
    public bool? ProtectEveryApp { get; init; }
    public bool? ImageScan { get; init; }
    /// Local AI detection posture (off / optional / on).
    public string? AiDetection { get; init; }
    /// The classifier's confidence threshold (0.3–0.99). Null/absent = the build's default.
    public double? AiThreshold { get; init; }
    /// Sensitivity-label names the host should treat as protected.
    public string[]? ProtectedLabels { get; init; }
    /// Removable-storage (USB) control posture.
    public string? UsbMode { get; init; }
    /// True = let the org do aggregate stats; defaults to true.
    public bool ShareStats { get; init; } = true;
    /// Printing control posture.
    public string? PrintMode { get; init; }
    /// Apps listed for the printing control.
    public string[]? PrintBlockedApps { get; init; }
    /// True = an override must carry a note (who + why); applies when overrides are allowed.
    public bool RequireOverrideReason { get; init; }
    /// False = the site-snooze (“pause on this site”) escape hatch is off; defaults true.
    public bool AllowSitePause { get; init; } = true;
    /// The upper bound (minutes) on a site pause; null when absent or not a whole number.
    public int? MaxSitePauseMinutes { get; init; }
    /// Child-safe Mode posture.
    public string? AgeProtection { get; init; }

    /// A view of this policy that keeps only the company name, always-on, stats
    /// sharing and age protection, with settings unlocked.
    public CompanyPolicy UnlockedView() => new()
    {
        CompanyName = CompanyName, LockSettings = false,
        AlwaysOn = AlwaysOn, ShareStats = ShareStats, AgeProtection = AgeProtection,
    };

    /// Applies this policy over the user's settings, returning (merged,
    /// appliedKeys). Unset fields leave that setting alone.
    public (AppSettings merged, List<string> appliedKeys) ApplyValues(AppSettings current)
    {
        // The work is done on a clone so that current stays unchanged for the diff at the end.
        var merged = current.Clone();
        if (MinimumSeverity != null) merged.MinSeverity = MinimumSeverity;
        if (DisabledCategories != null)
        {
            // Mutate the dictionary in place.
            foreach (var k in merged.Categories.Keys.ToList()) merged.Categories[k] = true;
            foreach (var c in DisabledCategories) merged.Categories[c] = false;
        }
        if (DisabledDetectors != null)
            merged.DisabledDetectors = DisabledDetectors.ToList();
        if (CustomRules != null)
            merged.CustomRules = CustomRules.Select(r => new CustomRule
            {
                Id = r.Id, Name = r.Name, Pattern = r.Pattern, Severity = r.Severity,
                Mask = r.Mask, CaseSensitive = r.CaseSensitive,
            }).ToList();
        if (ConfidentialTerms != null)
            merged.ConfidentialTerms = ConfidentialTerms.ToList();
        if (Allowlist != null) merged.Allowlist = Allowlist.ToList();
        if (ProtectEveryApp != null) merged.ProtectEveryApp = ProtectEveryApp.Value;
        if (ImageScan != null) merged.ImageScan = ImageScan.Value;
        if (OfflineMode != null) merged.OfflineMode = OfflineMode.Value;
        // Unlike the other lists, an empty monitoredApps array leaves the user's own list in
        // place.
        if (MonitoredApps is { Length: > 0 })
            merged.MonitoredApps = MonitoredApps.ToList();

        // Strongest wins: if the org forces redaction, the snippet must be ON — a
        // remote user must not disable the thing their org told them is mandatory.
        if (AlwaysOn || ForceRedaction) merged.MasterEnabled = true;
        // The applied keys are the settings whose values actually differ. A policy value that
        // matches the user's value is not reported.
        return (merged, SettingsStore.DiffKeys(current, merged));
    }

    /// <summary>
    /// Matching is case-insensitive, so "pattern" and "Pattern" bind to the same rule property.
    /// </summary>
    private static readonly JsonSerializerOptions RuleOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// Reads a policy from its JSON settings object. A missing or wrong-typed
    /// value is left unset and the rest still applies; lockSettings, shareStats
    /// and allowSitePause default to true. Malformed custom rules are skipped.
    public static CompanyPolicy Parse(JsonObject? s, string? companyName)
    {
        // A null settings object is read as empty, so every field is left unset and lockSettings,
        // shareStats and allowSitePause fall back to true.
        s ??= new JsonObject();
        // Severity is trimmed and lowercased before it is checked against
        // SharedSettings.Severities, so " High " is accepted as "high".
        var minSeverity = ReadText("minimumSeverity")?.Trim().ToLowerInvariant();
        var ai = ReadText("aiDetection")?.Trim().ToLowerInvariant();
        // The threshold must be a JSON number from 0.3 to 0.99 inclusive. 0.3 is kept, while 0.25
        // or the string "0.5" leave it null.
        var threshold = (s["aiThreshold"] as JsonValue)?.TryGetValue<double>(out var t) == true && t is >= 0.3 and <= 0.99
            ? (double?)t : null;
        // maxSitePauseMinutes must be a whole number before it reaches CleanCap. 15 and 15.0 pass,
        // while 15.5 leaves it null.
        return new CompanyPolicy
        {
            CompanyName = companyName,
            LockSettings = ReadFlag("lockSettings")
                           ?? true,
            ForceRedaction = ReadFlag("forceRedaction") ?? false,
            DisableOverride = ReadFlag("disableOverride") ?? false,
            AlwaysOn = ReadFlag("alwaysOn") ?? false,
            AdminMessage = ReadText("adminMessage"),
            MinimumSeverity = minSeverity is not null
                              && SharedSettings.Severities.Contains(minSeverity)
                ? minSeverity : null,
            EnabledPacks = ReadList("enabledPacks"),
            DisabledCategories = ReadList("disabledCategories"),
            DisabledDetectors = ReadList("disabledDetectors"),
            CustomRules = ReadRules(),
            ConfidentialTerms = ReadList("confidentialTerms"),
            Allowlist = ReadList("allowlist"),
            OfflineMode = ReadFlag("offlineMode"),
            MonitoredApps = ReadList("monitoredApps"),
            ProtectEveryApp = ReadFlag("protectEveryApp"),
            ImageScan = ReadFlag("imageScan"),
            AiDetection = ai is "off" or "optional" or "on" ? ai : null,
            AiThreshold = threshold,
            ProtectedLabels = ReadList("protectedLabels"),
            UsbMode = DeviceControl.IsMode(ReadText("usbMode")) ? ReadText("usbMode")!.Trim().ToLowerInvariant() : null,
            ShareStats = ReadFlag("shareStats") ?? true,
            PrintMode = DeviceControl.IsMode(ReadText("printMode")) ? ReadText("printMode")!.Trim().ToLowerInvariant() : null,
            PrintBlockedApps = ReadList("printBlockedApps"),
            RequireOverrideReason = ReadFlag("requireOverrideReason") ?? false,
            AllowSitePause = ReadFlag("allowSitePause") ?? true,
            MaxSitePauseMinutes = (s["maxSitePauseMinutes"] as JsonValue)?.TryGetValue<double>(out var minutes) == true
                && minutes == Math.Floor(minutes)
                ? SitePauses.CleanCap((long)minutes) : null,
            AgeProtection = AdminPolicy.IsAgeMode(ReadText("ageProtection"))
                ? ReadText("ageProtection")!.Trim().ToLowerInvariant()
                : null,
        };

        string? ReadText(string k)
        {
            // A value of the wrong JSON type counts as absent. For example, the string "true" is
            // not read as text here, and it is not read as a flag below.
            var n = s[k] as JsonValue;
            return n is not null && n.TryGetValue<string>(out var v) ? v : null;
        }

        bool? ReadFlag(string k)
        {
            var n = s[k] as JsonValue;
            return n is not null && n.TryGetValue<bool>(out var v) ? v : null;
        }

        string[]? ReadList(string k)
        {
            if (s[k] is not JsonArray arr) return null;
            // Non-string entries are dropped and each entry is trimmed. Blank entries are removed,
            // and duplicates that differ only in case keep the first spelling, so ["Slack", "
            // slack ", ""] becomes ["Slack"].
            return arr.Select(n => (n as JsonValue)?.TryGetValue<string>(out var v) == true ? v.Trim() : null)
                      .Where(t => !string.IsNullOrEmpty(t))
                      .Select(t => t!)
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .ToArray();
        }

        List<CustomRule>? ReadRules()
        {
            if (s["customRules"] is not JsonArray arr) return null;
            var list = new List<CustomRule>();
            foreach (var node in arr)
            {
                // Entries in customRules that are not objects are skipped without failing the
                // rest.
                if (node is not JsonObject o) continue;
                try
                {
                    // A failed deserialization, such as a wrong-typed field, drops only that rule.
                    var raw = o.Deserialize<CustomRule>(RuleOpts);
                    if (raw != null && !string.IsNullOrEmpty(raw.Pattern))
                        list.Add(new CustomRule
                        {
                            Id = raw.Id ?? "",
                            Name = raw.Name ?? "",
                            Pattern = raw.Pattern,
                            Severity = string.IsNullOrEmpty(raw.Severity) ? "high" : raw.Severity,
                            Mask = string.IsNullOrEmpty(raw.Mask) ? null : raw.Mask,
                            CaseSensitive = raw.CaseSensitive,
                        });
                }
                catch { /* skip malformed custom rule */ }
            }
            // If customRules is an array, the result is a list even when nothing in it survived.
            // An empty list still replaces the user's rules in ApplyValues.
            return list;
        }
    }
}
