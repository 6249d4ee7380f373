/*
 * Looks up localized display text for detectors, categories and severities in a JSON document of
 * tables keyed by id and then by language code. The document is either supplied through Use or
 * read once, on first access, from rules-i18n.json in the rules directory; the lock guards both
 * paths. Lookups fall back from the requested or current language to English, and the name helpers
 * fall back to built-in keys or the caller's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravoVel.Desktop.Services;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Core;

public static class RulesI18n
{
    /// <summary>
    /// Null clears the table so the next access rereads the file; invalid or non-object JSON leaves
    /// no table but still counts as loaded, so the file is not read.
    /// </summary>
    public static void Use(string? json)
    {
        lock (Gate)
        {
            try { _root = json is null ? null : JsonNode.Parse(json) as JsonObject; }
            catch { _root = null; }
            _loaded = json is not null;
        }
    }

    static JsonObject? Root
    {
        get
        {
            lock (Gate)
            {
                if (_loaded) return _root;
                // Set before reading so a missing or unreadable file is tried only once.
                _loaded = true;
                try
                {
                    var f = Path.Combine(RuleSet.RulesDirectory, "rules-i18n.json");
                    if (File.Exists(f)) _root = JsonNode.Parse(File.ReadAllText(f)) as JsonObject;
                }
                catch { _root = null; }
                return _root;
            }
        }
    }

    public static string? Get(string table, string id, string? lang = null)
    {
        var t = Root?[table] as JsonObject;
        if (t is null || string.IsNullOrEmpty(id)) return null;
        // Tries the exact key first, then the first key that matches case-insensitively.
        var loc = (t[id] ?? t.FirstOrDefault(kv => kv.Key.Equals(id, StringComparison.OrdinalIgnoreCase)).Value) as JsonObject;
        if (loc is null) return null;
        var l = lang ?? Loc.Current;
        string? s = (loc[l] as JsonValue)?.GetValue<string>();
        // Empty or whitespace text counts as missing, so a blank "de" entry falls through to "en".
        if (string.IsNullOrWhiteSpace(s)) s = (loc["en"] as JsonValue)?.GetValue<string>();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    public static bool Has(string table, string id)
        => (Root?[table] as JsonObject)?.ContainsKey(id) == true;

    public static string DetectorName(string detectorId, string fallback, bool example = false, string? lang = null)
    {
        var name = Get("detectors", detectorId, lang)
            ?? (BuiltinIds.TryGetValue(detectorId, out var bid) ? Get("builtin", bid, lang) : null);
        if (name is null) return fallback;
        return example ? name + (Get("builtin", "example_suffix", lang) ?? " (example/test value)") : name;
    }

    public static string Name(Finding f, string? lang = null)
    {
        // With no detectors entry, a name that differs from the English built-in text is returned
        // unchanged.
        if (!Has("detectors", f.DetectorId) && BuiltinIds.TryGetValue(f.DetectorId, out var b)
            && f.DetectorName != Get("builtin", b, "en"))
            return f.DetectorName;
        return DetectorName(f.DetectorId, f.DetectorName, f.Example, lang);
    }

    public static string? Category(string id, string? lang = null) => Get("categories", id, lang);

    public static string Severity(Severity s, string? lang = null)
        => Get("severities", s.ToString().ToLowerInvariant(), lang) ?? s.Label();

    static readonly object Gate = new();
    /// <summary>
    /// Maps detector ids, case-insensitively, to keys of the builtin table.
    /// </summary>
    static readonly Dictionary<string, string> BuiltinIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["clipboard_malicious_command"] = "clip_malicious",
        ["clipboard_suspicious_url"] = "clip_url",
        ["bec_payment_fraud"] = "clip_bec",
        ["mip_label"] = "mip_label",
        ["print_app_blocked"] = "print_app_blocked",
        ["company_term"] = "company_term",
    };

    static JsonObject? _root;
    static bool _loaded;
}
