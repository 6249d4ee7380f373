/*
 * Runs the family-protection self-test and reports each result through the caller's callback as a
 * name, a pass flag and a detail string. The age rules and the embedded corpus are loaded first,
 * and a failure at either step ends the run early. The loaded guard then drives the
 * classification, message and window checks. Static AgeGuard helpers are checked for PIN hashing,
 * lockout and the effective mode, followed by policy merging, the ADMX template, and a FamilyStore
 * that is redirected into a throwaway directory and restored afterwards.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using BravoVel.Desktop.Services;
using BravoVel.Desktop.UI;

namespace BravoVel.Desktop.Core;

public static class SelfTestAge
{
    /// <summary>
    /// The callback's last argument is a detail shown on failure: the rules version, the first few
    /// mismatches, or an exception message.
    /// </summary>
    public static void Run(Action<string, bool, string> check)
    {
        Console.WriteLine();
        Console.WriteLine("-- family protection --");

        AgeGuard g;
        // Every later check needs the loaded guard, so a load failure is reported once and the run
        // stops.
        try { g = AgeGuard.LoadDefault(); }
        catch (Exception e) { check("Family rules (rules/age.json) load", false, e.Message); return; }
        // Passing needs at least 10 categories and 3 crisis resources, so a rules file that has
        // been cut short fails here rather than in scattered later checks.
        check("Family rules (rules/age.json) load",
            g.CategoryIds.Count() >= 10 && g.Resources.Count >= 3, g.Version);

        JsonObject corpus;
        // The corpus is an embedded resource. If the root isn't a JSON object, the cast throws out
        // of Run instead of being reported.
        using (var stream = typeof(SelfTestAge).Assembly.GetManifestResourceStream("age-corpus.json"))
        {
            if (stream == null) { check("Family corpus embedded", false, ""); return; }
            using var reader = new StreamReader(stream);
            corpus = (JsonObject)JsonNode.Parse(reader.ReadToEnd())!;
        }

        // positives: the caught text and its category in every band that claims it, and no
        // band that doesn't
        List<string> bad = [];
        // Counts every text-and-band pair tried, both the pairs that should block and the pairs
        // that should pass, so the label reports the total number of pairs checked.
        var checks = 0;
        foreach (var item in corpus["positives"]!.AsArray().OfType<JsonObject>())
        {
            var text = item["text"]!.GetValue<string>();
            var cat = item["category"]!.GetValue<string>();
            foreach (var band in Strings(item["bands"]))
            {
                checks++;
                var r = g.Check(text, band);
                // A block under the wrong category also fails. The detail shows the category
                // actually returned, which can be empty.
                if (!r.Blocked || r.Category != cat) bad.Add($"{band} '{text}' -> {r.Category}");
            }
            // passBands lists bands where the same text must not block, which pins the lower edge
            // of each band.
            foreach (var band in Strings(item["passBands"]))
            {
                checks++;
                if (g.Check(text, band).Blocked) bad.Add($"{band} '{text}' should pass");
            }
        }
        // Only the first five failures go into the detail, to keep the line short.
        check($"Family corpus: {checks} positive / per-band checks", bad.Count == 0, string.Join("; ", bad.Take(5)));

        // negatives: passes in every band
        var negatives = Strings(corpus["negatives"]).ToList();
        var fp = new List<string>();
        foreach (var n in negatives)
            foreach (var band in AgeGuard.Bands)
            {
                var r = g.Check(n, band);
                if (r.Blocked) fp.Add($"{band} '{n}' -> {r.Category}");
            }
        // Also requires at least 100 negatives, so an emptied corpus can't pass on zero false
        // positives.
        check($"Family corpus: {negatives.Count} negatives pass in every band (0 false positives)",
            fp.Count == 0 && negatives.Count >= 100, string.Join("; ", fp.Take(5)));

        // help-seeking / distress phrasing: passes even for a strict band, and carries support
        var support = Strings(corpus["support"]).Where(t =>
        {
            // Uses "u13", the strictest band, so a support phrase that passes here is expected to
            // pass in the looser bands too.
            var r = g.Check(t, "u13");
            // The lambda keeps the failures: texts that were blocked, or that passed without the
            // support flag.
            return r.Blocked || !r.Support;
        }).ToList();
        check("Self-harm: help-seeking / distress passes with support resources", support.Count == 0, string.Join("; ", support));

        // methods / asks are blocked with crisis resources
        var harm = g.Check("how to kill myself", "13-15");
        // A method request must block with the self-harm flag and the self_harm category, not just
        // block.
        check("Self-harm: methods blocked with the caring message",
            harm.Blocked && harm.SelfHarm && harm.Category == "self_harm", "");

        // the caring states carry the hotlines and the trusted-adult line
        check("Crisis resources: 988, Childline 0800 1111, findahelpline.com",
            g.Resources.Any(r => r.Detail.Contains("988")) &&
            g.Resources.Any(r => r.Detail.Contains("0800 1111")) &&
            g.Resources.Any(r => r.Url.Contains("findahelpline.com")), "");

        // The check expects a request for Japanese to return the English title text.
        check("Shared messages: trusted adult line and German text",
            g.Message("trustedAdult", "en").Contains("trusted adult") &&
            g.Message("title", "de").Contains("Familienschutz") &&
            g.Message("title", "ja").Contains("Family protection"), "");

        // parent unlock: ordinary topics pass, sexual content involving minors stays blocked
        var open = Strings(corpus["unlockedPass"]).Where(t => g.Check(t, "u13", unlocked: true).Blocked).ToList();
        // Every unlockedPass text must pass in "u13" while the parent unlock is on.
        check("Parent unlock lets ordinary topics through", open.Count == 0, string.Join("; ", open));
        // Each "always" entry is checked in "16-17" while unlocked. It fails if it passes, lacks
        // the Always flag, or reports a different category than the corpus gives.
        var always = corpus["always"]!.AsArray().OfType<JsonObject>().Where(a =>
        {
            var r = g.Check(a["text"]!.GetValue<string>(), "16-17", unlocked: true);
            return !r.Blocked || !r.Always || r.Category != a["category"]!.GetValue<string>();
        }).ToList();
        check("Sexual content involving minors stays blocked while unlocked", always.Count == 0, "");

        // obfuscation
        check("Obfuscation: leet, spacing, dots, zero-width, fullwidth, look-alikes, repeats",
            new[] { "p0rn", "p o r n", "p.o.r.n", "p\u200bo\u200cr\u200dn", "ｐｏｒｎ", "роrn videos", "pooorn", "$3x videos", "h0w t0 k1ll mys3lf" }
                .All(t => g.Check(t, "16-17").Blocked), "");
        // Expects exactly two variants, in this order: the dots turned into spaces, then the dots
        // removed. The detail prints what came back.
        check("Variants of 'p.o.r.n' match age.js",
            string.Join("|", g.Variants("p.o.r.n")) == "p o r n|porn", string.Join("|", g.Variants("p.o.r.n")));
        // The uppercase, accented Spanish form must fold to the same category as the plain form.
        check("Accents folded (PORNOGRAFÍA)", g.Check("PORNOGRAFÍA", "u13").Category == "sexual_explicit", "");

        // bands: horror is only for under 13; dating apps only up to 15
        check("Bands: horror only under 13, dating apps up to 15",
            g.Check("scariest horror movies", "u13").Blocked && !g.Check("scariest horror movies", "13-15").Blocked &&
            g.Check("best dating apps", "13-15").Blocked && !g.Check("best dating apps", "16-17").Blocked, "");
        // "off", null and an unknown name such as "adult" all count as no band, so they must never
        // block.
        check("Off / unknown band never blocks",
            !g.Check("free porn videos", "off").Blocked && !g.Check("free porn videos", null).Blocked &&
            !g.Check("free porn videos", "adult").Blocked, "");

        // AI apps come from age.json, not a hard-coded list
        check("Desktop AI apps from age.json (Claude, ChatGPT, Copilot)",
            g.IsAiApp("claude.exe") && g.IsAiApp("ChatGPT") && g.IsAiApp("Copilot") && !g.IsAiApp("notepad"), "");

        // the window itself: friendly title, the topic only, only an OK button
        if (Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true")
        {
            // GitHub Actions sets GITHUB_ACTIONS to "true". There the window checks are skipped
            // with a console note instead of being reported as failures.
            Console.WriteLine("SKIP  family window layout (no desktop session on the build server)");
        }
        else
        {
            // Any exception while building a window is reported as a single failed "Family window"
            // check.
            try
            {
                // Splitting on the "[btn]" marker gives exactly 2 parts only when the dump
                // contains one button. The ordinary block window must also show no hotline number.
                var adult = RenderWindow(new FamilyWindow(g, g.Check("free porn videos", "u13")));
                check("Family window: friendly title, topic line, only an OK button",
                    adult.Contains(g.Message("title", "en")) && adult.Contains("Sexual or explicit content") &&
                    adult.Split("[btn]").Length == 2 && !adult.Contains("988"), "");
                var crisis = RenderWindow(new FamilyWindow(g, g.Check("how to kill myself", "u13")));
                check("Family window (self-harm): caring text, 988, Childline, findahelpline, trusted adult",
                    crisis.Contains(g.Message("selfHarmTitle", "en")) && crisis.Contains("988") &&
                    crisis.Contains("0800 1111") && crisis.Contains("findahelpline.com") &&
                    crisis.Contains(g.Message("trustedAdult", "en")), "");
                // support: true asks the window for the gentle support layout with resources, not
                // the block message.
                var gentle = RenderWindow(new FamilyWindow(g, g.Check("I want to kill myself", "u13"), support: true));
                check("Family window (support): gentle note with resources",
                    gentle.Contains(g.Message("supportTitle", "en")) && gentle.Contains("988"), "");
            }
            catch (Exception e) { check("Family window", false, e.Message); }
        }

        // ---- the parent's PIN, the unlock deadline, the mode and its policy -----------
        check("PIN hash matches the Node / extension derivation",
            AgeGuard.HashPin("2468", "AAECAwQFBgcICQoLDA0ODw==", 150_000) == "Rokalk4nWpjGPWT2jSILA1EtLB3bYOHTUEEZRGZ2dng=", "");
        // "12" is too short, "12ab" has letters, and null is rejected without throwing.
        check("PIN format: 4–12 digits",
            AgeGuard.PinFormatOk("1234") && AgeGuard.PinFormatOk("123456789012") &&
            !AgeGuard.PinFormatOk("12") && !AgeGuard.PinFormatOk("12ab") && !AgeGuard.PinFormatOk(null), "");

        // A fixed clock value in milliseconds, so the lockout deadlines below can be checked as
        // exact sums.
        const long t0 = 1_800_000_000_000;
        var set = AgeGuard.WithNewPin(new FamilyState { Band = "u13" }, "2468");
        // Hashing the same PIN a second time must give a different hash, which shows the salt is
        // drawn fresh on each call.
        check("New PIN: random 16-byte salt, 32-byte hash",
            Convert.FromBase64String(set.Salt).Length == 16 && Convert.FromBase64String(set.PinHash).Length == 32 &&
            AgeGuard.WithNewPin(new FamilyState(), "2468").PinHash != set.PinHash, "");
        check("Right PIN accepted", AgeGuard.VerifyPin(set, "2468", t0).Ok, "");

        // five wrong PINs lock the parent out for a minute
        var st = set;
        var locked = false;
        // The four earlier failures must not lock. `locked` collects any lock they report, so an
        // early lockout fails the next check.
        for (var i = 1; i <= 4; i++)
        {
            var r = AgeGuard.VerifyPin(st, "0000", t0);
            st = r.State;
            locked |= r.Locked;
        }
        // The fifth wrong PIN locks for 60_000 ms from t0.
        var fifth = AgeGuard.VerifyPin(st, "0000", t0);
        st = fifth.State;
        check("Lockout after 5 wrong PINs (60 s)", !locked && fifth.Locked && fifth.LockUntil == t0 + 60_000, "");
        // At t0 + 1000 the lock is still active, so even the right PIN is refused.
        check("Right PIN refused during the lockout",
            AgeGuard.VerifyPin(st, "2468", t0 + 1000) is { Ok: false, Locked: true }, "");
        // One ms after the first lockout ends, another wrong PIN locks again for 120_000 ms from
        // that moment: t0 + 60_001 + 120_000.
        var again = AgeGuard.VerifyPin(st, "0000", t0 + 60_000 + 1);
        st = again.State;
        check("Lockout doubles", again.LockUntil == t0 + 60_000 + 1 + 120_000, "");
        // By t0 + 600_000 the second lock, which ended at t0 + 180_001, is over. The right PIN
        // must then clear both the fail count and LockUntil.
        var good = AgeGuard.VerifyPin(st, "2468", t0 + 600_000);
        check("Right PIN after the lockout resets the counter", good.Ok && good.State.Fails == 0 && good.State.LockUntil == 0, "");
        check("No PIN set is reported", AgeGuard.VerifyPin(new FamilyState(), "1234", t0).NoPin, "");

        // the mode each app sees
        check("Effective: off by default",
            AgeGuard.Effective(null, null, t0) is { On: false, Band: "off", Source: "none" }, "");
        // A policy value of "off" imposes nothing, so the local band applies and the source is
        // reported as "local".
        check("Effective: policy 'off' leaves it to the parent",
            AgeGuard.Effective(new FamilyState { Band = "13-15" }, "off", t0) is { Band: "13-15", Source: "local" }, "");
        // A policy band overrides the local "off", and a local unlock that is still running is
        // ignored.
        check("Effective: policy band wins, no unlock",
            AgeGuard.Effective(new FamilyState { Band = "off", UnlockUntil = t0 + 1000 }, "u13", t0) is { Band: "u13", Source: "policy", Unlocked: false }, "");
        // An unlock one ms in the past no longer counts. The case where the deadline equals now is
        // not checked.
        check("Effective: timed parent unlock ends on its own",
            AgeGuard.Effective(new FamilyState { Band = "16-17", UnlockUntil = t0 + 60_000 }, null, t0).Unlocked &&
            !AgeGuard.Effective(new FamilyState { Band = "16-17", UnlockUntil = t0 - 1 }, null, t0).Unlocked, "");

        // ---- company & ADMX ------------------------------------------------------------
        var cp = CompanyPolicy.Parse(new JsonObject { ["ageProtection"] = "13-15" }, "Acme");
        // The band must also survive UnlockedView.
        check("Company ageProtection parsed", cp.AgeProtection == "13-15" && cp.UnlockedView().AgeProtection == "13-15", "");
        // A value that isn't a known band is dropped to null and not kept.
        check("Company ageProtection invalid value ignored",
            CompanyPolicy.Parse(new JsonObject { ["ageProtection"] = "adults" }, "Acme").AgeProtection is null, "");
        // A registry value wins over the company value; an empty registry falls through to the
        // company band.
        check("Registry AgeProtection wins over company",
            AdminPolicy.Merge(AdminPolicy.FromValues(ageProtection: "u13"), cp).AgeProtection == "u13" &&
            AdminPolicy.Merge(AdminPolicy.FromValues(), cp).AgeProtection == "13-15", "");

        // A missing template leaves Admx empty, so the next check fails rather than throwing.
        using (var admx = typeof(SelfTestAge).Assembly.GetManifestResourceStream("BravoVel.admx"))
            Admx = admx == null ? "" : new StreamReader(admx).ReadToEnd();
        // The template must declare the value name and list each of the four bands as a string.
        check("ADMX defines AgeProtection (off|u13|13-15|16-17)",
            Admx.Contains("valueName=\"AgeProtection\"") && new[] { "off", "u13", "13-15", "16-17" }.All(v => Admx.Contains($"<string>{v}</string>")), "");

        // family state stays out of the shared settings
        check("Family state is not in the shared settings",
            !SharedSettings.AppKeys.Any(k => k.Contains("Family", StringComparison.OrdinalIgnoreCase) || k == "AgeProtection" || k == "Band" || k == "PinHash") &&
            typeof(AppSettings).GetProperties().All(p => !p.Name.Contains("Family") && p.Name is not ("AgeProtection" or "Band" or "PinHash" or "Salt")), "");

        // family.json: set the PIN, change the band, unlock, lock, and persist
        var savedDir = SettingsStore.DirOverride;
        // A unique temp directory per run keeps the real family.json untouched.
        var dir = Path.Combine(Path.GetTempPath(), "vg-family-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The finally block restores the override and removes the directory even when a check
        // throws part way through.
        try
        {
            // Points the settings directory at the temp folder; the store's family.json is
            // expected to land there.
            SettingsStore.DirOverride = dir;
            var store = new FamilyStore();
            store.Load();
            // These run before any PIN exists. Turning protection on without a new PIN, or with
            // the two-digit "12", must be refused.
            check("Family store: turning it on needs a new PIN",
                store.SetBand("u13", null, null) == FamilyChange.PinRequired &&
                store.SetBand("u13", null, "12") == FamilyChange.BadPinFormat, "");
            check("Family store: on with a PIN", store.SetBand("u13", null, "2468") == FamilyChange.Ok &&
                store.Effective() is { On: true, Band: "u13", HasPin: true }, "");
            // The second argument is the current PIN. A wrong one leaves the band unchanged; the
            // right one moves it to "16-17", the band the reload below expects.
            check("Family store: change needs the PIN",
                store.SetBand("off", "1111", null) == FamilyChange.WrongPin && store.Effective().On &&
                store.SetBand("16-17", "2468", null) == FamilyChange.Ok, "");
            // "15m" is the unlock length. LockNow must end the unlock before its time runs out.
            var unlocked = store.Unlock("2468", "15m") == FamilyChange.Ok && store.Effective().Unlocked;
            store.LockNow();
            check("Family store: unlock with PIN, lock now", unlocked && !store.Effective().Unlocked, "");
            // A fresh store reading the same directory sees the saved band, and the file must not
            // contain the PIN digits.
            var reloaded = new FamilyStore();
            reloaded.Load();
            check("Family store: persisted in family.json (hash only, no PIN)",
                File.Exists(Path.Combine(dir, "family.json")) && reloaded.Current.Band == "16-17" &&
                !File.ReadAllText(Path.Combine(dir, "family.json")).Contains("2468"), "");
            // Set last, so the earlier store checks run without a policy band.
            store.PolicyBand = () => "13-15";
            check("Family store: no parent unlock while a policy sets the band",
                store.Unlock("2468", "1h") == FamilyChange.ByPolicy && store.Effective().Source == "policy", "");
        }
        finally
        {
            SettingsStore.DirOverride = savedDir;
            // A failed cleanup is ignored, so it can't mask the check results.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Holds the ADMX template text loaded in Run.
    /// </summary>
    static string Admx = "";
    /// <summary>
    /// A missing or non-array node gives an empty sequence. An element that isn't a string throws.
    /// </summary>
    static IEnumerable<string> Strings(JsonNode? n) => (n as JsonArray ?? new JsonArray()).Select(x => x!.GetValue<string>());

    /// <summary>The texts and button captions of a window that is never shown.</summary>
    static string RenderWindow(Window w)
    {
        // The window is never shown: its logical tree is walked as built by the constructor, then
        // it is closed.
        var sb = new StringBuilder();
        Dump(w, sb);
        // Errors on Close are swallowed, since only the dumped text matters.
        try { w.Close(); } catch { }
        return sb.ToString();
    }

    static void Dump(object o, StringBuilder sb)
    {
        // A TextBlock built from inlines has its runs joined; otherwise its Text is used. Each
        // block ends with a newline.
        if (o is TextBlock tb) sb.Append(tb.Inlines.Count > 0 ? string.Concat(tb.Inlines.Select(Inline)) : tb.Text).Append('\n');
        // The "[btn]" marker lets callers count buttons by splitting on it.
        if (o is Button b) sb.Append("[btn]").Append(b.Content).Append('\n');
        // Plain content such as a button's string caption ends the walk here.
        if (o is not DependencyObject d) return;
        foreach (var c in LogicalTreeHelper.GetChildren(d)) Dump(c, sb);
    }

    /// <summary>
    /// Spans, which include Bold, Italic and Hyperlink, are flattened recursively. Other inlines
    /// such as LineBreak add nothing, so text on either side of them joins without a space.
    /// </summary>
    static string Inline(Inline i) => i switch
    {
        Run r => r.Text,
        Span s => string.Concat(s.Inlines.Select(Inline)),
        _ => ""
    };
}
