using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Verifiable history (v2): a hash-chained, per-install audit log. Each event's hash
/// is a single SHA-256 over the previous hash plus the event's canonical JSON, so
/// edits, insertions and removals are detectable.
/// </summary>
public static class HistoryChain
{
    /// <summary>
    /// Same length as a lowercase hex SHA-256 digest. It is the prevHash of the first event
    /// whenever there is no anchor.
    /// </summary>
    public static readonly string Genesis = new('0', 64);

    private static readonly JsonWriterOptions WriterOpts = new()
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Canonical form: minified, keys lexicographic, host-culture neutral. The
    /// optional keys (Method, OverrideReason) are written ONLY when non-null.
    /// Never remove or rename fields here; that rule is what keeps your history
    /// verifiable across updates.
    /// </summary>
    public static string CanonicalJson(HistoryEvent e)
    {
        using var ms = new MemoryStream();
        // `using` must close here so the writer flushes into ms before it's read.
        using (var w = new Utf8JsonWriter(ms, WriterOpts))
        {
            // Keys are written in lexicographic order. Hash itself is left out so it never covers
            // its own value, while prevHash and seq are included.
            w.WriteStartObject();
            w.WriteString("action", e.Action);
            w.WriteString("app", e.App);
            w.WriteString("appVersion", e.AppVersion);
            w.WriteStartArray("categories");
            foreach (var c in e.Categories)
                w.WriteStringValue(c);
            w.WriteEndArray();
            w.WriteNumber("count", e.Count);
            w.WriteStartArray("detectorIds");
            foreach (var d in e.DetectorIds)
                w.WriteStringValue(d);
            w.WriteEndArray();
            w.WriteBoolean("legacy", e.Legacy);
            w.WriteString("maskedPreview", e.MaskedPreview);
            if (e.Method is not null)
                w.WriteString("method", e.Method);
            if (e.OverrideReason is not null)
                w.WriteString("overrideReason", e.OverrideReason);
            w.WriteStartObject("policy");
            w.WriteBoolean("disableOverride", e.PolicyDisableOverride);
            w.WriteBoolean("forceRedaction", e.PolicyForceRedaction);
            w.WriteEndObject();
            w.WriteString("prevHash", e.PrevHash);
            w.WriteString("rulesVersion", e.RulesVersion);
            w.WriteNumber("seq", e.Seq);
            w.WriteString("severity", e.Severity);
            w.WriteString("ts", e.Ts);
            w.WriteString("windowTitle", e.WindowTitle);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Input is the prevHash text followed by the canonical JSON, so prevHash is hashed twice.
    /// Output is lowercased because Verify compares ordinally.
    /// </summary>
    public static string ComputeHash(HistoryEvent e) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.PrevHash + CanonicalJson(e))))
            .ToLowerInvariant();

    public static void Seal(HistoryEvent e, string prevHash, long seq)
    {
        e.Seq = seq;
        e.PrevHash = prevHash;
        // Must run last, because Seq and PrevHash are both inside the hashed JSON.
        e.Hash = ComputeHash(e);
    }

    /// <summary>
    /// Walks the chain from the anchor link and reports the first event whose link,
    /// sequence number or hash does not check out.
    /// </summary>
    public static ChainVerification Verify(IReadOnlyList<HistoryEvent> events, string anchorHash, long prunedCount)
    {
        // A null or empty anchor falls back to Genesis.
        var prev = string.IsNullOrEmpty(anchorHash) ? Genesis : anchorHash;
        for (var i = 0; i < events.Count; i++)
        {
            var e = events[i];
            string? why = null;
            // Checks run link, then seq, then hash, and only the first failing check is reported.
            // After 12 events have been pruned, events[0] must carry seq 12.
            if (!string.Equals(e.PrevHash, prev, StringComparison.Ordinal))
                why = "prevHash does not match the previous event's hash (event inserted, removed or reordered)";
            else if (e.Seq != prunedCount + i)
                why = $"sequence gap (expected seq {prunedCount + i}, found {e.Seq})";
            else if (!string.Equals(ComputeHash(e), e.Hash, StringComparison.Ordinal))
                why = "hash mismatch (event contents were modified)";
            // HeadHash is the stored hash of the last event, even when the chain fails before
            // reaching it.
            if (why is not null)
                return new ChainVerification(Ok: false, Count: events.Count, FirstBrokenIndex: i,
                    FirstBrokenSeq: e.Seq, Reason: why, HeadHash: events.Count > 0 ? events[^1].Hash : prev,
                    AnchorHash: anchorHash, CheckedUtc: DateTime.UtcNow);
            prev = e.Hash;
        }
        // An empty list verifies Ok, with HeadHash equal to the anchor (or Genesis).
        return new ChainVerification(Ok: true, Count: events.Count, FirstBrokenIndex: -1, FirstBrokenSeq: -1,
            Reason: "", HeadHash: events.Count > 0 ? events[^1].Hash : prev,
            AnchorHash: anchorHash, CheckedUtc: DateTime.UtcNow);
    }
}

public sealed record ChainVerification(
    bool Ok, int Count, int FirstBrokenIndex, long FirstBrokenSeq, string Reason,
    string HeadHash, string AnchorHash, DateTime CheckedUtc);
