namespace BravoVel.Desktop.Core;

/// <summary>
/// The guided setup's rules: which steps apply for the person's audience and under an
/// administrator's or company's policy, moving between them, and where a closed setup resumes.
/// </summary>
public static class SetupFlow
{
    /// <summary>The steps in flow order (the setup window compares them).</summary>
    public enum Step { Welcome, Startup, Apps, Audience, Company, Industry, Family, Protection, Devices, Extras, Browser, Phone, Look, Done }

    /// <summary>Who the computer is protected for.</summary>
    public enum Audience { Personal, Work, Family }

    /// <summary>
    /// What the setup knows: the audience picked (null until answered) and what policy already
    /// decides.
    /// </summary>
    public sealed record Context(Audience? Audience, bool CompanyManaged, bool AgeManaged, bool SeverityManaged, bool StrictMode,
        bool SettingsLocked, bool AppsManaged, bool DevicesManaged, bool ClipSyncOff)
    {
        /// <summary>An age policy makes it family, a linked company work; otherwise the person's answer.</summary>
        public SetupFlow.Audience EffectiveAudience =>
            AgeManaged ? SetupFlow.Audience.Family : CompanyManaged ? SetupFlow.Audience.Work : Audience ?? SetupFlow.Audience.Personal;

        /// <summary>The context from the effective policy, the company link and the saved audience id.</summary>
        public static Context From(AdminPolicy policy, bool companyLinked, bool clipSyncOff, string? audienceId) => new(
            AudienceOf(audienceId), companyLinked,
            AdminPolicy.IsAgeMode(policy.AgeProtection) && !string.Equals(policy.AgeProtection!.Trim(), "off", StringComparison.OrdinalIgnoreCase),
            policy.MinimumSeverity != null, policy.ForceRedaction, policy.LockSettings, policy.MonitoredApps is { Length: > 0 },
            policy.UsbMode != null && policy.PrintMode != null, clipSyncOff);
    }

    /// <summary>Whether the step is shown: what policy already decides, or the audience rules out, is left out.</summary>
    public static bool Applies(Step step, Context c)
    {
        var audience = c.EffectiveAudience;
        return step switch
        {
            Step.Startup or Step.Extras => !c.SettingsLocked,
            Step.Apps => !c.SettingsLocked && !c.AppsManaged,
            Step.Audience => !c.AgeManaged && !c.CompanyManaged,
            Step.Company => audience == Audience.Work && !c.CompanyManaged,
            Step.Industry => audience == Audience.Work && !c.SeverityManaged && !c.SettingsLocked,
            Step.Family => audience == Audience.Family && !c.AgeManaged,
            Step.Protection => !c.SeverityManaged && !c.StrictMode && !c.SettingsLocked,
            Step.Devices => audience == Audience.Work && !c.DevicesManaged && !c.SettingsLocked,
            Step.Phone => !c.ClipSyncOff,
            _ => true,
        };
    }

    public static IReadOnlyList<Step> Steps(Context c) => Enum.GetValues<Step>().Where(s => Applies(s, c)).ToList();

    /// <summary>The next step that applies; null after Done.</summary>
    public static Step? Next(Step step, Context c) => Steps(c).Where(s => s > step).Select(s => (Step?)s).FirstOrDefault();

    /// <summary>The previous step that applies; null before Welcome.</summary>
    public static Step? Previous(Step step, Context c) => Steps(c).Where(s => s < step).Select(s => (Step?)s).LastOrDefault();

    /// <summary>The saved step, or the next one that applies when it no longer does; Welcome when nothing (known) is saved.</summary>
    public static Step Resume(string? savedId, Context c)
    {
        var saved = Enum.GetValues<Step>().Where(s => Id(s) == savedId).Select(s => (Step?)s).FirstOrDefault();
        if (saved is not { } step) return Step.Welcome;
        return Applies(step, c) ? step : Next(step, c) ?? Step.Done;
    }

    /// <summary>The step's 1-based position among the steps that apply, and their count.</summary>
    public static (int Index, int Count) Progress(Step step, Context c)
    {
        var steps = Steps(c);
        return (steps.Count(s => s <= step), steps.Count);
    }

    public static bool CanSkip(Step step) => step is not (Step.Welcome or Step.Done);

    public static string Id(Step step) => step.ToString().ToLowerInvariant();

    public static string Id(Audience audience) => audience.ToString().ToLowerInvariant();

    public static Audience? AudienceOf(string? id) => Enum.GetValues<Audience>().Where(a => Id(a) == id).Select(a => (Audience?)a).FirstOrDefault();

    /// <summary>On a fresh install, or when a setup was left half-way; never once it is finished.</summary>
    public static bool ShouldAutoStart(bool setupDone, string? savedStep, bool existingInstall) =>
        !setupDone && (savedStep != null || !existingInstall);
}
