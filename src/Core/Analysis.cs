/*
 * Holds the findings of one text scan and derives summaries from them: the highest severity, a
 * weighted risk total, groups by category, and a copy with snoozed detectors filtered out.
 */
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

public sealed record Finding(
    string DetectorId,
    string Category,
    string DetectorName,
    Severity Severity,
    int Start,
    int Length,
    string MaskedPreview,
    string Mask)
{
    public double? Score { get; init; }
    public bool Example { get; init; }
}

public sealed class DetectionResult
{
    public string OriginalText { get; init; } = "";
    public IReadOnlyList<Finding> Findings { get; init; } = Array.Empty<Finding>();
    public bool Partial { get; init; }

    /// <summary>Copy with any finding the user snoozed (in the current app) removed.</summary>
    public DetectionResult WithoutSnoozed(AppSettings settings, string app)
        => settings.Snoozes.Count == 0 ? this
            : new DetectionResult { OriginalText = OriginalText, Partial = Partial,
                Findings = Findings.Where(f => !settings.IsSnoozed(f.DetectorId, app)).ToList() };

    public bool HasFindings => Findings.Count > 0;

    /// <summary>
    /// An empty result reports Low instead of throwing, because Max on an empty sequence would
    /// fail.
    /// </summary>
    public Severity MaxSeverity =>
        Findings.Count == 0 ? Severity.Low : Findings.Max(f => f.Severity);

    /// <summary>
    /// Each finding adds its severity's weight, so one Critical and two Medium give 40 + 8 + 8 =
    /// 56. Any severity not listed counts as 2.
    /// </summary>
    public int RiskScore => Findings.Sum(f => f.Severity switch
    {
        Severity.Critical => 40,
        Severity.High => 20,
        Severity.Medium => 8,
        _ => 2
    });

    public IEnumerable<IGrouping<string, Finding>> ByCategory() => Findings.GroupBy(f => f.Category);
}
