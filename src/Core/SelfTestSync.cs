/*
 * Runs an end-to-end self-test of how the desktop app and the browser extension share state:
 * per-browser heartbeats and the coverage decisions drawn from them, the browser fallback Enter
 * policy, three-way merging and validation of synced settings, signed hand-off files, app status,
 * the native host protocol and history paging. Run points SettingsStore at a fresh temp directory
 * and resets the integrity and heartbeat state, so every file it writes, signs, tampers with and
 * reads back lives there. The checks run in order and share that directory, so later sections
 * depend on files left by earlier ones. A finally block restores the old directory and deletes the
 * temp one, and a last check confirms it is gone.
 */
using System.Text.Json.Nodes;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Static test harness with no state of its own; results go only through the callback passed to
/// Run.
/// </summary>
public static class SelfTestSync
{
    // ReSharper disable once ExceptionNotDocumented
    public static void Run(Action<string, bool, string> check)
    {
        Console.WriteLine();
        Console.WriteLine("-- extension / app interplay (per-browser heartbeat, merged settings, signed files) --");
        // The first 10 hex characters of an "N"-format GUID make the directory name unique enough
        // that parallel or leftover runs do not collide.
        var dir = Path.Combine(Path.GetTempPath(), "bravovel-selftest-sync-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        var oldDir = SettingsStore.DirOverride;
        // The old override is saved first so the finally block can put it back even if a check
        // throws.
        SettingsStore.DirOverride = dir;
        // Both resets run before any check so no key or cached heartbeat from the real data
        // directory leaks into the test.
        SharedIntegrity.Reset();
        Heartbeat.Invalidate();
        try
        {
            var now = DateTimeOffset.UtcNow;
            var nowMs = now.ToUnixTimeMilliseconds();

            // --- Per-browser heartbeat dedupe ----------------
            Check("Dedupe: extension on in Chrome → Chrome covered (the app skips its send / paste checks there)",
                Heartbeat.CoverageFor([Entry("chrome")], "chrome.exe", now: now, feature: "promptGuard")
                    == BrowserCoverage.Covered);
            // Coverage is per browser: a Chrome heartbeat says nothing about Edge or Firefox, so
            // both expect None.
            Check("Dedupe: extension only in Chrome → Edge / Firefox NOT covered",
                Heartbeat.CoverageFor([Entry("chrome")], "msedge", now: now, feature: "promptGuard")
                       == BrowserCoverage.None
                && Heartbeat.CoverageFor([Entry("chrome")], "firefox", now: now, feature: "promptGuard")
                       == BrowserCoverage.None);
            // A heartbeat that exists but reports the extension disabled gives Off rather than
            // None, which separates "switched off" from "not installed".
            Check("Dedupe: extension switched off in Chrome → not covered, the app warns",
                Heartbeat.CoverageFor([Entry("chrome", enabled: false, protecting: false)], "chrome", now: now,
                    feature: "promptGuard") == BrowserCoverage.Off);
            Check("Dedupe: on but not protecting (prompt guard off) → not covered",
                Heartbeat.CoverageFor([Entry("chrome", protecting: false)], "chrome", now: now, feature: "promptGuard")
                       == BrowserCoverage.Off);
            // Two fresh Chrome profiles, one enabled and one disabled, are expected to yield Off.
            Check("Dedupe: two Chrome profiles, one off → the app covers Chrome",
                Heartbeat.CoverageFor([Entry("chrome"), Entry("chrome", profile: "p2", enabled: false, protecting: false)],
                    "chrome", now: now, feature: "promptGuard") == BrowserCoverage.Off);
            const string freshnessLabel = "Dedupe: heartbeat older than 150 s → not covered (short TTL); 2 min old still covered";
            var staleEntries = new List<HeartbeatEntry>();
            // 151000 ms is 151 s, one second past the 150 s limit in the label, so this entry
            // counts as absent (None); the 120000 ms (2 min) entry below is still Covered.
            staleEntries.Add(Entry("chrome", at: nowMs - 151000));
            Check(freshnessLabel,
                Heartbeat.CoverageFor(staleEntries, "chrome", now: now, feature: "promptGuard")
                       == BrowserCoverage.None
                && Heartbeat.CoverageFor([Entry("chrome", at: nowMs - 120000)], "chrome", now: now,
                    feature: "promptGuard") == BrowserCoverage.Covered);
            // The disabled "old" profile is 3600000 ms (one hour) old, past the freshness limit,
            // so only the fresh enabled profile counts and the result is Covered.
            Check("Dedupe: a stale profile does not veto a fresh one",
                Heartbeat.CoverageFor([Entry("chrome"), Entry("chrome", enabled: false, profile: "old", at: nowMs - 3600000)], "chrome",
                    now: now, feature: "promptGuard") == BrowserCoverage.Covered);

            // The clipboard toast skips only where a current heartbeat covers it.
            List<HeartbeatEntry> chromeOn = [Entry("chrome")];
            // Turning off only the clickfixGuard feature is meant to keep the clipboard toast
            // while prompt checks in the same browser remain Covered, showing that features are
            // judged one by one.
            var clickfixOff = new Dictionary<string, bool> { ["clickfixGuard"] = false };
            List<HeartbeatEntry> entries = [];
            entries.Add(Entry("chrome", features: clickfixOff));
            Check("Clipboard toast: kept when the extension's ClickFix guard is off there (prompt checks still covered)",
                !Heartbeat.ShouldSkipClipboardToast(entries, now, "chrome")
                && Heartbeat.CoverageFor(entries, "chrome", now: now, feature: "promptGuard") == BrowserCoverage.Covered);
            Check("Clipboard toast: skipped only for the covered browser",
                Heartbeat.ShouldSkipClipboardToast(chromeOn, now, "chrome")
                && !Heartbeat.ShouldSkipClipboardToast(chromeOn, now, "msedge")
                && !Heartbeat.ShouldSkipClipboardToast(chromeOn, now, "WINWORD"));

            // The same context is reused by the browser fallback checks further down.
            var ctx = new MonitorContext("chrome", "chrome", "chrome", []);
            // The Teams context expects null even though its process list is non-empty, because
            // the only heartbeat is for Chrome.
            Check("Dedupe: covered browser found among the input's processes",
                Heartbeat.CoveredBrowser(chromeOn, MonitorPolicy.Candidates(ctx), now) == "chrome"
                && Heartbeat.CoveredBrowser(chromeOn, MonitorPolicy.Candidates(new MonitorContext("Teams", "Teams", "msedgewebview2", ["Teams"])), now) == null);

            // --- New-message heartbeat -------------------------------------
            var fromMsg = NativeHost.HeartbeatFrom(JsonNode.Parse(
                    """{"type":"heartbeat","version":"1.9.0","browser":"chrome","profile":"abc-123","enabled":true,"protecting":true,"features":{"clickfixGuard":false,"x y":true},"protocol":2}""")!
                .AsObject(), "msedge");
            // The feature key "x y" is expected to be dropped while clickfixGuard is kept, so
            // feature names are filtered, not copied wholesale.
            Check("Heartbeat: browser comes from the host's parent process, not the extension's claim",
                fromMsg.Browser == "msedge" && fromMsg.Via == "process" && fromMsg.Profile == "abc-123"
                && fromMsg.Enabled && fromMsg.Protecting && !fromMsg.Feature("clickfixGuard")
                && !fromMsg.Features.ContainsKey("x y") && fromMsg.Protocol == 2,
                $"{fromMsg.Browser} {fromMsg.Via}");
            // A null parent-process name forces the fallback to the reported browser, and the
            // path-like profile id "../../x" must not reach storage.
            var notGoing = NativeHost.HeartbeatFrom(JsonNode.Parse(
                    """{"type":"heartbeat","version":"1.9.0","browser":"brave","profile":"../../x","enabled":false}""")!
                .AsObject(), null);
            // Protecting is expected false even though the message omits it, because the extension
            // reported enabled:false.
            Check("Heartbeat: reported browser as fallback; bad profile id → default; enabled:false recorded",
                notGoing.Browser == "brave" && notGoing.Via == "reported" && notGoing.Profile == "default"
                && !notGoing.Enabled && !notGoing.Protecting);
            // A message with only a version stands for an extension older than the
            // enabled/protecting fields.
            var oldExt = NativeHost.HeartbeatFrom(JsonNode.Parse(
                    """{"type":"heartbeat","version":"1.8.0"}""")!.AsObject(), "chrome");
            Check("Heartbeat: an older extension (version only) counts as on (it only synced while running)",
                oldExt.Enabled && oldExt.Protecting && oldExt.Browser == "chrome");

            // --- Per-browser file + signing ---------------------------------
            Heartbeat.Record(Entry("chrome"));
            Heartbeat.Record(Entry("chrome", profile: "p2", enabled: false, protecting: false));
            Heartbeat.Record(Entry("firefox"));
            // Invalidate precedes each read in this section that must reflect the file as written
            // or altered on disk.
            Heartbeat.Invalidate();
            var all = Heartbeat.ReadAll();
            var rawFile = File.ReadAllText(Heartbeat.FilePath);
            // all.Count == 3 shows that the two Chrome profiles are kept as separate entries, not
            // overwritten by browser name.
            Check("Heartbeats: one entry per browser profile, signed file", all.Count == 3 && rawFile.Contains("\"sig\""),
                all.Count.ToString());
            // Status lines are grouped per browser, so three entries give two lines; Chrome is
            // Lost because its p2 profile is off.
            Check("Heartbeats: status lines per browser (Chrome off in one profile → warn, Firefox on)",
                Heartbeat.StatusLines(now) is { Count: 2 } lines
                && lines.Any(l => l.Text.StartsWith("Chrome", StringComparison.Ordinal) && l.Lost)
                && lines.Any(l => l.Text.StartsWith("Firefox", StringComparison.Ordinal) && !l.Lost),
                string.Join(" | ", Heartbeat.StatusLines(now)!.Select(l => l.Text)));
            // Flipping one field leaves valid JSON but breaks the signature, so the whole file
            // must be rejected rather than partly trusted.
            var tamperedHeartbeats = rawFile.Replace("\"enabled\":false", "\"enabled\":true");
            File.WriteAllText(Heartbeat.FilePath, tamperedHeartbeats);
            Heartbeat.Invalidate();
            Check("Heartbeats: a tampered file is ignored (no coverage, flagged)",
                Heartbeat.ReadAll().Count == 0 && Heartbeat.LastRejected, "");
            // This body has a well-formed entry with a current timestamp but no "sig" field, so
            // only the missing signature can cause its rejection.
            File.WriteAllText(Heartbeat.FilePath,
                """{"entries":{"chrome|x":{"at":""" + SharedIo.NowMs() + ""","browser":"chrome","profile":"x","enabled":true,"protecting":true}}}""");
            Heartbeat.Invalidate();
            Check("Heartbeats: an unsigned file is ignored", Heartbeat.ReadAll().Count == 0, "");

            // --- Browser fallback policy -------------------------------------
            Check("Browser fallback: Enter on an AI chat tab is a prompt",
                MonitorPolicy.EnterModeFor(ctx, MonitorMatch.BrowserFallback, title: "New chat - Claude - Google Chrome")
                    == EnterMode.Chat
                && MonitorPolicy.EnterModeFor(ctx, MonitorMatch.BrowserFallback, title: "ChatGPT - Brave")
                    == EnterMode.Chat);
            // With no title at all the mode is Document as well, so an unknown page never gets
            // prompt handling on Enter.
            Check("Browser fallback: any other page is paste-only (Enter is a new line)",
                MonitorPolicy.EnterModeFor(ctx, MonitorMatch.BrowserFallback, title: "Inbox (3) - Gmail - Google Chrome")
                    == EnterMode.Document
                && MonitorPolicy.EnterModeFor(ctx, MonitorMatch.BrowserFallback) == EnterMode.Document);

            // --- Synced settings -------------------------------------------
            Check("Merge: first sync (no base) is a union",
                SharedSettings.Merge(null, Model(["alpha@x.test", "shared.example"]),
                        Model(["shared.example", "app-only.test"]), false).Allowlist
                    .SequenceEqual(["alpha@x.test", "shared.example", "app-only.test"]));
            // Base has one.test; each side adds a different entry; a three-way merge keeps both
            // additions. The comparison is sorted so it does not depend on output order.
            var merged = SharedSettings.Merge(Model(["one.test"]), Model(["one.test", "app-added.test"]),
                Model(["one.test", "browser-added.test"]), true);
            Check("Merge: an entry added on each side survives (no last-writer-wins loss)",
                merged.Allowlist.OrderBy(x => x).SequenceEqual(["app-added.test", "browser-added.test", "one.test"]),
                string.Join(",", merged.Allowlist));
            // Each side deletes a different entry relative to the base, and both deletions apply,
            // leaving only keep.test.
            Check("Merge: an entry removed on one side is removed",
                SharedSettings.Merge(Model(["keep.test", "drop-here.test", "drop-there.test"]),
                    Model(["keep.test", "drop-there.test"]), Model(["keep.test", "drop-here.test"]), false).Allowlist
                    .SequenceEqual(["keep.test"]));
            // Trace against the base: MinSeverity changes only on the third side (high wins);
            // Language changes on both sides, and with the last argument true the second side's
            // "de" is expected; pii changes only on the second side (false); network only on the
            // third (false).
            var mixed = SharedSettings.Merge(new SharedSettingsModel
            {
                MinSeverity = "medium", Language = "auto",
                Categories = new Dictionary<string, bool>
                {
                    ["pii"] = true, ["network"] = true,
                },
            }, new SharedSettingsModel
            {
                MinSeverity = "medium", Language = "de",
                Categories = new Dictionary<string, bool>
                {
                    ["pii"] = false, ["network"] = true,
                },
            }, new SharedSettingsModel
            {
                MinSeverity = "high", Language = "fr",
                Categories = new Dictionary<string, bool>
                {
                    ["pii"] = true, ["network"] = false,
                },
            }, true);
            Check("Merge: a value changed on one side wins; both changed → the newer change",
                mixed.MinSeverity == "high" && mixed.Language == "de" && !mixed.Categories["pii"]
                && !mixed.Categories["network"], "");
            // Both rules share Id "p" and differ only in severity, so they count as one rule
            // edited on one side.
            var ruleA = new CustomRule { Id = "p", Name = "Project", Pattern = "PRJ-\\d{4}", Severity = "high" };
            var ruleB = new CustomRule { Id = "p", Name = "Project", Pattern = "PRJ-\\d{4}", Severity = "critical" };
            const string customRuleLabel = "Merge: an edited custom rule replaces the old one";
            // Base and third side hold ruleA, the second side holds ruleB, so the edit wins and no
            // duplicate rule with the same Id is kept.
            var mergedRules = SharedSettings.Merge(new SharedSettingsModel { CustomRules = [ruleA] },
                new SharedSettingsModel { CustomRules = [ruleB] },
                new SharedSettingsModel { CustomRules = [ruleA] }, false).CustomRules;
            Check(customRuleLabel,
                mergedRules is { Count: 1 } && mergedRules[0].Severity == "critical", "");

            // The first desktop sync, with no base, writes the initial shared settings that the
            // browser push below builds on.
            var firstSync = new SharedSettingsModel { MinSeverity = "medium", Allowlist = ["one.test"] };
            SharedSettings.SyncFromDesktop(null, firstSync, true);
            var afterSame = SharedSettings.Read()!;
            var sameSync = new SharedSettingsModel
                { MinSeverity = "medium", Allowlist = ["one.test", "tray-not-sensitive.test"] };
            // The browser push must be built from afterSame: its ifUpdatedAt matches the stored
            // timestamp and its updatedAt is 10 ms newer, so it applies before the desktop's
            // second sync.
            var browserPushed = SelfTestSync.Json("""{"type":"pushSettings","updatedAt":"""
                                                  + (afterSame.UpdatedAt + 10) + ""","ifUpdatedAt":""" + afterSame.UpdatedAt
                                                  + ""","settings":{"minSeverity":"medium","allowlist":["one.test","browser-not-sensitive.test"]}}""");
            // Passing firstSync as the base lets the desktop side's diff add only
            // tray-not-sensitive.test, which is then merged with the browser's entry already in
            // the file.
            var conflictSync = SharedSettings.SyncFromDesktop(firstSync, sameSync, true);
            var afterSync = SharedSettings.Read()!;
            // AppliedKeys is expected to list only allowlist, the one key either side changed, and
            // Source to be desktop, since the desktop write came last.
            Check("Sync: app and browser 'Not sensitive' entries both survive",
                (bool?)browserPushed["applied"] == true
                && afterSync.Settings.Allowlist.OrderBy(x => x).SequenceEqual(["browser-not-sensitive.test", "one.test", "tray-not-sensitive.test"])
                && conflictSync.AppliedKeys.SequenceEqual(["allowlist"])
                && afterSync.Source == "desktop",
                string.Join(",", afterSync.Settings.Allowlist));

            // --- Validation ------------------------------------------------
            List<string> dropped = [];
            // Every field here carries bad input: an unknown language, upper-case severity, an
            // invalid category key, short and duplicate allowlist entries, a regex that does not
            // compile, a bad rule severity and 2500 disabled detectors.
            var input = SharedSettings.Clean(new SharedSettingsModel
            {
                Enabled = false, Language = "xx-<b>", MinSeverity = "HIGH",
                Categories = new Dictionary<string, bool> { ["pii"] = false, ["bad key!"] = true },
                Allowlist = [".", "ab", "abcd", "ABCD", "ok-value.test"],
                CustomRules = [new CustomRule { Pattern = "(" }, new CustomRule { Pattern = "A\\d+", Severity = "nope" }],
                DisabledDetectors = Enumerable.Range(0, 2500).Select(i => "d" + i).ToList(),
            }, dropped);
            // Enabled must be null after cleaning whatever was sent, so the setting that switches
            // protection off can never arrive through sync.
            Check("Validation: enabled never arrives, bad language / severity / keys dropped",
                input.Enabled is null && input.Language is null && input.MinSeverity == "high"
                && input.Categories.Count == 1 && !input.Categories["pii"]);
            // A short allowlist entry swallows a match like "1234" and silently
            // disables the mask — a browser extension must not be able to switch protection off.
            Check("Validation: allowlist entries under 4 chars dropped (one character would silence almost everything)",
                input.Allowlist.SequenceEqual(["abcd", "ok-value.test"]) && dropped.Contains("too-short:allowlist"),
                string.Join(",", input.Allowlist));
            // Of the two rules, "(" fails to compile and is dropped; the other's "nope" severity
            // becomes "high". The 2500 detector ids are cut to 2000.
            Check("Validation: rules whose regex does not compile dropped, severity normalised, lists capped",
                input.CustomRules is { Count: 1 } && input.CustomRules[0].Severity == "high"
                && input.DisabledDetectors.Count == 2000 && dropped.Contains("rule-regex"),
                "");
            // updatedAt is 100000 ms ahead of now, so this push is newer than anything stored;
            // with no ifUpdatedAt the stored allowlist is expected to become exactly the one valid
            // entry.
            var hostIn = Json("""{"type":"pushSettings","updatedAt":""" + (SharedIo.NowMs() + 100000)
                                                                        + ""","settings":{"allowlist":[".","x@y.example"],"enabled":false}}""");
            // The host reply lists the dropped reasons, so the sender learns which values were
            // refused, while the stored file still omits enabled.
            Check("Host: pushSettings validates (short allowlist entry and enabled dropped, reported)",
                (bool?)hostIn["applied"] == true
                && hostIn["dropped"]!.AsArray().Any(d => (string?)d == "too-short:allowlist")
                && SharedSettings.Read()!.Settings.Allowlist.SequenceEqual(["x@y.example"])
                && SharedSettings.Read()!.Settings.Enabled is null,
                hostIn.ToJsonString());

            // --- Signed hand-off files -------------------------------------
            Check("Integrity: shared-settings.json is signed", File.ReadAllText(SharedSettings.FilePath).Contains("\"sig\""));
            // This edits the signed file left by the pushSettings check; swapping one allowlist
            // value keeps the JSON valid but breaks the signature.
            var tampered = File.ReadAllText(SharedSettings.FilePath).Replace("x@y.example", "e");
            File.WriteAllText(SharedSettings.FilePath, tampered);
            // Rejection must surface in two places: Read returns null with the reason "Invalid",
            // and pullSettings sends null settings plus the same reason to the extension.
            Check("Integrity: an edited shared-settings.json is ignored (pullSettings answers null + rejected)",
                SharedSettings.Read() is null && SharedSettings.LastRejected == "Invalid"
                && Json("""{"type":"pullSettings"}""") is { } pulled && pulled["settings"] is null
                && (string?)pulled["rejected"] == "Invalid",
                SharedSettings.LastRejected ?? "");
            // A file without a signature, written after the key exists, is rejected as "Unsigned",
            // a reason distinct from a bad signature.
            File.WriteAllText(SharedSettings.FilePath,
                """{"updatedAt":5,"source":"browser","settings":{"allowlist":["e"]}}""");
            Check("Integrity: an unsigned file written after the key exists is ignored",
                SharedSettings.Read() is null && SharedSettings.LastRejected == "Unsigned", "");

            // Upgrade compatibility: a legacy unsigned file we wrote ourselves (mtime older than
            // the key) is accepted once so an upgrade never drops a user's allowlist.
            File.SetLastWriteTimeUtc(SharedSettings.FilePath, DateTime.UtcNow.AddDays(-30));
            File.SetCreationTimeUtc(SharedIntegrity.KeyPath, DateTime.UtcNow.AddDays(-1));
            const string unsignedLabel = "Integrity: an unsigned file from before the upgrade is accepted once";
            // UpdatedAt 5 matches the unsigned body written above, proving the legacy file itself
            // was read and not a fallback.
            var legacyUnsigned = SharedSettings.Read();
            Check(unsignedLabel,
                legacyUnsigned is not null && legacyUnsigned.UpdatedAt == 5, "");
            const string writeFollowsLabel = "Integrity: a newer signed write replaces a rejected file";
            // A fresh signed write from the browser source must replace the rejected file and read
            // back as trusted.
            Check(writeFollowsLabel,
                SharedSettings.TryWrite(new SharedSettingsModel { MinSeverity = "low" }, SharedIo.NowMs(), "browser").Written
                && SharedSettings.Read() is { } nowTrusted && nowTrusted.Source == "browser",
                "");

            // The per-install key itself is DPAPI-protected at rest and owner-only.
            var keyBytes = File.ReadAllBytes(SharedIntegrity.KeyPath);
            Check("Integrity: the per-install key is DPAPI-protected at rest and owner-only",
                keyBytes.Length > 32 && SharedIntegrity.Key() is { Length: 32 } key
                && !keyBytes.SequenceEqual(key)
                && SharedIntegrity.IsOwnerOnly(SharedIntegrity.KeyPath), keyBytes.Length.ToString());
            Check("Integrity: shared files are owner-only",
                SharedIntegrity.IsOwnerOnly(SharedSettings.FilePath)
                && SharedIntegrity.IsOwnerOnly(Heartbeat.FilePath),
                "");

            // The null second argument is passed unchanged; the record is a linked state written
            // from the browser source.
            SharedCompanyLink.TryWrite(
                new SharedCompanyLinkRecord { Id = "VG-ABCD-EFGH-JKMN", UpdatedAt = 5000, Source = "browser", Linked = true },
                null);
            var linkRaw = File.ReadAllText(SharedCompanyLink.DefaultPath);
            const string linkSigLabel = "Integrity: company-link.json is signed; pullCompanyLink never returns the signature";
            // The file on disk carries a signature, yet the pullCompanyLink reply must not contain
            // "sig" anywhere in its JSON text.
            Check(linkSigLabel,
                linkRaw.Contains("\"sig\"")
                && SharedCompanyLink.Read() is { Linked: true }
                && !Json("""{"type":"pullCompanyLink"}""").ToJsonString().Contains("sig"));
            // Flipping linked to false without re-signing forges an unlink; the read must fail as
            // "Invalid" and pullCompanyLink must return no link.
            File.WriteAllText(SharedCompanyLink.DefaultPath, linkRaw.Replace("\"linked\":true", "\"linked\":false"));
            Check("Integrity: a forged company unlink is ignored",
                SharedCompanyLink.Read() is null && SharedCompanyLink.LastRejected == "Invalid"
                && Json("""{"type":"pullCompanyLink"}""")["link"] is null,
                "");

            // --- App status -------------------------------------------------
            AppStatus.Write(enabled: true, paused: true, companyLinked: false);
            // The signature is stripped from what Read returns: the check expects no "sig" key in
            // the parsed status.
            var status = AppStatus.Read();
            Check("App status: written signed, read back (paused → not protecting)",
                status?["paused"]?.GetValue<bool>() == true && status["protecting"]?.GetValue<bool>() == false
                && status["sig"] is null);
            File.WriteAllText(AppStatus.FilePath, File.ReadAllText(AppStatus.FilePath)
                .Replace("\"paused\":true", "\"paused\":false"));
            Check("App status: a tampered file is not believed", AppStatus.Read() is null, "");

            // --- Protocol version --------------------------
            var hello = Json("""{"type":"hello","version":"1.9.0","protocol":2}""");
            Check("hello: protocol 2 and the rules version (version skew visible)",
                (int?)hello["protocol"] == 2
                && !string.IsNullOrEmpty((string?)hello["rulesVersion"]), hello.ToJsonString());

            // --- Browser history: 'Clear browser events' removes
            //     exactly the local test-page events and no browser network event.
            BrowserEventStore.Append(
                JsonNode.Parse("""{"at":1,"hash":"t1","site":"127.0.0.1","kind":"prompt","action":"intercepted"}""")!,
                JsonNode.Parse("""{"at":2,"hash":"t2","site":"localhost","kind":"paste","action":"masked"}""")!,
                JsonNode.Parse("""{"at":3,"hash":"r1","site":"chatgpt.com","kind":"prompt","action":"masked"}""")!);
            // RemoveWhere returns how many events it removed; the check also reads the store to
            // confirm only the chatgpt.com event remains.
            var removedLocal = BrowserEventStore.RemoveWhere(BrowserEventStore.IsLocalTestEvent);
            Check("History: 'Clear browser events' can remove only the local test-page events",
                removedLocal == 2
                && BrowserEventStore.ReadObjects().Select(o => (string?)o["site"]).SequenceEqual(["chatgpt.com"]),
                removedLocal.ToString());

            // --- History paging: pullEvents pages in time order,
            //     so repeated pulls reach every event.
            var hist = new HistoryStore();
            hist.Load();
            // Seven events one minute apart (minute 0 to 6) with limit 3 need at least three pages
            // to read in full.
            for (var i = 0; i < 7; i++)
            {
                hist.Add(new HistoryEvent
                {
                    Ts = new DateTime(2026, 10, 3, 9, i, 0, DateTimeKind.Utc).ToString("o"),
                    App = "claude", WindowTitle = "Claude", Action = "masked", Severity = "High", Count = 1,
                    Categories = ["secret"], DetectorIds = ["aws_access_key"],
                    MaskedPreview = "aws_access_key:[REDACTED:AWS_ACCESS_KEY]",
                });
            }

            var seen = new List<string>();
            long since = 0;
            int pages;
            // The loop is capped at 10 pages so a reply that keeps saying more:true cannot hang
            // the self-test.
            for (pages = 0; pages < 10; pages++)
            {
                var page = Json($"{{\"type\":\"pullEvents\",\"since\":{since},\"limit\":3,\"order\":\"asc\"}}");
                var events = page["events"]!.AsArray();
                foreach (var ev in events)
                {
                    // Events are deduplicated by hash, so an event returned on two pages at the
                    // boundary is counted once.
                    if (!seen.Contains((string)ev!["hash"]!)) seen.Add((string)ev["hash"]!);
                }
                // Paging stops when the host reports no more or returns an empty page; otherwise
                // since moves to the last event's "at" value.
                if ((bool?)page["more"] != true || events.Count == 0) break;
                since = (long)events[^1]!["at"]!;
            }

            // A separate first-page request checks the shape of one reply: order echoed,
            // more:true, and ascending timestamps from index 0 to 2.
            var ascFirst = Json("""{"type":"pullEvents","since":0,"limit":3,"order":"asc"}""");
            Check("pullEvents order:asc → oldest first with more:true",
                (string?)ascFirst["order"] == "asc" && (bool?)ascFirst["more"] == true
                && (long)ascFirst["events"]![0]!["at"]! < (long)ascFirst["events"]![2]!["at"]!);
            // pages holds the loop index at the break, so pages >= 2 means at least three
            // requests; the detail string reports pages + 1.
            Check("pullEvents paging returns every event (nothing older than the newest page is lost)",
                seen.Count == 7 && pages >= 2, $"{seen.Count} in {pages + 1} pages");

            // Local helper capturing nowMs, so omitting at means "just now" and the entry is
            // fresh; profile defaults to p1.
            HeartbeatEntry Entry(string browser, bool enabled = true, bool protecting = true,
                string profile = "p1", long? at = null, Dictionary<string, bool>? features = null) => new()
            {
                Browser = browser, Profile = profile, Enabled = enabled, Protecting = protecting, At = at ?? nowMs,
                Version = "1.9.0", Features = features ?? [],
            };
        }
        finally
        {
            // Cleanup restores the saved override and clears the integrity and heartbeat state
            // again so nothing from the temp directory remains cached.
            SettingsStore.DirOverride = oldDir;
            SharedIntegrity.Reset();
            Heartbeat.Invalidate();
            // Delete failures are swallowed here; the check after the finally block reports
            // whether the directory really went away.
            try { Directory.Delete(dir, true); } catch { /* ignore */ }
        }

        Check("Temp data dir removed (sync)", !Directory.Exists(dir), dir);

        // Forwards to the caller's callback, with detail defaulting to an empty string.
        void Check(string name, bool ok, string detail = "") => check(name, ok, detail);
    }

    /// <summary>
    /// Sends one request string through the native host's handler and parses its reply as a JSON
    /// object, the same path an extension message takes.
    /// </summary>
    internal static JsonObject Json(string json) => JsonNode.Parse(NativeHost.Handle(json))!.AsObject();

    /// <summary>
    /// Builds a settings model whose only non-default field is the allowlist, copied from the given
    /// strings.
    /// </summary>
    internal static SharedSettingsModel Model(params string[] allow) => new() { Allowlist = [..allow] };
}
