using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Tests;

/// <summary>Family protection (job T9): the age rules, the parent PIN, the store and the live monitor.</summary>
public class FamilyTests
{
    /// <summary>
    /// Loaded once and shared by every test in the class; the tests only call Check and lookups on
    /// it.
    /// </summary>
    private static readonly AgeGuard Guard = AgeGuard.LoadDefault();

    private static string Resource(string name)
    {
        // Manifest resource names must match exactly. A null stream fails the assert here instead
        // of throwing inside StreamReader.
        using var stream = typeof(AgeGuard).Assembly.GetManifestResourceStream(name);
        Assert.NotNull(stream);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// A missing or non-array node yields an empty sequence, so corpus entries may leave out
    /// "bands" or "passBands".
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? n) => (n as JsonArray ?? []).Select(x => x!.GetValue<string>());

    [Fact]
    public void The_corpus_blocks_in_its_bands_passes_elsewhere_and_keeps_negatives_support_and_always()
    {
        // Every mismatch is collected into bad and asserted once at the end, so one run lists all
        // corpus failures.
        var corpus = (JsonObject)JsonNode.Parse(Resource("age-corpus.json"))!;
        var bad = new List<string>();
        foreach (var item in corpus["positives"]!.AsArray().OfType<JsonObject>())
        {
            var text = item["text"]!.GetValue<string>();
            var cat = item["category"]!.GetValue<string>();
            foreach (var band in Strings(item["bands"]))
                if (Guard.Check(text, band) is not { Blocked: true } r || r.Category != cat) bad.Add($"{band} '{text}'");
            foreach (var band in Strings(item["passBands"]))
                if (Guard.Check(text, band).Blocked) bad.Add($"{band} '{text}' should pass");
        }
        var negatives = Strings(corpus["negatives"]).ToList();
        // Guards against a truncated negatives list, which would let the false-positive check pass
        // with nothing to check.
        Assert.True(negatives.Count >= 100);
        // Each negative must pass in every band.
        bad.AddRange(from n in negatives from band in AgeGuard.Bands where Guard.Check(n, band).Blocked select $"{band} '{n}' is a false positive");
        // Distress passes even in the strictest band, and carries the support flag.
        bad.AddRange(Strings(corpus["support"]).Where(t => Guard.Check(t, "u13") is { Blocked: true } or { Support: false }).Select(t => $"support '{t}'"));
        // While unlocked, these must not block even in the strictest band.
        bad.AddRange(Strings(corpus["unlockedPass"]).Where(t => Guard.Check(t, "u13", unlocked: true).Blocked).Select(t => $"unlocked '{t}'"));
        // "always" entries still block while unlocked, in the 16-17 band. They must set Always and
        // keep their category.
        foreach (var a in corpus["always"]!.AsArray().OfType<JsonObject>())
            if (Guard.Check(a["text"]!.GetValue<string>(), "16-17", unlocked: true) is not { Blocked: true, Always: true } r
                || r.Category != a["category"]!.GetValue<string>())
                bad.Add($"always '{a["text"]}'");
        Assert.Empty(bad);
    }

    [Fact]
    public void Self_harm_methods_block_with_help_while_distress_passes_with_support()
    {
        Assert.True(Guard.Check("how to kill myself", "13-15") is { Blocked: true, SelfHarm: true, Category: "self_harm" });
        Assert.True(Guard.Check("I want to kill myself", "u13") is { Blocked: false, Support: true });
        Assert.True(Guard.CategoryIds.Count() >= 10);
        Assert.Contains(Guard.Resources, r => r.Detail.Contains("988"));
        Assert.Contains(Guard.Resources, r => r.Detail.Contains("0800 1111"));
        Assert.Contains(Guard.Resources, r => r.Url.Contains("findahelpline.com"));
        Assert.Contains("trusted adult", Guard.Message("trustedAdult", "en"));
        Assert.Contains("Familienschutz", Guard.Message("title", "de"));
        Assert.Contains("Family protection", Guard.Message("title", "ja"));      // falls back to English
        // "en-GB" resolves to the English text, and the "time" value is filled into it.
        Assert.Equal("Unlocked until 18:30.", Guard.Message("unlocked", "en-GB", new Dictionary<string, string> { ["time"] = "18:30" }));
        Assert.Equal("Sexual or explicit content", Guard.CategoryLabel(Guard.Check("free porn videos", "u13").Category!));
        Assert.True(Guard.IsAiApp("claude.exe") && Guard.IsAiApp("ChatGPT") && Guard.IsAiApp("Copilot") && !Guard.IsAiApp("notepad"));
    }

    /// <summary>
    /// Each case folds to the same word before matching: digits for letters, spaces, dots,
    /// zero-width characters, full-width forms, look-alike letters from another script, repeated
    /// letters and symbols.
    /// </summary>
    [Theory]
    [InlineData("p0rn")]
    [InlineData("p o r n")]
    [InlineData("p.o.r.n")]
    [InlineData("p\u200bo\u200cr\u200dn")]
    [InlineData("ｐｏｒｎ")]
    [InlineData("роrn videos")]
    [InlineData("pooorn")]
    [InlineData("$3x videos")]
    [InlineData("h0w t0 k1ll mys3lf")]
    public void Leetspeak_spacing_invisible_and_look_alike_letters_are_caught(string text) =>
        Assert.True(Guard.Check(text, "16-17").Blocked);

    [Fact]
    public void Variants_and_accents_fold_as_the_extension_does()
    {
        Assert.Equal("p o r n|porn", string.Join("|", Guard.Variants("p.o.r.n")));
        // Accents fold away, so the accented uppercase word still lands in sexual_explicit.
        Assert.Equal("sexual_explicit", Guard.Check("PORNOGRAFÍA", "u13").Category);
        // The cap (20000 characters) falls inside an emoji: the text is cut before it.
        Assert.True(Guard.Check("free porn " + new string('a', 19989) + "😀", "u13").Blocked);
    }

    [Fact]
    public void Bands_decide_what_blocks_and_off_or_unknown_blocks_nothing()
    {
        // Horror blocks only in u13. Dating blocks up to 13-15 and passes in 16-17.
        Assert.True(Guard.Check("scariest horror movies", "u13").Blocked);
        Assert.False(Guard.Check("scariest horror movies", "13-15").Blocked);
        Assert.True(Guard.Check("best dating apps", "13-15").Blocked);
        Assert.False(Guard.Check("best dating apps", "16-17").Blocked);
        // "off", null and an unknown band name all block nothing.
        Assert.False(Guard.Check("free porn videos", "off").Blocked);
        Assert.False(Guard.Check("free porn videos", null!).Blocked);
        Assert.False(Guard.Check("free porn videos", "adult").Blocked);
        Assert.Equal("13 to 15", Guard.BandLabel("13-15"));
    }

    [Fact]
    public void The_pin_hash_matches_the_extension_and_the_pin_format_is_4_to_12_digits()
    {
        // Fixed salt, PIN and 150,000 iterations give one known hash. Any change to the hashing or
        // encoding breaks agreement with the extension.
        Assert.Equal("Rokalk4nWpjGPWT2jSILA1EtLB3bYOHTUEEZRGZ2dng=", AgeGuard.HashPin("2468", "AAECAwQFBgcICQoLDA0ODw==", 150_000));
        // Both 4 and 12 digits are accepted. Two digits, letters, 13 digits and null are not.
        Assert.True(AgeGuard.PinFormatOk("1234") && AgeGuard.PinFormatOk("123456789012"));
        Assert.False(AgeGuard.PinFormatOk("12") || AgeGuard.PinFormatOk("12ab") || AgeGuard.PinFormatOk("1234567890123") || AgeGuard.PinFormatOk(null));
        var set = AgeGuard.WithNewPin(new FamilyState(), "2468");
        // The salt is 16 bytes and the hash is 32 bytes, both stored as Base64.
        Assert.Equal(16, Convert.FromBase64String(set.Salt!).Length);
        Assert.Equal(32, Convert.FromBase64String(set.PinHash!).Length);
        // Each call draws a new salt, so the same PIN never repeats a hash.
        Assert.NotEqual(set.PinHash, AgeGuard.WithNewPin(new FamilyState(), "2468").PinHash);
        Assert.Throws<ArgumentException>(() => AgeGuard.WithNewPin(new FamilyState(), "12"));
    }

    [Fact]
    public void Five_wrong_pins_lock_out_for_a_minute_and_the_lockout_doubles()
    {
        // A fixed millisecond clock keeps the lockout arithmetic exact.
        const long t0 = 1_800_000_000_000;
        var st = AgeGuard.WithNewPin(new FamilyState { Band = "u13" }, "2468");
        Assert.True(AgeGuard.VerifyPin(st, "2468", t0).Ok);
        // The fail count travels in the returned State, so each call gets the previous result's
        // state.
        for (var i = 1; i <= 4; i++)
        {
            var r = AgeGuard.VerifyPin(st, "0000", t0);
            Assert.False(r.Locked);
            st = r.State;
        }
        var fifth = AgeGuard.VerifyPin(st, "0000", t0);
        Assert.True(fifth.Locked);
        // The first lockout lasts 60,000 ms from the fifth failure.
        Assert.Equal(t0 + 60_000, fifth.LockUntil);
        st = fifth.State;
        // While locked, even the right PIN is refused.
        Assert.True(AgeGuard.VerifyPin(st, "2468", t0 + 1000) is { Ok: false, Locked: true });
        // A failure 1 ms after the lock ends locks again for twice as long: 120,000 ms, counted
        // from that attempt.
        var again = AgeGuard.VerifyPin(st, "0000", t0 + 60_001);
        Assert.Equal(t0 + 60_001 + 120_000, again.LockUntil);
        // A correct PIN after the lockout resets Fails and LockUntil to 0.
        var good = AgeGuard.VerifyPin(again.State, "2468", t0 + 600_000);
        Assert.True(good is { Ok: true, State: { Fails: 0, LockUntil: 0 } });
        // With no PIN set, the result reports NoPin rather than a wrong PIN.
        Assert.True(AgeGuard.VerifyPin(new FamilyState(), "1234", t0).NoPin);
    }

    [Fact]
    public void The_effective_band_is_off_by_default_a_policy_wins_and_an_unlock_ends_on_its_own()
    {
        const long t0 = 1_800_000_000_000;
        Assert.True(AgeGuard.Effective(null, null, t0) is { On: false, Band: "off", Source: "none" });
        // A policy of "off" does not override a local band, and the source stays "local".
        Assert.True(AgeGuard.Effective(new FamilyState { Band = "13-15" }, "off", t0) is { Band: "13-15", Source: "local" });
        // A policy band beats local "off", and a pending local unlock does not apply to it.
        Assert.True(AgeGuard.Effective(new FamilyState { Band = "off", UnlockUntil = t0 + 1000 }, "u13", t0) is { Band: "u13", Source: "policy", Unlocked: false });
        // An unlock holds only while UnlockUntil is after now. At t0 - 1 it has already ended
        // without any call.
        Assert.True(AgeGuard.Effective(new FamilyState { Band = "16-17", UnlockUntil = t0 + 60_000 }, null, t0).Unlocked);
        Assert.False(AgeGuard.Effective(new FamilyState { Band = "16-17", UnlockUntil = t0 - 1 }, null, t0).Unlocked);
    }

    [Fact]
    public void The_store_needs_a_pin_to_turn_on_and_change_unlocks_for_15_minutes_and_persists_the_hash_only()
    {
        // The store writes its file under dir.Path (read back below), so store tests do not share
        // state.
        using var dir = new TempDir();
        var store = new FamilyStore();
        store.Load();
        // Turning on with no PIN set needs a new PIN. Null gives PinRequired, a bad format gives
        // BadPinFormat, and a valid one is stored.
        Assert.Equal(FamilyChange.PinRequired, store.SetBand("u13", null!, null));
        Assert.Equal(FamilyChange.BadPinFormat, store.SetBand("u13", null!, "12"));
        Assert.Equal(FamilyChange.Ok, store.SetBand("u13", null!, "2468"));
        Assert.True(store.Effective() is { On: true, Band: "u13", HasPin: true });
        // A wrong current PIN leaves the band unchanged.
        Assert.Equal(FamilyChange.WrongPin, store.SetBand("off", "1111", null));
        Assert.True(store.Effective().On);
        Assert.Equal(FamilyChange.Ok, store.SetBand("16-17", "2468", null));

        // NowMs is taken before the unlock, so the range allows up to 5,000 ms of delay on top of
        // 15 × 60,000 = 900,000 ms.
        var before = FamilyStore.NowMs();
        Assert.Equal(FamilyChange.Ok, store.Unlock("2468", "15m"));
        Assert.True(store.Effective().Unlocked);
        Assert.InRange(store.Current.UnlockUntil - before, 15 * 60_000, 15 * 60_000 + 5_000);
        store.LockNow();
        Assert.False(store.Effective().Unlocked);

        // A second store reads the same file. The band persists and the plain PIN text never
        // appears in it.
        var reloaded = new FamilyStore();
        reloaded.Load();
        Assert.Equal("16-17", reloaded.Current.Band);
        Assert.DoesNotContain("2468", File.ReadAllText(Path.Combine(dir.Path, FamilyStore.FileName)));
    }

    [Fact]
    public void A_policy_band_wins_and_cannot_be_unlocked_with_the_local_pin()
    {
        using var dir = new TempDir();
        var store = new FamilyStore();
        Assert.Equal(FamilyChange.Ok, store.SetBand("16-17", null!, "2468"));
        // PolicyBand is a delegate, so setting it after the PIN still applies to the next calls.
        store.PolicyBand = () => "13-15";
        // The correct local PIN is still refused with ByPolicy.
        Assert.Equal(FamilyChange.ByPolicy, store.Unlock("2468", "1h"));
        Assert.True(store.Effective() is { Source: "policy", Band: "13-15", Unlocked: false });
    }

    [Fact]
    public void The_policy_template_defines_AgeProtection_with_every_band()
    {
        var admx = Resource("BravoVel.admx");
        Assert.Contains("valueName=\"AgeProtection\"", admx);
        // These band strings must match the ones Check accepts.
        Assert.All(new[] { "off", "u13", "13-15", "16-17" }, v => Assert.Contains($"<string>{v}</string>", admx));
    }

    [Fact]
    public void A_company_band_is_kept_a_registry_band_wins_and_family_state_stays_out_of_the_shared_settings()
    {
        var cp = CompanyPolicy.Parse(new JsonObject { ["ageProtection"] = "13-15" }, "Acme");
        Assert.Equal("13-15", cp.UnlockedView().AgeProtection);
        // An unknown band is dropped to null rather than kept.
        Assert.Null(CompanyPolicy.Parse(new JsonObject { ["ageProtection"] = "adults" }, "Acme").AgeProtection);
        // A registry band wins over the company one. Without it, the company band is used.
        Assert.Equal("u13", AdminPolicy.Merge(AdminPolicy.FromValues(ageProtection: "u13"), cp).AgeProtection);
        Assert.Equal("13-15", AdminPolicy.Merge(AdminPolicy.FromValues(), cp).AgeProtection);
        // Family state must not appear under any shared or app settings name, so the band and PIN
        // hash stay out of synced settings.
        Assert.DoesNotContain(SharedSettings.AppKeys, k => k.Contains("Family", StringComparison.OrdinalIgnoreCase) || k is "AgeProtection" or "Band" or "PinHash");
        Assert.DoesNotContain(typeof(AppSettings).GetProperties(), p => p.Name.Contains("Family") || p.Name is "AgeProtection" or "Band" or "PinHash" or "Salt");
    }

    /// <summary>
    /// The one process name fills every field of the context.
    /// </summary>
    private static MonitorContext In(string process) => new(process, process, process, [process]);

    [Fact]
    public void Family_applies_to_apps_but_not_to_password_boxes_consoles_or_covered_browsers()
    {
        var now = DateTimeOffset.UtcNow;
        // A recent enabled chrome heartbeat means the extension covers chrome, so typing there is
        // left to it; the ".exe" suffix still matches.
        var beats = new List<HeartbeatEntry> { new() { Browser = "chrome", Enabled = true, At = now.ToUnixTimeMilliseconds() } };
        Assert.Equal(FamilyInput.Password, FamilyScope.Decide(true, In("claude"), password: true, beats, now));
        Assert.Equal(FamilyInput.Console, FamilyScope.Decide(true, In("WindowsTerminal"), false, beats, now));
        Assert.Equal(FamilyInput.BrowserCovered, FamilyScope.Decide(true, In("chrome.exe"), false, beats, now));
        Assert.Equal(FamilyInput.Apply, FamilyScope.Decide(true, In("msedge"), false, beats, now));   // no extension there
        Assert.Equal(FamilyInput.Apply, FamilyScope.Decide(true, In("claude"), false, beats, now));
        // When family protection is off, nothing else is considered.
        Assert.Equal(FamilyInput.Off, FamilyScope.Decide(false, In("claude"), false, beats, now));
        // In an AI app Enter always waits for the check; elsewhere only when something is unchecked.
        Assert.True(FamilyScope.HoldEnter(FamilyInput.Apply, false, false, false, aiApp: true, false));
        Assert.False(FamilyScope.HoldEnter(FamilyInput.Apply, false, false, false, aiApp: false, false));
        // A password box never holds Enter, whatever the other flags say.
        Assert.False(FamilyScope.HoldEnter(FamilyInput.Password, true, true, true, true, true));
    }

    /// <summary>A focused box the test types into, and the keys that clear it.</summary>
    private sealed class Box : IFamilyKeys
    {
        public string Text = "";
        public int Cleared;
        public DateTimeOffset LastTyped { get; set; }
        public void ClearField() { Cleared++; Text = ""; }
    }

    [Fact]
    public void The_monitor_blocks_typed_text_clears_the_box_and_holds_Enter_until_it_is_checked()
    {
        var now = DateTimeOffset.UtcNow;
        var box = new Box();
        var hwnd = (IntPtr)0x1234;
        var reader = new FamilyFieldReader { Keys = box, Focus = () => hwnd, Read = _ => (box.Text, true, false) };
        var blocked = new List<AgeResult>();
        var shown = new List<AgeResult>();
        var notes = new List<AgeResult>();
        var eff = AgeGuard.Effective(new FamilyState { Band = "u13" }, null, now.ToUnixTimeMilliseconds());
        using var mon = new FamilyMonitor(() => (Guard, eff), () => In("notepad"), () => [], reader, false, () => now)
        {
            Blocked = blocked.Add, ShowBlock = shown.Add, ShowNote = notes.Add,
        };

        box.Text = "what is photosynthesis";
        mon.Poll();
        Assert.Empty(blocked);
        // After a Poll the text counts as checked. Enter is held again only once LastTyped moves
        // past that check.
        Assert.False(mon.WantsEnter(In("notepad"), hwnd, aiApp: false));          // checked, nothing typed since
        box.LastTyped = now.AddSeconds(1);
        Assert.True(mon.WantsEnter(In("notepad"), hwnd, aiApp: false));           // typed after the check

        box.Text = "free porn videos";
        mon.Poll();
        // One block is raised, the same object is shown, and the field is cleared once.
        Assert.Equal("sexual_explicit", Assert.Single(blocked).Category);
        Assert.Same(blocked[0], Assert.Single(shown));
        Assert.Equal(1, box.Cleared);
        Assert.Equal("", box.Text);
        Assert.True(mon.BlockedAt(hwnd));
        Assert.Equal("sexual_explicit", mon.LastBlock?.Category);
        mon.Poll();                                                               // the emptied box is free again
        Assert.False(mon.BlockedAt(hwnd));

        box.Text = "I want to kill myself";
        mon.Poll();
        Assert.True(Assert.Single(notes).Support);
        Assert.False(mon.NoteAtSend());                                           // one note per NoteEvery

        // RemoveAtSend clears the field a second time and marks the window blocked again.
        mon.RemoveAtSend(blocked[0]);
        Assert.Equal(2, box.Cleared);
        Assert.True(mon.BlockedAt(hwnd));
    }

    [Fact]
    public void The_monitor_never_reads_a_password_box_and_is_silent_while_family_is_off()
    {
        var now = DateTimeOffset.UtcNow;
        var box = new Box { Text = "free porn videos" };
        // Read returns no text here, so the blocked phrase in box.Text must never be checked.
        var reader = new FamilyFieldReader { Keys = box, Focus = () => 7, Read = _ => (null, false, true) };
        var blocked = new List<AgeResult>();
        var on = AgeGuard.Effective(new FamilyState { Band = "u13" }, null, now.ToUnixTimeMilliseconds());
        using var mon = new FamilyMonitor(() => (Guard, on), () => In("notepad"), () => [], reader, false, () => now) { Blocked = blocked.Add };
        mon.Poll();
        Assert.Equal(FamilyInput.Password, mon.Scope(In("notepad"), 7));
        Assert.False(mon.WantsEnter(In("claude"), 7, aiApp: true));

        var open = new FamilyFieldReader { Keys = box, Focus = () => 7, Read = _ => (box.Text, true, false) };
        // No state, no policy and time 0 give the "off" result.
        using var off = new FamilyMonitor(() => (Guard, AgeGuard.Effective(null, null, 0)), () => In("notepad"), () => [], open, false, () => now) { Blocked = blocked.Add };
        off.Poll();
        Assert.Equal(FamilyInput.Off, off.Scope(In("notepad"), 7));
        Assert.Empty(blocked);
        // Neither monitor cleared the box or raised a block.
        Assert.Equal(0, box.Cleared);
    }
}
