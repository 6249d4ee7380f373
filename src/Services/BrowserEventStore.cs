using System.Text;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Browser-origin audit events as <c>browser-events.jsonl</c> (capped 5000), the SAME
/// schema the browser extension writes to chrome.storage: {v,rules,at,dir,tab,kind,action,
/// feature,severity,title,tabUrlHost,site,categories{},detectors[],count,removable,
/// preview(masked),policy{},prevHash,hash}. This is the bridge that makes the desktop app "see" browser events:
/// any browser reporter — our extension today, an enterprise extension tomorrow —
/// appends in this shape via BravoVelHost, and the desktop's policy/UI/statistics read it.
/// </summary>
public static class BrowserEventStore
{
    public const string FileName = "browser-events.jsonl";
    public const int MaxEvents = 5000;
    public const int MaxEventBytes = 32 * 1024;

    public static string FilePath => Path.Combine(SettingsStore.Dir, FileName);

    /// <summary>
    /// The stored "hash" wins when it is a non-empty string. Otherwise the key is SHA-256 of the
    /// serialized object, so it depends on property order and every field, including "source".
    /// </summary>
    public static string KeyOf(JsonObject e) =>
        (e["hash"] is JsonValue v && v.TryGetValue<string>(out var h) && !string.IsNullOrEmpty(h))
            ? h
            : "sha256:" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(e.ToJsonString())))
                .ToLowerInvariant();

    /// <summary>
    /// A missing, non-numeric or unreadable "at" yields 0, which sorts oldest and is trimmed first.
    /// Fractional values truncate, e.g. 1500.9 → 1500.
    /// </summary>
    public static long AtOf(JsonObject e)
    {
        try
        {
            if (e["at"] is JsonValue v)
            {
                if (v.TryGetValue<long>(out var l)) return l;
                if (v.TryGetValue<double>(out var d)) return (long)d;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>Size-check incoming events, tag them as browser-sourced, store-key dedupe, merge,
    /// order, cap, atomic write. One cross-process lock. Returns the number actually added.</summary>
    public static int Append(params IEnumerable<JsonNode> incoming) => SharedIo.WithLock(FilePath, () =>
    {
        var cur = ReadObjects(rethrow: true);
        var known = new HashSet<string>(cur.Select(KeyOf), StringComparer.Ordinal);
        var incomingNew = new List<JsonObject>();
        foreach (var n in incoming)
        {
            if (n is not JsonObject src) continue;
            string raw;
            try { raw = src.ToJsonString(); } catch { continue; }
            // Measured in UTF-8 bytes of the serialized form: a 32768-byte event is kept, 32769 is
            // dropped.
            if (Encoding.UTF8.GetByteCount(raw) > MaxEventBytes) continue;     // oversized → dropped whole
            // Re-parsing gives a separate copy, so adding "source" never alters the caller's node.
            var obj = JsonNode.Parse(raw)!.AsObject();
            // Set before keying so a fallback key matches the one computed for this row once it is
            // read back from the file.
            obj["source"] = "browser";
            var key = KeyOf(obj);
            // Also catches duplicates within the same incoming batch.
            if (!known.Add(key)) continue;                                     // already present (shared hash)
            incomingNew.Add(obj);
        }
        if (incomingNew.Count == 0) return 0;
        // OrderBy is stable: equal timestamps keep file order, then arrival order.
        var merged = cur.Concat(incomingNew).OrderBy(AtOf).ToList();
        var added = incomingNew.Count;
        if (merged.Count > MaxEvents)
        {
            // Set of the trimmed rows by reference. Example: 4990 stored + 20 new = 5010, so the
            // 10 oldest go; if 3 of them were new, 17 are reported added.
            var drop = merged.Take(merged.Count - MaxEvents).ToHashSet();      // oldest
            added = incomingNew.Count(a => !drop.Contains(a));                 // exact, not > cap heuristic
            merged = merged.Skip(merged.Count - MaxEvents).ToList();
        }
        var sb = new StringBuilder();
        foreach (var o in merged) sb.Append(o.ToJsonString()).Append('\n');
        SharedIo.WriteAtomic(FilePath, sb.ToString());
        return added;
    });

    /// <summary>The manual test buttons fire localhost sites — synthetic, not user browsing.</summary>
    public static bool IsLocalTestEvent(JsonObject e)
    {
        string S(string k) => e[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
        // "site" wins; "tabUrlHost" is used only when site is empty or not a string.
        var h = S("site").Length > 0 ? S("site") : S("tabUrlHost");
        // Exact host names match case-sensitively; only the ".localhost" suffix ignores case.
        return h is "localhost" or "127.0.0.1" or "[::1]" or "::1" || h.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Remove browser events matching a predicate; returns the count removed (undo log).</summary>
    public static int RemoveWhere(Func<JsonObject, bool> match) => SharedIo.WithLock(FilePath, () =>
    {
        var cur = ReadObjects();
        var keep = cur.Where(o => !match(o)).ToList();
        // Nothing matched: the file is left untouched.
        if (keep.Count == cur.Count) return 0;
        var sb = new StringBuilder();
        foreach (var o in keep) sb.Append(o.ToJsonString()).Append('\n');
        SharedIo.WriteAtomic(FilePath, sb.ToString());
        return cur.Count - keep.Count;
    });

    /// <summary>
    /// A missing file gives an empty list, and so does an unreadable one unless <paramref name="rethrow"/>
    /// is set (Append sets it, so a failed read never rewrites the file with only the new rows).
    /// Malformed or non-object lines are skipped, so they vanish from the file at the next rewrite.
    /// </summary>
    public static List<JsonObject> ReadObjects(bool rethrow = false)
    {
        var list = new List<JsonObject>();
        try
        {
            foreach (var line in SharedIo.ReadLines(FilePath))
            {
                try { if (JsonNode.Parse(line) is JsonObject o) list.Add(o); } catch { /* malformed → skip */ }
            }
        }
        catch when (!rethrow) { }
        return list;
    }

    /// <summary>Browser entries as HistoryEvent rows (source="browser"), for Statistics/Explanations.</summary>
    public static List<HistoryEvent> ReadAsHistory() => ReadObjects().Select(ToHistoryEvent).ToList();

    public static HistoryEvent ToHistoryEvent(JsonObject o)
    {
        string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
        int count = 0;
        try
        {
            // Accepts an integer or floating count; anything else leaves 0.
            if (o["count"] is JsonValue cv)
                count = cv.TryGetValue<int>(out var i) ? i : (int)cv.GetValue<double>();
        }
        catch { }
        var cats = new List<string>();
        // The object form keeps only the keys; the array form keeps the non-empty strings.
        if (o["categories"] is JsonObject dict)
            foreach (var kv in dict) cats.Add(kv.Key);                       // count lives in HistoryEvent.Count
        else if (o["categories"] is JsonArray arr)
            cats.AddRange(arr.OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var s) ? s ?? "" : "").Where(s => s.Length > 0));
        var detectors = new List<string>();
        if (o["detectors"] is JsonArray darr)
            foreach (var dn in darr)                                         // string ids or {id,category} objects
            {
                if (dn is JsonValue dv && dv.TryGetValue<string>(out var did)) detectors.Add(did);
                else if (dn is JsonObject dobj
                         && dobj["id"] is JsonValue idNode && idNode.TryGetValue<string>(out var objId)) detectors.Add(objId);
            }
        string site = S("site");
        if (site.Length == 0) site = S("tabUrlHost");
        if (site.Length == 0) site = S("kind");                              // overlay:… events have neither
        var severity = S("severity");
        var preview = S("preview");                                          // extension sends it already masked
        // The result is at most 500 chars: 499 plus the ellipsis.
        if (preview.Length > 500) preview = preview[..499] + "…";            // never unbounded
        var title = S("title");
        if (title.Length > 80) title = title[..79] + "…";                    // tab titles can be sensitive
        // True only for a boolean true; missing, non-boolean or false all give false.
        bool Pb(string k) => o["policy"] is JsonObject p && p[k] is JsonValue pv
                             && pv.TryGetValue<bool>(out var b) && b;
        // A negative "at" is clamped to the epoch, and Ts is round-trip ISO UTC. Severity gets its
        // first letter raised and the rest lowered, e.g. "HIGH" → "High".
        return new HistoryEvent
        {
            Ts = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, AtOf(o))).UtcDateTime
                     .ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            App = site,
            WindowTitle = title,
            Action = S("action"),
            Severity = severity.Length == 0 ? "" : char.ToUpperInvariant(severity[0]) + severity[1..].ToLowerInvariant(),
            Count = count,
            Categories = cats,
            DetectorIds = detectors,
            MaskedPreview = preview,
            PolicyForceRedaction = Pb("forceRedaction"),
            PolicyDisableOverride = Pb("disableOverride"),
            AppVersion = S("v"),
            RulesVersion = S("rules"),
            Source = "browser",
            PrevHash = S("prevHash"),
            Hash = S("hash"),
            Kind = S("kind"),
            Feature = S("feature")
        };
    }
}
