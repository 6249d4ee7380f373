/*
 * Turns desktop history events, browser-extension history events, live findings and clipboard
 * threats into one display-ready record for the event-detail view. Each factory resolves category
 * labels and chip colours, detector names, a policy sentence and guidance from the given RuleSet,
 * so the view only reads finished strings and lists. FromHistory sends browser events on to
 * FromBrowser. Only the two history paths fill the tamper-evidence fields, and only FromClipThreat
 * adds to Actions, after construction, because the property is init-only but the list itself can
 * still be changed.
 */
using System.Windows.Media;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>Everything the event-detail view needs, pre-resolved in plain book language. The masked
/// preview is the only content ever shown — the original matched value is never included.</summary>
public sealed class EventDetail
{
    public string Heading { get; init; } = "";
    /// <summary>
    /// Null when the recorded time is DateTime.MinValue; live findings and clipboard threats use
    /// the current time.
    /// </summary>
    public DateTime? Time { get; init; }
    public string App { get; init; } = "";
    public string WindowTitle { get; init; } = "";
    public string ActionTaken { get; init; } = "";
    public Severity Severity { get; init; }
    /// <summary>
    /// Each entry holds the category id, its localized label, its chip colour and the number of
    /// matches in that category.
    /// </summary>
    public List<(string Id, string Label, Color Chip, int Count)> Categories { get; init; } = new();
    public List<(string Id, string Name)> Detectors { get; init; } = new();
    public string MaskedPreview { get; init; } = "";
    /// <summary>
    /// Only FromClipThreat replaces this default label, choosing one per threat kind.
    /// </summary>
    public string PreviewLabel { get; init; } = "Masked preview";
    /// <summary>Pre-captured detector description ("What this warning includes"); a fallback for
    /// loose findings. History details get their rule per event from <see cref="Guidance"/>.</summary>
    public string? DetectorDescription { get; init; }
    public string Policy { get; init; } = "";
    public List<Explanation> Guidance { get; init; } = new();

    // ---- tamper-evidence block (history events only) ----
    public long? Seq { get; init; }
    /// <summary>
    /// FromBrowser stores an empty extension hash as null rather than as an empty string.
    /// </summary>
    public string? Hash { get; init; }
    public string? PrevHash { get; init; }
    public string? Versions { get; init; }
    public string? SourceLabel { get; init; }
    /// <summary>
    /// Set only by FromBrowser, to explain that the desktop integrity check does not cover this
    /// hash.
    /// </summary>
    public string? ChainNote { get; init; }

    /// <summary>
    /// Each entry holds the button text, an optional click handler and whether the button is
    /// accented; an empty list means no buttons.
    /// </summary>
    public List<(string Label, System.Action? OnClick, bool Accent)> Actions { get; init; } = new();

    /// <summary>
    /// If the id is not in the rule set, d stays null: Loc.Category then receives a null label and
    /// the chip falls back to Theme.Muted. A defined category gets its colour through Theme.Hex.
    /// </summary>
    private static (string, string, Color, int) Cat(string id, int count, RuleSet rules)
    {
        rules.Categories.TryGetValue(id, out var d);
        return (id, Loc.Category(id, d?.Label), d != null ? Theme.Hex(d.Color) : Theme.Muted, count);
    }

    /// <summary>
    /// With both flags set, the result is the two phrases joined by "; ". With neither flag set, it
    /// is the single no-policy sentence.
    /// </summary>
    private static string PolicyText(bool forceRedaction, bool disableOverride)
    {
        var parts = new List<string>();
        if (forceRedaction) parts.Add("Redaction enforced by your organization");
        if (disableOverride) parts.Add("\"Send anyway\" disabled by your organization");
        return parts.Count == 0 ? "No organization policy — your own settings applied" : string.Join("; ", parts);
    }

    public static EventDetail FromHistory(HistoryEvent e, RuleSet rules)
    {
        // Browser events are signed in the extension's own chain, so they take a separate path
        // with different labels and fallbacks.
        if (e.IsBrowser) return FromBrowser(e, rules);

        // ActionTaken adds the raw action code in parentheses, after two spaces, whenever the
        // one-argument ActionLabel differs from that code. The label shown comes from the overload
        // that also takes e.Method. Versions gets a legacy marker for migrated events.
        return new EventDetail
        {
            SourceLabel = Loc.T("history.sourceDesktop"),
            Heading = e.App == "clipboard" ? "Clipboard warning" : "Sensitive data event",
            Time = e.LocalTime == DateTime.MinValue ? null : e.LocalTime,
            App = e.App,
            WindowTitle = e.WindowTitle,
            ActionTaken = Explanations.ActionLabel(e.Action, e.Method) + (Explanations.ActionLabel(e.Action) != e.Action ? $"  ({e.Action})" : ""),
            Severity = SeverityExt.Parse(e.Severity),
            Categories = Explanations.CategoryCounts(e, rules).Select(c => Cat(c.Category, c.Count, rules)).ToList(),
            Detectors = e.DetectorIds.Select(d => (d, Explanations.DetectorName(d, rules))).ToList(),
            MaskedPreview = e.MaskedPreview,
            Policy = PolicyText(e.PolicyForceRedaction, e.PolicyDisableOverride),
            Seq = e.Seq,
            Hash = e.Hash,
            PrevHash = e.PrevHash,
            Versions = $"app {e.AppVersion} · rules {e.RulesVersion}" + (e.Legacy ? " · migrated legacy event" : ""),
            Guidance = Explanations.ForEvent(e, rules),
        };
    }

    /// <summary>A browser-extension event from the shared mirror. The extension signs its own chain,
    /// so desktop verification does not apply — the hash shown here is the extension's link,
    /// validated in the extension ("Verify my record").</summary>
    public static EventDetail FromBrowser(HistoryEvent e, RuleSet rules)
    {
        // An empty App becomes "—". The window line joins only the non-empty parts of title, kind
        // and feature with " · ". Missing versions show as "?". Seq is never set here, so it stays
        // null for browser events.
        return new EventDetail
        {
            SourceLabel = Loc.T("history.sourceBrowser"),
            Heading = "Browser extension event",
            Time = e.LocalTime == DateTime.MinValue ? null : e.LocalTime,
            App = string.IsNullOrEmpty(e.App) ? "—" : e.App,
            WindowTitle = string.Join(" · ", new[] { e.WindowTitle, e.Kind, e.Feature }.Where(x => !string.IsNullOrEmpty(x))),
            ActionTaken = Explanations.ActionLabel(e.Action) + (Explanations.ActionLabel(e.Action) != e.Action ? $"  ({e.Action})" : ""),
            Severity = SeverityExt.Parse(e.Severity),
            Categories = Explanations.CategoryCounts(e, rules).Select(c => Cat(c.Category, c.Count, rules)).ToList(),
            Detectors = e.DetectorIds.Select(d => (d, Explanations.DetectorName(d, rules))).ToList(),
            MaskedPreview = e.MaskedPreview,
            Policy = PolicyText(e.PolicyForceRedaction, e.PolicyDisableOverride),
            Hash = string.IsNullOrEmpty(e.Hash) ? null : e.Hash,
            PrevHash = e.PrevHash,
            Versions = $"extension {(string.IsNullOrEmpty(e.AppVersion) ? "?" : e.AppVersion)} · rules {(string.IsNullOrEmpty(e.RulesVersion) ? "?" : e.RulesVersion)}",
            ChainNote = "This hash belongs to the browser extension's own chain; verify it in the extension. The desktop integrity check covers desktop events only.",
            Guidance = Explanations.ForEvent(e, rules),
        };
    }

    /// <summary>A live finding — same layout, rules read from the current rule file (nothing recorded
    /// for a finding yet).</summary>
    public static EventDetail FromFinding(Finding f, RuleSet rules, string appName, string windowTitle, AdminPolicy? policy) => new()
    {
        Heading = "Finding detail",
        Time = DateTime.Now,
        App = appName,
        WindowTitle = windowTitle,
        ActionTaken = "Waiting for your decision",
        Severity = f.Severity,
        Categories = new() { Cat(f.Category, 1, rules) },
        Detectors = new() { (f.DetectorId, RulesI18n.Name(f, null)) },
        MaskedPreview = f.MaskedPreview,
        DetectorDescription = Explanations.DescribeDetector(f.DetectorId, rules),
        Policy = PolicyText(policy?.ForceRedaction ?? false, policy?.DisableOverride ?? false),
        Guidance = new() { Explanations.For(Explanations.KeyForDetector(f.DetectorId, f.Category)) },
    };

    /// <summary>
    /// The result reports that the item was copied but not yet pasted, and shows the caller's
    /// maskedSample as the preview.
    /// </summary>
    public static EventDetail FromClipThreat(ClipThreat t, string maskedSample, string source, string windowTitle,
        RuleSet rules, AdminPolicy? policy, System.Action? onClear)
    {
        // Any kind other than MaliciousCommand or BecFraud, including kinds added later, falls
        // through to the network category and the suspicious-URL detector.
        var (cat, det) = t.Kind switch
        {
            ClipThreatKind.MaliciousCommand => ("secret", "clipboard_malicious_command"),
            ClipThreatKind.BecFraud => ("financial", "bec_payment_fraud"),
            _ => ("network", "clipboard_suspicious_url"),
        };
        // Only MaliciousCommand is rated High; every other kind is rated Medium.
        var d = new EventDetail
        {
            Heading = Loc.T(t.Kind == ClipThreatKind.BecFraud ? "clip.becTitle" : "clip.title"),
            Time = DateTime.Now,
            App = source,
            WindowTitle = windowTitle,
            ActionTaken = "Copied to clipboard — not yet pasted",
            Severity = t.Kind == ClipThreatKind.MaliciousCommand ? Severity.High : Severity.Medium,
            Categories = new() { Cat(cat, 1, rules) },
            Detectors = new() { (det, Explanations.DetectorName(det, rules)) },
            MaskedPreview = maskedSample,
            PreviewLabel = t.Kind switch
            {
                ClipThreatKind.MaliciousCommand => "Copied command (secrets masked)",
                ClipThreatKind.BecFraud => "Matched wording",
                _ => "Flagged link",
            },
            Policy = PolicyText(policy?.ForceRedaction ?? false, policy?.DisableOverride ?? false),
            Guidance = new() { Explanations.ForWarning(t.Kind) },
        };
        // The clear button appears only when the caller supplies a callback, and it is always
        // accented.
        if (onClear != null)
            d.Actions.Add((Loc.T("clip.clear"), onClear, true));
        return d;
    }
}
