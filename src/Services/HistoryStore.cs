using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services;

/// <summary>
/// History is metadata-only (masked previews, never raw matches), capped at 5,000
/// events, stored as plain JSON in your per-user folder — not encrypted at rest.
///
/// Privacy discipline: never log values, only counts and hashes.
/// </summary>
public sealed class HistoryStore
{
    // Older events beyond this cap are pruned and the chain anchor moves forward.
    private const int MaxEvents = 5000;
    /// <summary>
    /// Longer titles become MaxTitle - 1 characters plus "…". A 100-character title ends up 80
    /// characters long.
    /// </summary>
    public const int MaxTitle = 80;
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Dir => SettingsStore.Dir;
    public static string FilePath => Path.Combine(Dir, "history.json");

    public event Action? Changed;

    /// <summary>
    /// Starts at schema 2 so a missing file is never sent through migration.
    /// </summary>
    public HistoryData Data { get; private set; } = new() { SchemaVersion = 2 };

    /// <summary>Glance mode: never writes, and a corrupt file is left untouched.</summary>
    public bool ReadOnly { get; init; }

    public HistoryData Load()
    {
        try
        {
            // Null means there is no file yet, and Data keeps its fresh default.
            var json = SharedIo.ReadText(FilePath);
            if (json is not null)
            {
                var d = JsonSerializer.Deserialize<HistoryData>(json, Opts);
                if (d is not null)
                {
                    // Null lists are normalised before migration or Add touches them.
                    d.Events ??= [];
                    d.CategoryTotals ??= [];
                    if (d.SchemaVersion < 2) Migrate(d);
                    Data = d;
                }
            }
        }
        catch (Exception ex)
        {
            // Corrupt: copy the broken file aside and start fresh, so you never
            // lose the evidence, and a hard failure can't block the app from launching.
            if (!ReadOnly)
                try
                {
                    // The name has one-second precision. A second failure in the same second makes
                    // File.Copy throw, which is swallowed, and loading still starts fresh.
                    var broken = Path.Combine(Dir, $"history.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
                    File.Copy(FilePath, broken);
                    OpsLog.Error("history.unreadable", ex, new { File = Path.GetFileName(broken) });
                }
                catch { }
            // The unreadable file stays on disk until the next Save replaces it.
            Data = new HistoryData { SchemaVersion = 2 };
        }
        return Data;
    }

    /// <summary>
    /// v1 had no chain fields: start from the genesis hash, re-seal the whole log
    /// once, mark every event as legacy and log the migration.
    /// </summary>
    private void Migrate(HistoryData d)
    {
        // Must happen before sealing, since seq and prevHash follow list order.
        d.Events.Reverse(); // v1 wrote newest-first; chain order is oldest-first
        var prev = HistoryChain.Genesis;
        long seq = 0;
        foreach (var e in d.Events)
        {
            if (string.IsNullOrEmpty(e.Ts))
                e.Ts = (e.LegacyTime ?? DateTime.Now).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            e.LegacyTime = null; // one-shot migration residue — never re-emitted
            e.Legacy = true;     // written before the chain existed
            HistoryChain.Seal(e, prev, seq++);
            prev = e.Hash;
        }
        d.AnchorHash = HistoryChain.Genesis;
        d.PrunedCount = 0;
        d.SchemaVersion = 2;
        Data = d;
        // Save returns early when ReadOnly, so in glance mode the migration exists in memory only.
        Save(raiseChanged: false);
        OpsLog.Info("history.migrated", new { d.Events.Count });
    }

    /// <summary>Seals with the next seq, locking prevHash to the current head.</summary>
    public void Add(HistoryEvent e)
    {
        if (string.IsNullOrEmpty(e.Ts))
            e.Ts = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(e.AppVersion)) e.AppVersion = AppInfo.Version;
        // Truncation must happen before Seal, because the title is part of the hash.
        if (e.WindowTitle.Length > MaxTitle)
            e.WindowTitle = e.WindowTitle[..(MaxTitle - 1)] + "…";

        // An empty log links to the anchor: Genesis, or the hash of the last pruned event.
        var prev = Data.Events.Count is > 0 ? Data.Events[^1].Hash : Data.AnchorHash;
        // Seq counts all events ever added. With 12 pruned and 4,990 held, the new seq is 5002.
        HistoryChain.Seal(e, prev, Data.PrunedCount + Data.Events.Count);
        Data.Events.Add(e);

        if (Data.Events.Count > MaxEvents)
        {
            var toPrune = Data.Events.Count - MaxEvents;
            Data.Events.RemoveRange(0, toPrune);
            Data.PrunedCount += toPrune;
            // The first kept event's PrevHash is the hash of the last pruned one, so Verify still
            // links from there.
            Data.AnchorHash = Data.Events[0].PrevHash;
        }
        // Totals are never recomputed, so they still include pruned events.
        foreach (var c in e.Categories)
            Data.CategoryTotals[c] = Data.CategoryTotals.GetValueOrDefault(c) + 1;
        if (e.Action is "masked" or "blocked-clipboard" or "cancelled"
            or "age_block" or "removed" or "usb-blocked" or "print-blocked")
            Data.TotalBlocked++;
        Save();
    }

    public ChainVerification Verify() =>
        HistoryChain.Verify(Data.Events, Data.AnchorHash, Data.PrunedCount);

    /// <summary>
    /// Erases the local record only, then logs how many events were cleared and the
    /// hash of the last event that existed, without retaining any content.
    /// </summary>
    public void Clear()
    {
        var count = Data.Events.Count;
        var head = Data.Events.Count > 0 ? Data.Events[^1].Hash : Data.AnchorHash;
        // Events, totals, the anchor and the pruned count are replaced in one step.
        Data = new HistoryData { SchemaVersion = 2 };
        Save();
        OpsLog.Warn("history.cleared", new { Cleared = count, HeadHash = head });
    }

    // ReadOnly (glance) instances never write, so the on-screen preview never persists.
    private void Save(bool raiseChanged = true)
    {
        if (ReadOnly) return;
        // A failed write is only logged. Data stays in memory, and Changed still fires.
        try { SharedIo.WriteAtomic(FilePath, JsonSerializer.Serialize(Data, Opts)); }
        catch (Exception ex) { OpsLog.Error("history.saveFailed", ex); }
        if (raiseChanged) Changed?.Invoke();
    }
}
