using System.Globalization;
using System.Text.Json.Nodes;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Shared HistoryEvent→chained-Desktop-row mapper, so the browser
/// native host can emit Desktop action parity FROM HistoryStore — one source of truth, mapped once.
/// </summary>
public static class DesktopEventMapper
{
    /// <summary>Browser-overlay vocabulary: the clipboard guard is a Desktop feature, so it maps
    /// blocked-clipboard→blocked, dismissed-clipboard→warned (else actions miscount as discarded).</summary>
    public static string MapAction(string action) => action switch
    {
        "blocked-clipboard" => "blocked",
        "dismissed-clipboard" => "warned",
        _ => action
    };

    /// <summary>Epoch-ms of a HistoryEvent (invariant parse).</summary>
    public static long AtMs(HistoryEvent e) =>
        DateTime.TryParse(e.Ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeMilliseconds() : 0;

    /// <summary>The shared app-history→chained-Desktop mapping (app history sync and
    /// native-host parity).</summary>
    public static JsonObject ToDesktopEvent(HistoryEvent e, RuleSet? rules)
    {
        // Same category→count object as browser rows; ToHistoryEvent reads back only the keys.
        var cats = new JsonObject();
        // Without rules each distinct category is written as 1, marking presence rather than
        // occurrences.
        if (rules is not null)
            foreach (var (cat, n) in Explanations.CategoryCounts(e, rules))
                cats[cat] = n;                                              // same as browser: category→count
        else
            foreach (var c in e.Categories.Distinct()) cats[c] = 1;         // no rules: mere presence marker

        var preview = e.MaskedPreview ?? "";
        // Same 500-char cap as browser previews: 499 chars plus the ellipsis.
        if (preview.Length > 500) preview = preview[..499] + "…";           // explanation view limit

        // An unparseable Ts yields "at" 0. Severity is lowered, undoing the capitalization
        // ToHistoryEvent applies. "feature" depends only on App equalling "clipboard"; every other
        // app becomes desktopApp.
        return new JsonObject
        {
            ["at"] = AtMs(e),
            ["source"] = "desktop",
            ["kind"] = "desktop",
            ["action"] = MapAction(e.Action),                               // browser-overlay vocabulary
            ["site"] = e.App,                                               // process name (e.g. "qq.exe")
            ["title"] = e.WindowTitle,
            ["severity"] = (e.Severity ?? "").ToLowerInvariant(),
            ["categories"] = cats,
            ["detectors"] = new JsonArray(e.DetectorIds.Select(
                d => (JsonNode?)JsonValue.Create(d)).ToArray()),
            ["count"] = e.Count,
            ["preview"] = preview,                                          // already masked
            ["feature"] = e.App == "clipboard" ? "clipboardGuard" : "desktopApp",
            ["hash"] = e.Hash,
            ["prevHash"] = e.PrevHash,
            ["policy"] = new JsonObject
            {
                ["forceRedaction"] = e.PolicyForceRedaction,
                ["disableOverride"] = e.PolicyDisableOverride,
            }
        };
    }
}
