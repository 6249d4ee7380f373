/*
 * Runs assertions against the per-site pause rules and reports each one through the supplied check
 * callback, which takes a name, a pass flag and a detail string. The early groups call pure
 * functions with fixed local times and a boot time read once. The later groups point SettingsStore
 * and NativeHost at a throwaway temp folder. They then exercise the settings file, the shared
 * site-pauses.json merge and the syncPauses message in order, and each step reads the file that
 * earlier steps left behind. An exception in that file-based part becomes one failed check, and
 * the finally block restores both overrides.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

/// <summary>Self-tests for the per-site pause rules. Run from --selftest via SelfTest.</summary>
public static class SelfTestPause
{
    /// <summary>
    /// Each assertion calls check exactly once, so the caller decides how to count and print
    /// results.
    /// </summary>
    public static void Run(Action<string, bool, string> check)
    {
        // Local wrapper that lets most checks omit the detail. Checks that want the actual value
        // shown on failure call check directly with a detail string.
        void Check(string name, bool ok, string detail = "") => check(name, ok, detail);

        Console.WriteLine();
        Console.WriteLine("-- site pause --");

        // The duration arithmetic. 15 January is a winter (CET) date; the tomorrow cases show that the times
        // stay 06:00 across the clock change.
        var dTen = new DateTime(2026, 1, 15, 10, 0, 0, DateTimeKind.Local);
        // ms is the baseline in epoch milliseconds. The expected ends add 15 × 60,000 = 900,000,
        // then 3,600,000 for one hour and 10,800,000 for three hours.
        var ms = SitePauses.ToMs(dTen);
        Check("Pause 15m ends 15 minutes later", SitePauses.UntilFor("15m", dTen) == ms + 900_000);
        Check("Pause 1h ends 1 hour later", SitePauses.UntilFor("1h", dTen) == ms + 3_600_000);
        Check("Pause 3h ends 3 hours later", SitePauses.UntilFor("3h", dTen) == ms + 10_800_000);
        var tomorrowMs = SitePauses.UntilFor("tomorrow", dTen);
        // UntilFor returns a nullable value, so ! asserts one exists for a known mode. Converting
        // back to local time allows comparison with a wall-clock 06:00.
        var t1 = DateTimeOffset.FromUnixTimeMilliseconds(tomorrowMs!.Value).LocalDateTime;
        check("Pause 'tomorrow' at 10:00 ends next day 06:00", t1 == new DateTime(2026, 1, 16, 6, 0, 0), t1.ToString("o"));
        // 02:30 is before 06:00, so 'tomorrow' resolves to this morning's 06:00 rather than the
        // next day's.
        var dEarly = new DateTime(2026, 1, 15, 2, 30, 0, DateTimeKind.Local);
        var t2 = DateTimeOffset.FromUnixTimeMilliseconds(SitePauses.UntilFor("tomorrow", dEarly)!.Value).LocalDateTime;
        check("Pause 'tomorrow' at 02:30 ends at 06:00 the same morning", t2 == new DateTime(2026, 1, 15, 6, 0, 0), t2.ToString("o"));
        var dSix = new DateTime(2026, 1, 15, 6, 0, 0, DateTimeKind.Local);
        // At exactly 06:00 the current instant does not count as the next 06:00, so the result is
        // a full day later.
        Check("Pause 'tomorrow' at exactly 06:00 ends next day 06:00", SitePauses.NextSixAm(dSix) == new DateTime(2026, 1, 16, 6, 0, 0));
        var dNye = new DateTime(2026, 12, 31, 23, 50, 0, DateTimeKind.Local);
        // 23:50 on 31 December must roll over the day, the month and the year at once.
        Check("Pause 'tomorrow' on 31 Dec crosses the year", SitePauses.NextSixAm(dNye) == new DateTime(2027, 1, 1, 6, 0, 0));
        // -1 marks an entry with no end time. Its life is tied to BootAt instead, as the IsActive
        // checks below show.
        Check("Pause 'restart' has no time (-1)", SitePauses.UntilFor("restart", dTen) == -1);
        // An unknown mode makes both UntilFor and Create return null instead of throwing.
        Check("Unknown pause mode rejected", SitePauses.UntilFor("forever", dTen) == null && SitePauses.Create("2d", false, dTen, SitePausePolicy.Default, "desktop") == null);

        // IsActive.
        var now = SharedIo.NowMs();
        // The boot time is read once and reused, so every IsActive call below compares against the
        // same value.
        var boot = SitePauses.CurrentBootAt();
        var allOn = SitePausePolicy.Default;
        // Create returns null for refused input, so ! asserts that the default policy accepts a
        // plain 1h pause.
        var live = SitePauses.Create("1h", false, DateTime.Now, allOn, "desktop")!;
        Check("New 1h pause is active", SitePauses.IsActive(live, now, boot, allOn));
        // Ends 1 ms before now, with At just over 15 minutes ago (900,001 ms), like a 15m pause
        // that has run out.
        var expired = new SitePauseEntry { Until = now - 1, Mode = "15m", At = now - 900_001, UpdatedAt = now - 900_001 };
        Check("Expired pause is not active", !SitePauses.IsActive(expired, now, boot, allOn));
        var restart = SitePauses.Create("restart", false, DateTime.Now, allOn, "desktop")!;
        Check("'Until restart' pause carries this boot and is active", restart.BootAt != null && SitePauses.IsActive(restart, now, boot, allOn));
        // BootAt lies one day before the current boot, so IsActive must treat it as belonging to a
        // different Windows session.
        var otherBoot = new SitePauseEntry { Until = -1, Mode = "restart", At = now - 86_400_000, UpdatedAt = now - 86_400_000, BootAt = boot - 86_400_000 };
        Check("'Until restart' pause from an earlier Windows boot is over", !SitePauses.IsActive(otherBoot, now, boot, allOn));
        // Allows two readings to differ by up to 120,000 ms (two minutes) instead of demanding
        // exact equality.
        Check("Boot time is stable within a run", Math.Abs(SitePauses.CurrentBootAt() - boot) <= 120_000);
        // A tombstone records a resume. The shared-file checks below show its Until is 0.
        Check("Tombstone (resumed) is not active", !SitePauses.IsActive(SitePauses.Tombstone(now, "desktop"), now, boot, allOn));

        // Covers: data-leak warnings only, unless security is included; forced redaction never paused.
        Check("Pause covers data-leak warnings", SitePauses.Covers(live, false, now, boot, allOn));
        // The second Covers argument says whether the warning is a security warning. live was
        // created with security off.
        Check("Pause does not cover security warnings by default", !SitePauses.Covers(live, true, now, boot, allOn));
        var withSecurity = SitePauses.Create("1h", true, DateTime.Now, allOn, "desktop")!;
        Check("'Also pause security warnings' covers security warnings", SitePauses.Covers(withSecurity, true, now, boot, allOn));
        // The with expression makes a copy of the default policy with ForceRedaction set, leaving
        // allOn unchanged.
        Check("Forced redaction is never paused", !SitePauses.Covers(withSecurity, false, now, boot, allOn with { ForceRedaction = true }));

        // Find: exact website key, a request to the site or any subdomain; app keys by process name.
        var paused = new Dictionary<string, SitePauseEntry> { ["example.com"] = live, ["app:notepad"] = live };
        // The positional pattern expects Find to return the matched key first, here the parent
        // domain for a subdomain request.
        Check("Domain pause matches subdomains", SitePauses.Find(paused, "mail.example.com") is ("example.com", _) && SitePauses.Find(paused, "example.com") != null);
        // Matching has to stop at a dot boundary. 'notexample.com' only shares letters, and
        // 'example.com.evil.net' contains the key as a prefix rather than a suffix.
        Check("Domain pause does not match look-alikes", SitePauses.Find(paused, "notexample.com") == null && SitePauses.Find(paused, "example.com.evil.net") == null);
        // AppKey is expected to lowercase the process name, drop '.exe' and add the 'app:' prefix.
        Check("App pause matches by process name", SitePauses.Find(paused, SitePauses.AppKey("Notepad.exe")) != null && SitePauses.AppKey("Notepad.exe") == "app:notepad");

        // Policy: allowSitePause off kills pausing entirely, including pauses made before the policy arrived.
        var noPause = new SitePausePolicy(false, null, false);
        // With pausing disallowed, the offer list is empty and Create refuses even a 15m pause.
        Check("allowSitePause false: nothing offered", SitePauses.OfferedModes(noPause, dTen).Count == 0 && SitePauses.Create("15m", false, dTen, noPause, "desktop") == null);
        // IsActive consults the policy, so an entry stored earlier stops working once pausing is
        // disallowed.
        Check("allowSitePause false: existing pauses ignored", !SitePauses.IsActive(live, now, boot, noPause));
        // DisableOverride: nothing new can be made and existing pauses are ignored.
        var overridden = SitePausePolicy.WithOverrides(SitePausePolicy.Default, false, true);
        // The two boolean arguments of WithOverrides set ForceRedaction and DisableOverride, in
        // that order, as this check and the next show.
        Check("DisableOverride: no pausing, existing pauses ignored", SitePauses.OfferedModes(overridden, dTen).Count == 0 && !SitePauses.IsActive(live, now, boot, overridden));
        // ForceRedaction: leak warnings are never covered, so pausing is pointless and disabled.
        var forced = SitePausePolicy.WithOverrides(new SitePausePolicy(true, 60, false), true, false);
        Check("ForceRedaction: no pausing and leak warnings never covered", SitePauses.OfferedModes(forced, dTen).Count == 0 && !SitePauses.Covers(live, false, now, boot, forced));
        // With both override flags false, WithOverrides returns a policy equal by value to the
        // input.
        Check("Overrides allowed: company policy unchanged", SitePausePolicy.WithOverrides(new SitePausePolicy(true, 60, false), false, false) == new SitePausePolicy(true, 60, false));

        // maxSitePauseMinutes: presets above the cap are not offered; a received pause is clamped.
        Check("No cap: all five durations offered", SitePauses.OfferedModes(allOn, dTen).SequenceEqual(SitePauses.Modes));
        var cap60 = new SitePausePolicy(true, 60, false);
        // At 10:00 with a 60 minute cap, 3h is too long, 'tomorrow' is 20 hours away and 'restart'
        // has no end, which leaves 15m and 1h.
        check("Cap 60 min at 10:00: 15m and 1h only", SitePauses.OfferedModes(cap60, dTen).SequenceEqual(new[] { "15m", "1h" }), string.Join(",", SitePauses.OfferedModes(cap60, dTen)));
        var dFiveThirty = new DateTime(2026, 1, 15, 5, 30, 0, DateTimeKind.Local);
        // At 05:30 the next 06:00 is only 30 minutes away, within the cap. 'restart' stays
        // excluded because its length is unbounded.
        Check("Cap 60 min at 05:30: 'tomorrow' (30 min) offered, restart not", SitePauses.OfferedModes(cap60, dFiveThirty).Contains("tomorrow") && !SitePauses.OfferedModes(cap60, dFiveThirty).Contains("restart"));
        var big = new SitePauseEntry { Until = ms + 10_800_000, Mode = "3h", At = ms, UpdatedAt = ms, Source = "browser" };
        // A received entry is clamped at read time to At + cap, here ms + 60 × 60,000 = ms +
        // 3,600,000, while its stored Until is left as it is.
        Check("Cap clamps a received 3h pause to 60 min", SitePauses.EffectiveUntil(big, cap60) == ms + 3_600_000);
        var bigRestart = new SitePauseEntry { Until = -1, Mode = "restart", At = now, UpdatedAt = now, BootAt = boot };
        // Under a cap, an unbounded 'restart' entry gets a real end of At + 3,600,000 and is still
        // active, because At is now.
        Check("Cap turns 'until restart' into at + cap", SitePauses.EffectiveUntil(bigRestart, cap60) == now + 3_600_000 && SitePauses.IsActive(bigRestart, now, boot, cap60));
        // 1h is 60 minutes, above the 30 minute cap, so Create refuses it instead of shortening
        // it.
        var capped = SitePauses.Create("1h", false, dTen, new SitePausePolicy(true, 30, false), "desktop");
        Check("1h not created under a 30 min cap", capped == null);

        // Company policy JSON parsing.
        var parsed = CompanyPolicy.Parse(JsonNode.Parse("{\"allowSitePause\":false,\"maxSitePauseMinutes\":90}") as JsonObject, "Acme");
        Check("Company policy parses allowSitePause / maxSitePauseMinutes", !parsed.AllowSitePause && parsed.MaxSitePauseMinutes == 90);
        var defaults = CompanyPolicy.Parse(new JsonObject(), "Acme");
        // An empty object falls back to pausing allowed with no cap.
        Check("Company policy defaults: pausing allowed, no cap", defaults.AllowSitePause && defaults.MaxSitePauseMinutes == null);
        // Out-of-range and fractional caps are dropped to null, which means no cap, rather than
        // being clamped into range.
        Check("Company cap outside 1..10080 or fractional is ignored", CompanyPolicy.Parse(JsonNode.Parse("{\"maxSitePauseMinutes\":0}") as JsonObject, null).MaxSitePauseMinutes == null
            && CompanyPolicy.Parse(JsonNode.Parse("{\"maxSitePauseMinutes\":20000}") as JsonObject, null).MaxSitePauseMinutes == null
            && CompanyPolicy.Parse(JsonNode.Parse("{\"maxSitePauseMinutes\":1.5}") as JsonObject, null).MaxSitePauseMinutes == null);

        // The first eight hex digits of a GUID keep parallel or repeated runs from sharing a
        // folder.
        var dir = Path.Combine(Path.GetTempPath(), "bravovel-selftest-pause-" + Guid.NewGuid().ToString("N")[..8]);
        // Both overrides are saved first so the finally block can restore them even after a
        // failure.
        var prevDir = SettingsStore.DirOverride;
        var prevShared = NativeHost.PausesPathOverride;
        try
        {
            Directory.CreateDirectory(dir);
            SettingsStore.DirOverride = dir;

            // settings.json round trip through the settings file.
            var store1 = new SettingsStore();
            store1.Load();
            var edited = store1.Current.Clone();
            edited.PausedTargets["app:notepad"] = live;
            edited.PausedTargets["example.com"] = restart;
            edited.PausedTargets["old.example"] = otherBoot;
            edited.PausedTargets["gone.example"] = expired;
            store1.Replace(edited);
            // A second store loading from disk stands in for an app restart.
            var store2 = new SettingsStore();
            store2.Load();
            var loaded = store2.Current.PausedTargets;
            Check("Timed pause survives an app restart (settings file)", loaded.TryGetValue("app:notepad", out var live2) && live2.Until == live.Until && live2.Mode == "1h");
            Check("'Until restart' pause survives an app restart in the same boot", loaded.ContainsKey("example.com"));
            // Entries from an earlier boot and expired entries are removed while loading, not
            // merely reported as inactive.
            Check("'Until restart' pause from an earlier boot is dropped on load", !loaded.ContainsKey("old.example"));
            Check("Expired pause is dropped on load", !loaded.ContainsKey("gone.example"));

            // Shared file: website keys only, source stamping, newest-wins merge, cap.
            var shared = Path.Combine(dir, "site-pauses.json");
            var fresh = new SitePauseEntry { Until = now + 3_600_000, Mode = "1h", At = now - 10, UpdatedAt = now - 10 };
            // Only a.com should survive. The 'app:' key and the key with a space and '!' are
            // rejected, and the kept entry is stamped with the writing source.
            var wrote = SharedSitePauses.MergeWrite(new[] { KV("a.com", fresh), KV("app:notepad", fresh), KV("Bad Key!", fresh) }, "desktop", shared, null);
            check("Shared file keeps website keys only", wrote.Count == 1 && wrote.ContainsKey("a.com") && wrote["a.com"].Source == "desktop", string.Join(",", wrote.Keys));

            // Newest wins.
            var newer = new SitePauseEntry { Until = now + 900_000, Mode = "15m", Security = true, At = now - 5, UpdatedAt = now - 5 };
            var older = new SitePauseEntry { Until = now + 10_800_000, Mode = "3h", At = now - 50, UpdatedAt = now - 50 };
            SharedSitePauses.MergeWrite(new[] { KV("a.com", newer) }, "browser", shared, null);
            // newer was written first with UpdatedAt now - 5. older has now - 50, so this second
            // write must leave the 15m entry in place.
            var mergedPick = SharedSitePauses.MergeWrite(new[] { KV("a.com", older) }, "browser", shared, null);
            Check("Shared merge: newest updatedAt wins", mergedPick["a.com"].Mode == "15m" && mergedPick["a.com"].Security && mergedPick["a.com"].Source == "browser");

            // A newer resume (tombstone) wins over an older active pause.
            SharedSitePauses.MergeWrite(new[] { KV("a.com", SitePauses.Tombstone(now, "desktop")) }, "desktop", shared, null);
            var afterResume = SharedSitePauses.Read(shared);
            // The tombstone, stamped at now, is newer than the stored entry, so the file now holds
            // Until 0 for a.com.
            Check("Shared merge: a newer resume (tombstone) wins", afterResume["a.com"].Until == 0);

            // Pruning: old tombstones and expired / earlier-boot pauses drop out.
            var oldTombstone = SitePauses.Tombstone(now - 8 * 86_400_000L, "desktop");
            // a.com is not in this batch but stays, because a merge keeps entries already in the
            // file.
            var pruned = SharedSitePauses.MergeWrite(new[] { KV("t.com", oldTombstone), KV("x.com", expired), KV("o.com", otherBoot) }, "desktop", shared, null);
            Check("Shared prune: old tombstones, expired and earlier-boot pauses dropped", !pruned.ContainsKey("t.com") && !pruned.ContainsKey("x.com") && !pruned.ContainsKey("o.com") && pruned.ContainsKey("a.com"));

            // Cap: at most 500 entries, newest kept.
            var many = Enumerable.Range(0, 520).Select(i => SelfTestPause.KV("s" + i + ".com", new SitePauseEntry { Until = now + 3_600_000, Mode = "1h", At = now, UpdatedAt = now + i })).ToList();
            // The file ends up with more than 500 candidates, so the oldest by UpdatedAt, s0.com
            // among them, must drop out.
            var capped500 = SharedSitePauses.MergeWrite(many, "browser", shared, null);
            check("Shared file capped at 500 entries (newest kept)", capped500.Count == 500 && capped500.ContainsKey("s519.com") && !capped500.ContainsKey("s0.com"), capped500.Count.ToString());

            // Native Messaging path: syncPauses merges the browser's entries and answers with the
            // shared file. Boot is stamped into entries that need one, and the source is set to the browser.
            File.Delete(shared);
            NativeHost.PausesPathOverride = shared;
            // Handle takes one message as JSON text and returns the reply as JSON text.
            var reply = NativeHost.Handle(new JsonObject
            {
                ["type"] = "syncPauses",
                ["pauses"] = new JsonObject
                {
                    ["example.org"] = new JsonObject { ["until"] = -1, ["mode"] = "restart", ["security"] = false, ["at"] = now, ["updatedAt"] = now, ["source"] = "desktop" },
                    ["app:evil"] = new JsonObject { ["until"] = now + 60_000, ["mode"] = "15m", ["at"] = now, ["updatedAt"] = now },
                },
            }.ToJsonString());
            var replyJson = JsonNode.Parse(reply) as JsonObject;
            var replyPause = replyJson?["pauses"] as JsonObject;
            // The reply must be ok and carry example.org. The 'app:' entry is refused, just as in
            // direct shared-file writes.
            check("syncPauses replies ok with the merged pauses", replyJson?["ok"]?.GetValue<bool>() == true && replyPause?["example.org"] != null && replyPause["app:evil"] == null, replyJson?.ToJsonString() ?? "");
            var stampedEntry = replyPause?["example.org"] as JsonObject;
            // The 'desktop' source in the message is replaced with 'browser', and a bootAt is
            // added because the 'restart' entry arrived without one.
            Check("syncPauses marks browser entries and stamps the boot for 'until restart'", stampedEntry?["source"]?.GetValue<string>() == "browser" && stampedEntry["bootAt"] != null);
            var onDisk = SharedSitePauses.Read(shared);
            // Being active against the current boot shows that the stamped boot is this session's.
            Check("syncPauses writes site-pauses.json", onDisk.ContainsKey("example.org") && SitePauses.IsActive(onDisk["example.org"], now, boot, allOn));
            // Resume from the tray sends a tombstone, which should hand the resume back to the browser.
            SharedSitePauses.MergeWrite(new[] { KV("example.org", SitePauses.Tombstone(now + 1, "desktop")) }, "desktop", shared, null);
            // An empty pauses object merges nothing, so the reply is simply the file's current
            // content.
            var resumed = JsonNode.Parse(NativeHost.Handle("{\"type\":\"syncPauses\",\"pauses\":{}}")) as JsonObject;
            Check("syncPauses hands a desktop resume back to the browser", resumed?["pauses"]?["example.org"]?["until"]?.GetValue<long>() == 0 && resumed!["pauses"]!["example.org"]!["source"]?.GetValue<string>() == "desktop");
            // Malformed entries are ignored, not crashed on.
            var bad = JsonNode.Parse(NativeHost.Handle("{\"type\":\"syncPauses\",\"pauses\":{\"x.com\":{\"until\":\"soon\"}}}")) as JsonObject;
            check("syncPauses ignores malformed entries", bad?["ok"]?.GetValue<bool>() == true && bad["pauses"]?["x.com"] == null, bad?.ToJsonString() ?? "");

            // The tray app side: another app's website pauses are picked up from the shared file.
            var merged = SitePauses.Merge(new Dictionary<string, SitePauseEntry>(StringComparer.Ordinal), SharedSitePauses.Read(shared), true);
            Check("Tray app merges website pauses from the shared file", merged.Contains("example.org"));
        }
        catch (Exception e)
        {
            // Any exception becomes a single failed check carrying the stack text. The remaining
            // checks in the try block do not run.
            check("Site pause self-tests ran without errors", false, e.ToString());
        }
        finally
        {
            SettingsStore.DirOverride = prevDir;
            NativeHost.PausesPathOverride = prevShared;
            // Errors while deleting are ignored so cleanup cannot fail the run.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Shorthand for building the key-entry pairs that MergeWrite takes as input.
    /// </summary>
    private static KeyValuePair<string, SitePauseEntry> KV(string key, SitePauseEntry entry) => new(key, entry);
}
