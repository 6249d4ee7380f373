namespace BravoVel.Desktop.Tests;

public class FoundationTests
{
    [Fact]
    public void Settings_survive_a_save_and_a_reload()
    {
        using var dir = new TempDir();
        var store = new SettingsStore();
        store.Load();
        // Edit a clone and hand it to Replace, so Current is never changed in place.
        var edited = store.Current.Clone();
        edited.MinSeverity = "high";
        edited.Categories["PII"] = false;
        edited.Allowlist.Add("ok@example.com");
        edited.CustomRules.Add(new CustomRule { Id = "ticket", Name = "Ticket", Pattern = "TCK-\\d+" });
        store.Replace(edited);

        // A fresh store has to read the saved file from disk.
        var loaded = new SettingsStore().Load();
        Assert.Equal("high", loaded.MinSeverity);
        Assert.Equal(Severity.High, loaded.MinSeverityEnum);
        Assert.False(loaded.Categories["pii"]);          // the case-insensitive comparer survives loading
        Assert.Equal(["ok@example.com"], loaded.Allowlist);
        Assert.Equal("TCK-\\d+", Assert.Single(loaded.CustomRules).Pattern);
    }

    [Fact]
    public void A_corrupt_settings_file_loads_as_defaults()
    {
        using var dir = new TempDir();
        File.WriteAllText(SettingsStore.FilePath, "{ not json");
        var loaded = new SettingsStore().Load();
        // Unparseable JSON loads as defaults: no property differs from a new AppSettings.
        Assert.Empty(SettingsStore.DiffKeys(new AppSettings(), loaded));
    }

    [Fact]
    public void Clone_is_deep_and_DiffKeys_names_exactly_the_changed_properties()
    {
        var a = new AppSettings();
        var b = a.Clone();
        b.MinSeverity = "low";
        b.Packs["web3"] = false;
        b.Snoozes["det:email@slack"] = -1;
        // The original dictionary stays empty, so Clone copied it rather than sharing it.
        Assert.Empty(a.Packs);
        // Only the changed properties are named, and in exactly this order.
        Assert.Equal(["Packs", "MinSeverity", "Snoozes"], SettingsStore.DiffKeys(a, b));
    }

    [Fact]
    public void Signed_files_verify_tampered_ones_are_invalid_and_old_unsigned_ones_are_legacy()
    {
        using var dir = new TempDir();
        var file = Path.Combine(dir.Path, "shared.json");
        File.WriteAllText(file, "{}");
        // Before any key exists, Verify reports NoKey.
        Assert.Equal(SharedIntegrity.Check.NoKey, SharedIntegrity.Verify("x|1", null, file));

        var sig = SharedIntegrity.Sign("x|1", file);
        Assert.Equal(SharedIntegrity.Check.Valid, SharedIntegrity.Verify("x|1", sig, file));
        Assert.Equal(SharedIntegrity.Check.Invalid, SharedIntegrity.Verify("x|2", sig, file));
        File.WriteAllText(file, "{}");                   // written after the key: no excuse for lacking a signature
        Assert.Equal(SharedIntegrity.Check.Unsigned, SharedIntegrity.Verify("x|1", "", file));

        // Backdated 30 days, the unsigned file now predates the key and counts as Legacy rather
        // than Unsigned.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-30));
        Assert.Equal(SharedIntegrity.Check.Legacy, SharedIntegrity.Verify("x|1", null, file));
        // The key file must be readable by its owner only.
        Assert.True(SharedIntegrity.IsOwnerOnly(SharedIntegrity.KeyPath));
    }

    [Fact]
    public void History_chains_events_and_reports_an_edit_on_disk()
    {
        using var dir = new TempDir();
        var history = new HistoryStore();
        history.Load();
        // A null WindowTitle must not break adding or chaining the event.
        history.Add(new HistoryEvent { App = "slack", Action = "masked", Severity = "High", Count = 1, Categories = ["secret"], WindowTitle = null! });
        history.Add(new HistoryEvent { App = "chatgpt", Action = "sent", Severity = "Medium", Count = 2, Categories = ["pii"] });
        Assert.True(history.Verify().Ok);
        // Only "masked" counts toward TotalBlocked, while "sent" does not.
        Assert.Equal(1, history.Data.TotalBlocked);

        // One field is changed on disk without rehashing, so the chain check names sequence 1 as
        // the first broken link.
        File.WriteAllText(HistoryStore.FilePath, File.ReadAllText(HistoryStore.FilePath).Replace("\"chatgpt\"", "\"notepad\""));
        var reloaded = new HistoryStore();
        reloaded.Load();
        var check = reloaded.Verify();
        Assert.False(check.Ok);
        Assert.Equal(1, check.FirstBrokenSeq);
    }
}
