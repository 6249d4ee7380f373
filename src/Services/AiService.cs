using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Decides when the loaded model is wanted and whether it is ready. The regex scan is never blocked
/// by this — if the model is missing, loading, or fails, the regex result is used.
/// </summary>
public sealed class AiService
{
    public AiModel? Model { get; }
    private readonly SettingsStore _settings;
    private readonly AdminPolicy _policy;
    private Task? _warming;

    public AiService(SettingsStore settings, AdminPolicy policy, AiModel? model)
    {
        _settings = settings; _policy = policy; Model = model;
    }

    /// <summary>off (forced off) · on (forced on) · anything else follows the user's setting.</summary>
    public string Mode => _policy.AiDetection;
    /// <summary>
    /// Without a model, AI detection is never wanted, whatever the policy says.
    /// </summary>
    public bool Wanted => Model is not null && Mode switch { "off" => false, "on" => true, _ => _settings.Current.AiEnabled };
    public bool Active => Wanted && Model!.Installed;
    /// <summary>
    /// A threshold set by policy overrides the user's.
    /// </summary>
    public double Threshold => _policy.AiThreshold ?? _settings.Current.AiThreshold;

    /// <summary>Load the session off the UI path, once. First inference would otherwise pay the model-load cost inside a paste.</summary>
    public void Warm()
    {
        // _warming is never reset, so this starts at most one background load per service.
        if (!Active || _warming is not null) return;
        _warming = Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool ok = Model!.Detector is not null;
            OpsLog.Info("ai.loaded", new { ok, ms = sw.ElapsedMilliseconds });
        });
    }

    /// <summary>Augment a regex scan. Failure of any kind returns the regex result unchanged.</summary>
    public DetectionResult Augment(DetectionResult regex, ISet<string> enabledCategories, Severity minSeverity, string app, int budgetMs, string where)
    {
        if (!Active || string.IsNullOrWhiteSpace(regex.OriginalText)) return regex;
        var warm = _warming;
        // A scan that arrives while the model is loading never waits. It starts warming if needed
        // and returns the regex result alone.
        if (warm is null || !warm.IsCompleted) { Warm(); OpsLog.Info("ai.skipped", new { app, match = where, reason = "loading" }); return regex; }
        try
        {
            var det = Model!.Detector;
            // Null here means the model was corrupt or failed to load.
            if (det is null) return regex;
            var text = regex.OriginalText;
            var result = det.Analyze(text, budgetMs);
            var s = _settings.Current;
            var opts = new AiDetector.Options
            {
                Threshold = Threshold,
                DisabledTypes = new HashSet<string>(s.AiDisabledTypes, StringComparer.OrdinalIgnoreCase),
                EnabledCategories = enabledCategories,
                MinSeverity = minSeverity,
                DisabledDetectors = new HashSet<string>(s.DisabledDetectors, StringComparer.OrdinalIgnoreCase),
                Allowlist = s.Allowlist,
            };
            var extra = AiDetector.ToFindings(text, result.Entities, opts, regex.Findings);
            OpsLog.Info("ai.scan", new { app, match = where, chars = text.Length, tokens = result.Tokens, result.Complete, ms = result.Ms, added = extra.Count });
            return AiDetector.Merge(regex, extra);
        }
        catch (Exception e) { OpsLog.Error("ai.scan-error", e); return regex; }
    }

    /// <summary>Silent, verified install of the pinned model when policy forces AI detection on.</summary>
    public async Task AutoInstallAsync()
    {
        // Auto-install runs only when policy forces AI on and the files are not already present.
        if (Model is null || Mode != "on" || Model.Installed) return;
        // Warming right after the download keeps the model-load cost out of the first paste. A
        // null policy URL falls back to the manifest URL.
        try { await Model.DownloadAsync(_policy.AiModelUrl, null); Warm(); }
        catch (Exception e) { OpsLog.Error("ai.auto-install-failed", e); }
    }
}
