/*
 * Exercises the setup wizard, policy effects, protection levels, industry presets, app discovery
 * and translations, then optionally the WPF settings and setup windows. Run takes a detector and a
 * check callback of (name, passed, detail), and reports every assertion through that callback
 * rather than throwing. The pure logic checks run first. The window checks run last, are skipped
 * when GITHUB_ACTIONS is "true", and report any exception as one failed check. Windows writes into
 * the loaded SettingsStore while the wizard is walked and resets it with Replace(new
 * AppSettings()) before and after the walk. Every writable AppSettings property must appear in
 * SettingsWithUi or SettingsWithoutUi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BravoVel.Desktop.Services;
using BravoVel.Desktop.UI;

namespace BravoVel.Desktop.Core;

// Tests for the new user experience: the guided setup, the settings, the translations and the admin
// policy made visible.
public static class SelfTestUx
{
    /// <summary>
    /// The third argument of check is a detail string shown with the result. Many checks pass the
    /// actual value there, such as the real step path, so a mismatch is visible without a debugger.
    /// </summary>
    public static void Run(Detector det, Action<string, bool, string> check)
    {
        Console.WriteLine();
        Console.WriteLine("-- guided setup & settings --");

        // Joins step ids with commas so that a whole path is compared as one string and printed as
        // the failure detail.
        string Ids(IEnumerable<SetupFlow.Step> steps) => string.Join(",", steps.Select(SetupFlow.Id));
        // An audience followed by eight flags. All flags are false here, so these four contexts
        // differ only in the chosen audience.
        var personal = new SetupFlow.Context(SetupFlow.Audience.Personal, false, false, false, false, false, false, false, false);
        var work = new SetupFlow.Context(SetupFlow.Audience.Work, false, false, false, false, false, false, false, false);
        var family = new SetupFlow.Context(SetupFlow.Audience.Family, false, false, false, false, false, false, false, false);
        // A null audience stands for the 'who is it for' question not being answered yet.
        var unanswered = new SetupFlow.Context(null, false, false, false, false, false, false, false, false);

        // The personal path has 10 steps: no company, industry, devices or family step.
        check("Setup: personal path", Ids(SetupFlow.Steps(personal)) ==
            "welcome,startup,apps,audience,protection,extras,browser,phone,look,done", Ids(SetupFlow.Steps(personal)));
        // The work path has 13 steps. Company and industry follow audience, and devices follows
        // protection.
        check("Setup: work path adds company, industry, USB & printing", Ids(SetupFlow.Steps(work)) ==
            "welcome,startup,apps,audience,company,industry,protection,devices,extras,browser,phone,look,done", Ids(SetupFlow.Steps(work)));
        check("Setup: family path adds age & PIN, no company / industry / devices", Ids(SetupFlow.Steps(family)) ==
            "welcome,startup,apps,audience,family,protection,extras,browser,phone,look,done", Ids(SetupFlow.Steps(family)));
        // An unanswered audience must produce exactly the personal path, so the wizard shows only
        // the shared steps until the answer is given.
        check("Setup: before the answer, only the common steps", Ids(SetupFlow.Steps(unanswered)) == Ids(SetupFlow.Steps(personal)), "");

        // Next and Previous move along the path for that context and return null past either end.
        // From Audience, work goes to Company, family to Family and personal straight to
        // Protection.
        check("Setup: Next / Previous follow the path", SetupFlow.Next(SetupFlow.Step.Audience, work) == SetupFlow.Step.Company
            && SetupFlow.Next(SetupFlow.Step.Audience, family) == SetupFlow.Step.Family
            && SetupFlow.Next(SetupFlow.Step.Audience, personal) == SetupFlow.Step.Protection
            && SetupFlow.Previous(SetupFlow.Step.Protection, work) == SetupFlow.Step.Industry
            && SetupFlow.Previous(SetupFlow.Step.Protection, family) == SetupFlow.Step.Family
            && SetupFlow.Next(SetupFlow.Step.Done, work) == null && SetupFlow.Previous(SetupFlow.Step.Welcome, work) == null, "");
        // Every step except Welcome and Done is skippable, checked across all enum values. A newly
        // added step is therefore expected to be skippable too.
        check("Setup: Skip everywhere but welcome and done", !SetupFlow.CanSkip(SetupFlow.Step.Welcome)
            && !SetupFlow.CanSkip(SetupFlow.Step.Done)
            && Enum.GetValues<SetupFlow.Step>().Where(s => s is not SetupFlow.Step.Welcome and not SetupFlow.Step.Done).All(SetupFlow.CanSkip), "");

        // Progress is a 1-based (position, total) pair over the applicable steps. Apps is the 3rd
        // of the 10 personal steps, giving (3, 10), and Done is the 13th of 13 work steps.
        check("Setup: progress counts the steps that apply", SetupFlow.Progress(SetupFlow.Step.Apps, personal) is (3, 10)
            && SetupFlow.Progress(SetupFlow.Step.Done, work) is (13, 13), SetupFlow.Progress(SetupFlow.Step.Apps, personal).ToString());

        // An administrator's policy wins over what the person picked on the welcome page.
        var familyByIt = new SetupFlow.Context(SetupFlow.Audience.Personal, false, true, false, false, false, false, false, false);
        // The third flag overrides the Personal choice. The effective audience becomes Family, and
        // both the audience and family steps drop out.
        check("Setup policy: Family protection set by IT → no 'who' question, no age step, family audience",
            familyByIt.EffectiveAudience == SetupFlow.Audience.Family
            && !SetupFlow.Applies(SetupFlow.Step.Audience, familyByIt)
            && !SetupFlow.Applies(SetupFlow.Step.Family, familyByIt), "");

        // A linked company already decides work or family: no 'who' and no company step either. Industry
        // (and with it the local protection level) still is the person's own choice.
        var workByCompany = new SetupFlow.Context(null, true, false, false, false, false, false, false, false);
        // The second flag alone makes the effective audience Work even though no audience was
        // picked.
        check("Setup policy: company already linked → work, no 'who' / company step, industry still asked",
            workByCompany.EffectiveAudience == SetupFlow.Audience.Work
            && !SetupFlow.Applies(SetupFlow.Step.Audience, workByCompany)
            && !SetupFlow.Applies(SetupFlow.Step.Company, workByCompany)
            && SetupFlow.Applies(SetupFlow.Step.Industry, workByCompany)
            && SetupFlow.Applies(SetupFlow.Step.Devices, workByCompany), "");

        // with-copies of the base contexts turn on one policy flag at a time, so each check
        // isolates a single rule.
        var severityByCompany = work with { SeverityManaged = true };
        // A managed minimum severity removes both industry and protection, because industry also
        // sets the severity.
        check("Setup policy: minimum severity set by the company → no industry, no protection level",
            !SetupFlow.Applies(SetupFlow.Step.Industry, severityByCompany) && !SetupFlow.Applies(SetupFlow.Step.Protection, severityByCompany), "");

        var redactionEnforced = personal with { StrictMode = true };
        // StrictMode removes only the protection-level step.
        check("Setup policy: forced redaction → no protection level", !SetupFlow.Applies(SetupFlow.Step.Protection, redactionEnforced), "");

        var settingsLocked = work with { SettingsLocked = true };
        // Compared with the 13-step work path, a lock drops startup, apps, industry, protection,
        // devices and extras, leaving 7 steps.
        check("Setup policy: settings locked → only welcome, who, company, browser, phone, look, done", Ids(SetupFlow.Steps(settingsLocked)) ==
            "welcome,audience,company,browser,phone,look,done", Ids(SetupFlow.Steps(settingsLocked)));

        // Each managed area removes only its own step: apps, devices, or phone when clipboard sync
        // is off.
        check("Setup policy: app list, USB + print modes and phone sync set by policy are skipped",
            !SetupFlow.Applies(SetupFlow.Step.Apps, personal with { AppsManaged = true })
            && !SetupFlow.Applies(SetupFlow.Step.Devices, work with { DevicesManaged = true })
            && !SetupFlow.Applies(SetupFlow.Step.Phone, personal with { ClipSyncOff = true }), "");

        // The same rules read from the underlying AdminPolicy values (registry, checked locally).
        var registry = AdminPolicy.FromValues(null, null, null, new[] { "claude" }, null, null, null, "warn", "monitor", "13-15");
        // The ten positional policy values include an app list, two mode strings and the age band
        // "13-15". The person's "work" answer still yields Family because the age band is managed.
        var fromRegistry = SetupFlow.Context.From(registry, false, false, "work");
        check("Setup policy from registry: age, apps and devices managed", fromRegistry.AgeManaged && fromRegistry.AppsManaged
            && fromRegistry.DevicesManaged && !fromRegistry.CompanyManaged && fromRegistry.EffectiveAudience == SetupFlow.Audience.Family, "");

        // The same rules read from the cloud baseline.
        var company = CompanyPolicy.Parse(new System.Text.Json.Nodes.JsonObject
        {
            ["lockSettings"] = false, ["minimumSeverity"] = "high", ["forceRedaction"] = false
        }, "Northwind");
        // A company policy merged into an empty AdminPolicy. Trace: the linked company removes
        // audience and company, the managed "high" severity removes industry and protection, and
        // clip sync off removes phone, leaving
        // welcome,startup,apps,devices,extras,browser,look,done.
        var fromCompany = SetupFlow.Context.From(AdminPolicy.Merge(new AdminPolicy(), company), true, true, null);
        check("Setup policy from company: work, severity managed, phone off",
            fromCompany.CompanyManaged && fromCompany.SeverityManaged && !fromCompany.SettingsLocked
            && fromCompany.ClipSyncOff && Ids(SetupFlow.Steps(fromCompany)) ==
            "welcome,startup,apps,devices,extras,browser,look,done", Ids(SetupFlow.Steps(fromCompany)));

        // An age band of "off" does not count as managed, so family protection is not forced.
        check("Setup policy: 'off' age band is not managed", !SetupFlow.Context.From(
            AdminPolicy.FromValues(null, null, null, null, null, null, null, null, null, "off"), false, false, null).AgeManaged, "");

        // The setup can be closed and picked up again.
        check("Setup resume: nothing saved → welcome; unknown id → welcome",
            SetupFlow.Resume(null, work) == SetupFlow.Step.Welcome && SetupFlow.Resume("nope", work) == SetupFlow.Step.Welcome, "");
        // A saved id resumes on that step when the step still applies in the given context.
        check("Setup resume: saved step that still applies", SetupFlow.Resume("industry", work) == SetupFlow.Step.Industry
            && SetupFlow.Resume("look", personal) == SetupFlow.Step.Look, "");
        // A saved step that no longer applies resumes at the next applicable one. For example,
        // protection with severity managed skips to devices, because industry is also gone.
        check("Setup resume: saved step that no longer applies → the next one",
            SetupFlow.Resume("industry", personal) == SetupFlow.Step.Protection
            && SetupFlow.Resume("company", workByCompany) == SetupFlow.Step.Industry
            && SetupFlow.Resume("protection", severityByCompany) == SetupFlow.Step.Devices, "");
        // Reading the cases: a finished setup never auto-starts, and a saved step always restarts
        // an unfinished one. With nothing saved, it starts only when the third argument is false.
        check("Setup auto-start: fresh install yes, half-way setup yes, existing install / finished no",
            SetupFlow.ShouldAutoStart(false, null, false) && SetupFlow.ShouldAutoStart(false, "apps", true)
            && !SetupFlow.ShouldAutoStart(false, null, true) && !SetupFlow.ShouldAutoStart(true, "apps", true)
            && !SetupFlow.ShouldAutoStart(true, null, false), "");

        // The mapping runs both ways. "critical" is read as Relaxed, and a null severity falls
        // back to Balanced.
        check("Protection levels ↔ minimum severity",
            ProtectionLevels.Severity(ProtectionLevel.Relaxed) == "high" && ProtectionLevels.Severity(ProtectionLevel.Balanced) == "medium"
            && ProtectionLevels.Severity(ProtectionLevel.Strict) == "low"
            && ProtectionLevels.FromSeverity("critical") == ProtectionLevel.Relaxed && ProtectionLevels.FromSeverity("medium") == ProtectionLevel.Balanced
            && ProtectionLevels.FromSeverity(null) == ProtectionLevel.Balanced, "");

        // The industry step tunes a real settings object.
        var packs = det.Rules.PackIds;
        // Starts at "medium" so that switching to "low" shows up in the returned list of changed
        // property names.
        var healthcare = new AppSettings { MinSeverity = "medium" };
        IReadOnlyList<string> changed = Industry.Of("healthcare").ApplyTo(healthcare, packs);
        // Healthcare enables its own pack and core, disables unrelated packs such as web3, leaves
        // AlwaysMask off, and must report MinSeverity as changed.
        check("Industry healthcare: strict, its packs on, the rest off", healthcare.MinSeverity == "low" && healthcare.IsPackEnabled("healthcare")
            && healthcare.IsPackEnabled("core") && !healthcare.IsPackEnabled("web3") && !healthcare.AlwaysMask && changed.Contains("MinSeverity"), string.Join(",", changed));

        var government = new AppSettings();
        Industry.Of("government").ApplyTo(government, packs);
        // Starts at "low" so that Other visibly resets the level to "medium".
        var other = new AppSettings { MinSeverity = "low" };
        IReadOnlyList<string> untouched = Industry.Of("other").ApplyTo(other, packs);
        // For Other, every detector pack must end up enabled, and MinSeverity must be the only
        // property reported as changed.
        check("Industry government turns Always mask on; Other keeps every pack, balanced", government.AlwaysMask && other.MinSeverity == "medium"
            && packs.All(other.IsPackEnabled) && untouched.SequenceEqual(new[] { "MinSeverity" }), "");
        var industries = Industry.All;
        // The ids must match in this order. Every pack named by any industry must exist among the
        // detector's pack ids.
        check("Industries match the keyboard's table (8, same ids)", string.Join(",", industries.Select(i => i.Id)) ==
            "healthcare,finance,legal,government,education,tech,retail,other" && industries.SelectMany(i => i.Packs).All(packs.Contains), "");

        // Apps BravoVel guards by name when it finds one installed: fakes stand in for the install folders,
        // the Store packages, the App Paths keys and the running process list so the mapping is tested anywhere.
        bool FakePackage(string prefix) => prefix == "OpenAI.ChatGPT-Desktop_";
        // The fakes match one Store package prefix and one running process. The folder predicate
        // matches any path containing "AnthropicClaude", and the last argument stands for App
        // Paths entries.
        bool FakeProcess(string exe) => exe == "Code.exe";
        var detected = AppDiscovery.Detect(p => p.Contains("AnthropicClaude", StringComparison.OrdinalIgnoreCase), FakePackage, FakeProcess,
            new[] { "Cursor.exe", "explorer" });
        // Results come back in catalog order, one per source. "explorer" in the App Paths list
        // must not appear in the result.
        check("App discovery: install folder, Store package, App Paths and running process",
            string.Join(",", detected.Select(a => a.Process)) == "claude,ChatGPT,Code,Cursor", string.Join(",", detected.Select(a => a.Process)));
        // The failure detail lists any catalog process missing from the default monitored apps,
        // compared without regard to case.
        check("App discovery: catalog processes are BravoVel's default monitored apps", AppDiscovery.Catalog.All(a => MonitorPolicy.DefaultMonitoredApps.Contains(a.Process, StringComparer.OrdinalIgnoreCase)),
            string.Join(",", AppDiscovery.Catalog.Where(a => !MonitorPolicy.DefaultMonitoredApps.Contains(a.Process, StringComparer.OrdinalIgnoreCase)).Select(a => a.Process)));

        // Edge and Firefox get their store pages. Any other browser id, here chrome, gets the
        // fixed website address.
        check("Browser extension pages: Edge and Firefox stores, website otherwise", AppDiscovery.ExtensionPage("msedge").Contains("microsoftedge.microsoft.com")
            && AppDiscovery.ExtensionPage("firefox").Contains("addons.mozilla.org") && AppDiscovery.ExtensionPage("chrome") == "https://extension.example/", "");
        // Only the two executables matched by the predicate are reported, as browser ids in this
        // order.
        check("Installed browsers from fake paths", string.Join(",", AppDiscovery.InstalledBrowsers(p => p.EndsWith("msedge.exe") || p.EndsWith("firefox.exe"))) == "msedge,firefox", "");

        // Every setup / settings key translated, with the same placeholders as English.
        List<string> uiKeys = Loc.KeysOf("en").Where(k => Loc.UiPrefixes.Any(k.StartsWith)).ToList();
        // Matches numbered placeholders like {0}. Distinct sorted sets are compared, so "{1} of
        // {0}" and "{0}, {1}, {0}" count as equal, and only a missing or extra number fails.
        var placeholder = new Regex(@"\{\d+\}");
        // English is the reference text, so only the other languages are compared against it.
        foreach (var (code, _) in Loc.Languages.Where(l => l.Item1 != "en"))
        {
            // Blank or missing translations go here. The placeholder check below skips nulls, so a
            // missing key is reported once, not twice.
            List<string> missing = uiKeys.Where(k => string.IsNullOrWhiteSpace(Loc.Raw(code, k))).ToList();
            List<string> broken = uiKeys.Where(k =>
            {
                string t = Loc.Raw(code, k);
                return t is not null && string.Join(",", placeholder.Matches(t).Select(m => m.Value).Distinct().Order())
                    != string.Join(",", placeholder.Matches(Loc.Raw("en", k)).Select(m => m.Value).Distinct().Order());
            }).ToList();
            // At most eight missing and eight broken keys are printed to keep the detail readable.
            check($"Strings ({code}): all {uiKeys.Count} setup / settings keys translated, same placeholders", missing.Count == 0 && broken.Count == 0,
                string.Join(" ", missing.Take(8)) + (broken.Count > 0 ? " args: " + string.Join(" ", broken.Take(8)) : ""));
        }

        // The other panels' texts get the same checks.
        List<string> catalogWide = Loc.KeysOf("en").Where(k => Loc.CompletePrefixes.Any(k.StartsWith)).ToList();
        // Same two checks as above, over the keys under CompletePrefixes rather than the setup and
        // settings prefixes.
        foreach (var (code, _) in Loc.Languages.Where(l => l.Item1 != "en"))
        {
            List<string> untranslated = catalogWide.Where(k => string.IsNullOrWhiteSpace(Loc.Raw(code, k))).ToList();
            List<string> broken = catalogWide.Where(k =>
            {
                string t = Loc.Raw(code, k);
                return t is not null && string.Join(",", placeholder.Matches(t).Select(m => m.Value).Distinct().Order())
                    != string.Join(",", placeholder.Matches(Loc.Raw("en", k)).Select(m => m.Value).Distinct().Order());
            }).ToList();
            check($"Strings ({code}): company, family, Outlook, about, tray, link, sync and settings texts complete ({catalogWide.Count})", untranslated.Count == 0 && broken.Count == 0,
                string.Join(" ", untranslated.Take(10)) + (broken.Count > 0 ? " args: " + string.Join(" ", broken.Take(8)) : ""));
        }

        // TryT yields null for a key with no text. Each setup step needs both a short label and a
        // page title, and each level and theme needs a name and an explanation.
        check("Strings: every setup step, section, level, industry and theme has a label",
            Enum.GetValues<SetupFlow.Step>().All(s => Loc.TryT("setup.step." + SetupFlow.Id(s)) is not null && Loc.TryT("setup." + SetupFlow.Id(s) + ".title") is not null)
            && SettingsWindow.Sections.All(s => Loc.TryT("nav." + s) is not null)
            && Industry.All.All(i => Loc.TryT("industry." + i.Id) is not null)
            && new[] { "relaxed", "balanced", "strict", "critical" }.All(l => Loc.TryT("level." + l) is not null && Loc.TryT("level." + l + "Text") is not null)
            && new[] { "system", "light", "dark" }.All(t => Loc.TryT("theme." + t) is not null && Loc.TryT("theme." + t + "Text") is not null), "");

        // Setting names use the keyboard's own words.
        check("Setting vocabulary matches the keyboard (Mask & send, Mask & edit, Not sensitive, Send anyway, Always mask, Online features, Family protection)",
            Loc.T("setup.welcome.controlText").Contains("Mask & send") && Loc.T("setup.welcome.controlText").Contains("Not sensitive") && Loc.T("setup.welcome.controlText").Contains("Send anyway")
            && Loc.T("setup.protection.alwaysMask") == "Always mask" && Loc.T("s.privacy.online") == "Online features" && Loc.T("family.title") == "Family protection", "");

        // Opening the two windows needs an interactive desktop; on build machines they are skipped and
        // everything above still runs.
        if (Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true")
        {
            // The runner sees a skip line here, not a failed check.
            Console.WriteLine("SKIP  setup / settings windows (no desktop session on the build server)");
            return;
        }

        // Any exception while building or driving the windows becomes one failed check carrying
        // the full exception text, so Run still returns normally.
        try { Windows(det, check); } catch (Exception ex) { check("Setup / settings windows", false, ex.ToString()); }
    }

    /// <summary>
    /// Property names that must each appear as a key in SettingsWindow.Bindings.
    /// </summary>
    public static readonly string[] SettingsWithUi = ["MasterEnabled", "OfflineMode", "Categories", "Packs", "MinSeverity", "MonitoredApps", "ScanOnEnter", "ClipboardGuard", "ImageScan", "ProtectEveryApp", "ProtectEveryAppExclusions", "CoverBrowsersWithoutExtension",
        "EnterModes", "AppStrictness", "ConfidentialTerms", "ProtectedLabels", "UsbMode", "PrintMode", "PrintBlockedApps", "BorderMode", "BorderColorProtecting", "BorderColorUnprotected", "Language",
        "StartWithWindows", "AiEnabled", "AiThreshold", "HibpEnabled", "Theme", "AlwaysMask", "ShowPill", "ClipSyncEnabled"];

    /// <summary>
    /// Writable AppSettings properties that have no control. A new property must be added to one of
    /// these two lists, or the check at 246 fails.
    /// </summary>
    public static readonly string[] SettingsWithoutUi = ["PillX", "PillY", "MonitoredAppsDefaultsVersion", "SharedSyncAt", "SharedBase", "Snoozes", "PausedTargets", "DisabledDetectors", "Allowlist", "CustomRules", "AiDisabledTypes", "AiConsentUtc", "HibpConsentUtc", "SetupDone", "SetupStep", "SetupAudience", "SetupIndustry"];

    /// <summary>
    /// Builds a UiContext over the loaded settings store, checks the settings window's bindings,
    /// search and navigation, then drives the setup wizard through its default button.
    /// </summary>
    private static void Windows(Detector det, Action<string, bool, string> check)
    {
        // The windows are WPF; a throwaway application provides the resources (the real one is not running under
        // the self-test) and is never shut down, so nothing keeps the process alive.
        if (Application.Current is null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        // The real store is loaded, and the wizard walk below writes its answers into it.
        var store = new SettingsStore();
        store.Load();
        var policy = new AdminPolicy();
        AiService ai = null;
        // If the AI service cannot be built, ai stays null and the AI controls are exempted at
        // 241.
        try { ai = new AiService(store, policy, new AiModel(AiModel.LoadManifest(null), Path.Combine(SettingsStore.Dir, "models"))); } catch { }
        var family = new FamilyStore();
        family.Load();
        // The fakes keep the walk predictable: three catalog apps, Edge as the only browser, and
        // an auto-start setter that does nothing, so the startup answer is recorded only in the
        // store.
        var ctx = new UiContext
        {
            Settings = store, Rules = det.Rules, Policy = policy, Detector = det, Ai = ai, Family = family,
            Company = new CompanyLink(null, null),
            DetectApps = () => AppDiscovery.Catalog.Take(3).ToList(),
            Browsers = () => new[] { "msedge" },
            SetAutoStart = _ => { },
        };

        var settings = new SettingsWindow(ctx);
        IReadOnlyDictionary<string, FrameworkElement> bound = settings.Bindings;
        // AiEnabled and AiThreshold are required only when an AI service exists.
        List<string> unbound = SettingsWithUi.Where(p => !bound.ContainsKey(p) && (p is not ("AiEnabled" or "AiThreshold") || ai is not null)).ToList();
        check("Settings: every setting that had a control still has one (" + SettingsWithUi.Length + ")", unbound.Count == 0, string.Join(", ", unbound));

        // Reflection over public properties with a public setter. Properties with private or
        // missing setters are not required to appear in either list.
        var undeclared = typeof(AppSettings).GetProperties().Where(p => p.CanWrite && p.GetSetMethod() is not null).Select(p => p.Name).ToList()
            .Where(p => !SettingsWithUi.Contains(p) && !SettingsWithoutUi.Contains(p)).ToList();
        check("Settings: each AppSettings property is either on a page or listed as having no control", undeclared.Count == 0, string.Join(", ", undeclared));

        // The cast throws if the window's content is not a DependencyObject, and the exception
        // surfaces as the failed check at 208.
        _ = (DependencyObject)settings.Content;
        HashSet<FrameworkElement> pages = settings.PageRoots.ToHashSet();
        // Climbs the logical parents of each bound control until it reaches a page root or the
        // window. A control is reported only when the chain runs out at null before reaching
        // either.
        List<string> offPages = bound.Where(kv => { DependencyObject d = kv.Value; while (d is not null && d != settings) { if (d is not FrameworkElement fe || !pages.Contains(fe)) { d = LogicalTreeHelper.GetParent(d); continue; } break; } return d is null; }).Select(kv => kv.Key).ToList();
        check("Settings: bound controls are part of the window", offPages.Count == 0, string.Join(", ", offPages));
        // Only Control instances are checked. Other bound elements need no automation name.
        List<string> unnamed = bound.Where(kv => kv.Value is Control c && string.IsNullOrEmpty(System.Windows.Automation.AutomationProperties.GetName(c))).Select(kv => kv.Key).ToList();
        check("Settings: controls have screen-reader names", unnamed.Count == 0, string.Join(", ", unnamed));

        List<(string Section, string Title, string Hint)> index = settings.SearchIndex.ToList();
        // Home, family, company and help are exempt. Every other section needs at least one entry
        // in the search index.
        check("Settings search finds settings by title and explanation",
            index.Any(i => i.Title == Loc.T("s.clip.guard")) && index.Any(i => i.Section == "devices")
            && SettingsWindow.Sections.Where(s => s is not ("home" or "family" or "company" or "help")).All(s => index.Any(i => i.Section == s)), "");

        // Walks the logical tree depth-first. Each matching button overwrites the last, so the
        // last default button found is returned, or null if there is none.
        Button NextButton(SetupWindow w)
        {
            Button found = null;
            void Walk(object o) { if (o is Button b && b.IsDefault) found = b; if (o is DependencyObject d) foreach (var child in LogicalTreeHelper.GetChildren(d)) Walk(child); }
            Walk(w);
            return found;
        }

        // Visits each section in turn. The check only holds if "help" is the last entry in
        // Sections.
        foreach (string s in SettingsWindow.Sections) settings.Navigate(s);
        check("Settings: every section opens", settings.CurrentSection == "help", "");
        try { settings.Close(); } catch { }

        // Locked by IT: the affected controls are disabled, never a crash.
        var locked = new UiContext { Settings = store, Rules = det.Rules, Policy = AdminPolicy.FromValues(null, true, null, null, null, null, null, null, null, null), SetAutoStart = _ => { } };
        // The second policy value set to true is the lock. The window opens directly on the
        // protection section.
        settings = new SettingsWindow(locked, "protection");
        // TryGetValue lets a missing ScanOnEnter binding fail the check instead of throwing.
        check("Settings locked by policy: controls disabled", settings.Bindings.TryGetValue("ScanOnEnter", out var slock) && !slock.IsEnabled && !settings.Bindings["MinSeverity"].IsEnabled, "");
        try { settings.Close(); } catch { }
        // Resets the store so the wizard walk starts from default settings.
        store.Replace(new AppSettings());

        // The setup: walk it front to back through the buttons a person would click, and have it remember.
        var wizard = new SetupWindow(ctx, true);
        var walked = new List<SetupFlow.Step> { wizard.CurrentStep };
        // Four clicks on the default button. From the default answers, the audience becomes
        // personal, which is why the path skips company and industry.
        for (int i = 0; i < 4; i++) { NextButton(wizard).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); walked.Add(wizard.CurrentStep); }
        check("Setup walk: welcome → startup → apps → who it's for → (personal) protection",
            string.Join(",", walked.Select(SetupFlow.Id)) == "welcome,startup,apps,audience,protection", string.Join(",", walked.Select(SetupFlow.Id)));
        // Each click saves progress. SetupStep already names the page being shown, which is what
        // makes resuming possible.
        check("Setup walk: answers are stored as you go", store.Current.SetupAudience == "personal" && store.Current.StartWithWindows && store.Current.SetupStep == "protection",
            $"{store.Current.SetupAudience} {store.Current.StartWithWindows} {store.Current.SetupStep}");
        try { wizard.Close(); } catch { }

        // Closed in the middle → picked up right there; the resume point was stored on the way.
        var resumed = new SetupWindow(ctx, false);
        // Built with false, unlike the true at 280; it opens on the stored step instead of at
        // welcome.
        check("Setup resumes where it was closed", resumed.CurrentStep == SetupFlow.Step.Protection, SetupFlow.Id(resumed.CurrentStep));
        // Clicks until finishing clears SetupStep. The limit of 20 stops the loop if the step is
        // never cleared.
        for (int i = 0; i < 20 && store.Current.SetupStep is not null; i++) NextButton(resumed).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // After finishing, ShouldAutoStart must be false even with the third argument true.
        check("Setup finish: done, nothing left to resume", store.Current.SetupDone && store.Current.SetupStep is null && !SetupFlow.ShouldAutoStart(store.Current.SetupDone, store.Current.SetupStep, true), "");
        try { resumed.Close(); } catch { }

        // Leave the disk as we found it.
        store.Replace(new AppSettings());
    }

    // The setup page's default button.
    internal static Button DefaultButton(SetupWindow w)
    {
        // Stays null if no default button exists, which callers must handle.
        Button found = null;
        void Walk(object o)
        {
            // Later matches overwrite earlier ones, so the last default button in depth-first
            // order wins.
            if (o is Button b && b.IsDefault) found = b;
            if (o is DependencyObject d)
                foreach (var child in LogicalTreeHelper.GetChildren(d)) Walk(child);
        }
        Walk(w);
        return found;
    }
}
