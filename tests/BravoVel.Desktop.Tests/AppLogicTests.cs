namespace BravoVel.Desktop.Tests;

/// <summary>The App's decisions that sit below the windows: what is scanned, how strictly, and the settings sync round.</summary>
public class AppLogicTests
{
    [Fact]
    public void Categories_and_packs_are_enabled_by_the_settings_and_a_policy_pack_list_overwrites_them()
    {
        var s = new AppSettings();
        // These keys differ in case from the category and pack ids, yet they still turn them off.
        s.Categories["PII"] = false;
        s.Packs["finance"] = false;
        s.Packs["legal"] = false;
        string[] categories = ["pii", "financial", "secret"], packs = ["core", "finance", "legal", "web3"];

        Assert.Equal(["financial", "secret"], s.EnabledCategories(categories).Order());
        Assert.Equal(["core", "web3"], s.EnabledPacks(packs, null).Order());
        // The policy's list overwrites the user's: a pack it names is on although the user turned it off.
        var forced = s.EnabledPacks(packs, AdminPolicy.FromValues(enabledPacks: ["core", "LEGAL"]).EnabledPacks);
        // web3 is on for the user but off here, because the policy does not name it. LEGAL matches
        // legal regardless of case.
        Assert.True(forced.SetEquals(["core", "legal"]));
    }

    [Fact]
    public void A_shared_map_with_a_key_in_two_cases_keeps_the_first_spelling()
    {
        var clean = SharedSettings.Clean(new SharedSettingsModel
        {
            Categories = new() { ["PII"] = false, ["pii"] = true },
            Packs = new() { ["finance"] = true, ["Finance"] = false },
        });
        // PII = false came first and is kept; the later pii = true is dropped.
        Assert.False(Assert.Single(clean.Categories!).Value);
        Assert.Equal("finance", Assert.Single(clean.Packs!).Key);
    }

    [Fact]
    public void Listed_apps_are_protected_every_app_spares_exclusions_and_a_snooze_holds_in_its_app_only()
    {
        var teams = new MonitorContext("ms-teams.exe", null, "msedgewebview2.exe", ["ms-teams"]);
        var notepad = new MonitorContext("notepad.exe", null, null, []);
        Assert.Equal(MonitorMatch.Listed, MonitorPolicy.Decide(teams, ["MS-Teams"], false, []));
        Assert.Equal(MonitorMatch.None, MonitorPolicy.Decide(notepad, ["ms-teams"], false, []));
        Assert.Equal(MonitorMatch.EveryApp, MonitorPolicy.Decide(notepad, [], true, []));
        // An exclusion beats every-app monitoring, and it matches notepad.exe regardless of case.
        Assert.Equal(MonitorMatch.None, MonitorPolicy.Decide(notepad, [], true, ["Notepad.exe"]));

        var s = new AppSettings();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Keys take the form det:<detector>@<app>, with an expiry in Unix milliseconds. The checks
        // below need Normalize to turn Slack.exe into slack.
        s.Snoozes["det:email@" + MonitorPolicy.Normalize("Slack.exe")] = now + 60_000;
        s.Snoozes["det:iban@slack"] = now - 1;          // expired
        s.Snoozes["det:phone@slack"] = -1;              // for ever
        var r = new DetectionResult
        {
            OriginalText = "x",
            Findings = [new("email", "pii", "E-mail", Severity.Medium, 0, 1, "", "full"), new("iban", "financial", "IBAN", Severity.High, 0, 1, "", "full"),
                        new("phone", "pii", "Phone", Severity.Medium, 0, 1, "", "full")],
        };
        // email is snoozed for another minute and phone for ever, while the iban snooze has
        // lapsed, so only iban remains.
        Assert.Equal(["iban"], r.WithoutSnoozed(s, "slack").Findings.Select(f => f.DetectorId));
        // Snoozes held for slack leave every teams finding in place.
        Assert.Equal(3, r.WithoutSnoozed(s, "teams").Findings.Count);
    }

    [Fact]
    public void Per_app_strictness_sets_the_minimum_severity_or_turns_checks_off()
    {
        var s = new AppSettings { MinSeverity = "medium" };
        s.AppStrictness["WhatsApp.exe"] = "relaxed";
        s.AppStrictness["claude"] = " Strict ";
        s.AppStrictness["notepad"] = "off";

        // relaxed raises the floor to High, and strict lowers it to Low after trimming and
        // ignoring case; off gives null. Keys match with or without .exe.
        Assert.Equal(Severity.High, s.MinSeverityFor("whatsapp"));
        Assert.Equal(Severity.Low, s.MinSeverityFor("Claude.exe"));
        Assert.Null(s.MinSeverityFor("notepad"));
        Assert.Equal(Severity.Medium, s.MinSeverityFor("slack"));
    }

    [Fact]
    public void Settings_sync_takes_the_extensions_changes_lets_a_local_change_win_and_then_settles()
    {
        using var dir = new TempDir();
        var now = SharedIo.NowMs();
        SharedSettings.TryWrite(new SharedSettingsModel { MinSeverity = "high", Allowlist = ["ticket-4711"] }, now - 1000, "network");
        var current = new AppSettings { Language = "en" };

        // The first round has no baseline: the extension's values are taken.
        var (first, applied) = SharedSettings.SyncApp(current, null);
        Assert.Equal("high", first.MinSeverity);
        Assert.Equal(["ticket-4711"], first.Allowlist);
        Assert.Contains("MinSeverity", applied);
        Assert.NotNull(first.SharedBase);
        // The next round finds nothing new, so a settings change never starts another.
        Assert.Empty(SettingsStore.DiffKeys(first, SharedSettings.SyncApp(first, null).Settings));

        // Both sides change the level; the extension also adds an allowlist entry.
        var local = first.Clone();
        local.MinSeverity = "low";
        var remote = SharedSettings.Read()!.Settings with { MinSeverity = "critical", Allowlist = ["ticket-4711", "order-0815"] };
        // The stamp is one millisecond past the stored one, so this write counts as newer.
        SharedSettings.TryWrite(remote, SharedSettings.Read()!.UpdatedAt + 1, "network");
        var (merged, _) = SharedSettings.SyncApp(local, null);
        // Both sides changed MinSeverity, and the local value wins. The allowlist changed only on
        // the extension's side, so it is taken.
        Assert.Equal("low", merged.MinSeverity);
        Assert.Equal(["ticket-4711", "order-0815"], merged.Allowlist);
        Assert.Equal("low", SharedSettings.Read()!.Settings.MinSeverity);

        // Settings locked by policy take nothing from the extension.
        SharedSettings.TryWrite(SharedSettings.Read()!.Settings with { MinSeverity = "critical" }, SharedSettings.Read()!.UpdatedAt + 1, "network");
        var (locked, lockedApplied) = SharedSettings.SyncApp(merged, AdminPolicy.FromValues(lockSettings: true));
        // Nothing is applied and the level stays low, although the file now says critical.
        Assert.Empty(lockedApplied);
        Assert.Equal("low", locked.MinSeverity);
    }
}
