/*
 * Builds a shared view of the app's settings, reconciles it with a signed JSON file that another
 * side also writes, and copies the reconciled values back. SyncApp runs one round: FromApp builds
 * the local model, and SyncFromDesktop, holding the file lock, reads and verifies the file through
 * Read, sanitises the remote values with Clean, three-way merges them with Merge against the
 * stored baseline, and writes the result back with a newer stamp when it differs. ApplyTo then
 * copies the changed values into a cloned AppSettings. Comparisons go through JSON strings made
 * with the shared Opts, and the signature covers the Canonical string, so reading and writing must
 * build that string the same way. Read leaves its rejection reason in the static LastRejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravoVel.Desktop.Services
{
    /// <summary>
    /// Every property is nullable: null means the setting is not set, so ApplyTo keeps the local
    /// value and Opts omits it on write. Record equality would compare the lists and maps by
    /// reference, which is why comparisons in this class go through JSON strings.
    /// </summary>
    public sealed record SharedSettingsModel
    {
        /// <summary>The extension's own on/off switch: read from a push so it can be dropped, never copied or synced.</summary>
        public bool? Enabled { get; set; }
        public string? Language { get; set; }
        public string? MinSeverity { get; set; }
        public Dictionary<string, bool>? Categories { get; set; }
        public Dictionary<string, bool>? Packs { get; set; }
        public bool? OfflineMode { get; set; }
        public List<string>? DisabledDetectors { get; set; }
        public List<string>? Allowlist { get; set; }
        public List<CustomRule>? CustomRules { get; set; }
        public List<string>? ConfidentialTerms { get; set; }
        public List<string>? ProtectedLabels { get; set; }
    }

    /// <summary>
    /// The stored envelope: Sig is computed over UpdatedAt, Source and Settings together through
    /// Canonical, so a change to any one of them fails verification.
    /// </summary>
    public sealed record SharedSettingsFile
    {
        /// <summary>
        /// Orders writes: TryWrite writes only when this is greater than the stored stamp, and
        /// SyncFromDesktop picks a stamp above the stored one.
        /// </summary>
        public long UpdatedAt { get; set; }
        public string Source { get; set; } = ""; // "desktop" | "network"
        public SharedSettingsModel Settings { get; set; } = new();
        public string? Sig { get; set; }
    }

    public static class SharedSettings
    {
        public const string FileName = "shared-settings.json";
        public static string FilePath => Path.Combine(SettingsStore.Dir, FileName);

        /// <summary>
        /// Names the ten settings that are shared; Enabled is not among them.
        /// </summary>
        public static readonly string[] AppKeys =
        {
            "Language","MinSeverity","Categories","Packs","OfflineMode","DisabledDetectors","Allowlist","CustomRules","ConfidentialTerms","ProtectedLabels"
        };
        /// <summary>
        /// Lowercase only: ApplyTo and Clean lowercase MinSeverity before checking it, while a
        /// custom rule's Severity is checked as given, so "High" on a rule becomes "high".
        /// </summary>
        public static readonly string[] Severities = { "low", "medium", "high", "critical" };

        /// <summary>
        /// Used for the file itself and for Canon, Diff and ToJson, so changing any option changes
        /// the canonical strings, and files signed before the change stop verifying.
        /// </summary>
        internal static readonly System.Text.Json.JsonSerializerOptions Opts = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // ── Local settings ⇄ shared model ──────────────────────────────────
        public static SharedSettingsModel FromApp(AppSettings s) => new SharedSettingsModel
        {
            Language = s.Language,
            MinSeverity = s.MinSeverity,
            Categories = new Dictionary<string, bool>(s.Categories, StringComparer.OrdinalIgnoreCase),
            Packs = new Dictionary<string, bool>(s.Packs, StringComparer.OrdinalIgnoreCase),
            OfflineMode = s.OfflineMode,
            DisabledDetectors = s.DisabledDetectors.ToList(),
            Allowlist = s.Allowlist.ToList(),
            CustomRules = s.CustomRules.Select(CloneRule).ToList(),
            ConfidentialTerms = s.ConfidentialTerms.ToList(),
            ProtectedLabels = s.ProtectedLabels.ToList()
        };

        /// <summary>Returns new AppSettings with the shared values applied. Under LockSettings they count as a mismatch and are not applied.</summary>
        public static (AppSettings Settings, List<string> Applied) ApplyTo(AppSettings current, SharedSettingsModel shared, AdminPolicy? policy)
        {
            // Works on a clone so that current stays unchanged for the DiffKeys comparison at the
            // end.
            var s = current.Clone();
            // SyncApp still stores the merged baseline after this early return, so the next round
            // compares against content that was not applied.
            if (policy?.LockSettings == true) return (s, new List<string>());

            // Unknown codes resolve to "en" rather than being skipped, so a shared "xx" sets the
            // language to English.
            if (!string.IsNullOrWhiteSpace(shared.Language)) s.Language = ResolveLanguage(shared.Language);
            // "HIGH" is stored as "high"; an unknown value such as "urgent" leaves the current
            // MinSeverity in place.
            if (shared.MinSeverity is { } ms && Severities.Contains(ms.ToLowerInvariant())) s.MinSeverity = ms.ToLowerInvariant();
            // Maps are merged entry by entry: keys absent from the shared map keep their local
            // value, so a shared map can add or change toggles but never remove one.
            if (shared.Categories != null) foreach (var kv in shared.Categories) s.Categories[kv.Key] = kv.Value;
            if (shared.Packs != null) foreach (var kv in shared.Packs) s.Packs[kv.Key] = kv.Value;
            if (shared.OfflineMode is { } om) s.OfflineMode = om;
            // Lists replace the local list as a whole. Detector names are deduplicated
            // case-sensitively, so [" a", "a", "A"] becomes ["a", "A"], while the lists below
            // would reduce it to ["a"].
            if (shared.DisabledDetectors != null) s.DisabledDetectors = shared.DisabledDetectors.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct().ToList();
            if (shared.Allowlist != null) s.Allowlist = shared.Allowlist.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Rules without a pattern are skipped; the rest are cloned so the settings and the
            // shared model do not share rule objects.
            if (shared.CustomRules != null) s.CustomRules = shared.CustomRules.Where(r => r != null && !string.IsNullOrEmpty(r.Pattern)).Select(CloneRule).ToList();
            if (shared.ConfidentialTerms != null) s.ConfidentialTerms = shared.ConfidentialTerms.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (shared.ProtectedLabels != null) s.ProtectedLabels = shared.ProtectedLabels.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Keys are reported from the actual before and after values, so a shared value equal
            // to the local one is not listed.
            return (s, SettingsStore.DiffKeys(current, s));
        }

        /// <summary>
        /// " FR " becomes "fr" and is kept only if Loc.Languages has exactly that code; "pt-BR" is
        /// compared as "pt-br". Anything not found falls back to "en".
        /// </summary>
        public static string ResolveLanguage(string code)
        {
            code = code.Trim().ToLowerInvariant();
            if (code == "auto")
            {
                // The two-letter name drops the region, so a "de-CH" UI culture gives "de".
                var ui = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return Loc.Languages.Any(l => l.Code == ui) ? ui : "en";
            }
            return Loc.Languages.Any(l => l.Code == code) ? code : "en";
        }

        /// <summary>
        /// Null Id, Name and Pattern become "" and a null Severity becomes "high", so a rule with
        /// missing fields and one with the default values serialise alike in Canon, Diff and Clean.
        /// </summary>
        private static CustomRule CloneRule(CustomRule r) => new CustomRule
        {
            Id = r.Id ?? "", Name = r.Name ?? "", Pattern = r.Pattern ?? "", Severity = r.Severity ?? "high", Mask = r.Mask, CaseSensitive = r.CaseSensitive
        };

        // ── Comparison and differences ───────────────────────────────────

        /// <summary>Whether two sets of shared values hold the same content (ignoring differences in order).</summary>
        public static bool SameSettings(SharedSettingsModel? a, SharedSettingsModel? b)
            => a != null && b != null && Canon(a) == Canon(b);

        /// <summary>A string form for comparison, with the keys normalised.</summary>
        public static string Canon(SharedSettingsModel m)
        {
            // Rebuilds the maps in ordinal key order so the serialised string does not depend on
            // the order the source map was filled in. Enabled is not copied, so it never affects
            // comparison or the signature.
            var c = new SharedSettingsModel
            {
                Language = m.Language,
                MinSeverity = m.MinSeverity,
                Categories = m.Categories == null ? null : new SortedDictionary<string, bool>(m.Categories, StringComparer.Ordinal).ToDictionary(k => k.Key, v => v.Value),
                Packs = m.Packs == null ? null : new SortedDictionary<string, bool>(m.Packs, StringComparer.Ordinal).ToDictionary(k => k.Key, v => v.Value),
                OfflineMode = m.OfflineMode,
                DisabledDetectors = m.DisabledDetectors,
                Allowlist = m.Allowlist,
                CustomRules = m.CustomRules?.Select(CloneRule).ToList(),
                ConfidentialTerms = m.ConfidentialTerms,
                ProtectedLabels = m.ProtectedLabels
            };
            // Null fields are left out, so an unset setting and an absent one give the same
            // string.
            return System.Text.Json.JsonSerializer.Serialize(c, Opts);
        }

        /// <summary>Returns the names of the keys whose value changes from a to b.</summary>
        public static List<string> Diff(SharedSettingsModel a, SharedSettingsModel b)
        {
            // A null argument counts as a model with nothing set.
            a ??= new SharedSettingsModel();
            b ??= new SharedSettingsModel();
            var keys = new List<string>();
            // Each field is compared by its JSON, so a null list ("null") and an empty list ("[]")
            // count as a change.
            void addIfChanged(string name, object? x, object? y) { if (System.Text.Json.JsonSerializer.Serialize(x, Opts) != System.Text.Json.JsonSerializer.Serialize(y, Opts)) keys.Add(name); }
            addIfChanged("language", a.Language, b.Language);
            addIfChanged("minSeverity", a.MinSeverity, b.MinSeverity);
            addIfChanged("offlineMode", a.OfflineMode, b.OfflineMode);
            // Maps are compared as key-sorted pairs, so entry order does not matter but key case
            // does: {"Pii":true} against {"pii":true} counts as changed.
            addIfChanged("categories", a.Categories?.OrderBy(k => k.Key, StringComparer.Ordinal).ToList(), b.Categories?.OrderBy(k => k.Key, StringComparer.Ordinal).ToList());
            addIfChanged("packs", a.Packs?.OrderBy(k => k.Key, StringComparer.Ordinal).ToList(), b.Packs?.OrderBy(k => k.Key, StringComparer.Ordinal).ToList());
            // Lists are compared in order, so the same items reordered count as a change.
            addIfChanged("disabledDetectors", a.DisabledDetectors, b.DisabledDetectors);
            addIfChanged("allowlist", a.Allowlist, b.Allowlist);
            // Rules are cloned first so that a null Severity and "high", or a null Name and "",
            // compare equal.
            addIfChanged("customRules", a.CustomRules?.Select(CloneRule).ToList(), b.CustomRules?.Select(CloneRule).ToList());
            addIfChanged("confidentialTerms", a.ConfidentialTerms, b.ConfidentialTerms);
            addIfChanged("protectedLabels", a.ProtectedLabels, b.ProtectedLabels);
            // The names are the camelCase JSON property names; SyncFromDesktop returns them as
            // AppliedKeys and WrittenKeys.
            return keys;
        }

        /// <summary>
        /// Allowlist entries shorter than four characters after trimming are left out of synced
        /// content.
        /// </summary>
        public const int MinSyncedAllowEntry = 4;
        public const int MaxListEntries = 2000;
        public const int MaxItemChars = 500;
        /// <summary>
        /// Accepts "auto" or two to three lowercase letters with an optional region, such as "en"
        /// or "pt-BR"; "EN" and "english" fail.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LangRe = new(@"^(auto|[a-z]{2,3}(-[A-Za-z]{2,4})?)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// One to sixty letters, digits, underscores, dots or dashes; used to check map keys.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IdRe = new(@"^[A-Za-z0-9_.-]{1,60}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>Keeps only the keys among the first 200 that match IdRe (keys are compared ignoring case).</summary>
        internal static Dictionary<string, bool>? NormClampMap(Dictionary<string, bool>? d)
        {
            // Null stays null so that the caller treats the map as not set rather than as emptied.
            if (d == null) return null;
            // Only the first 200 entries are considered, and that count is taken before invalid
            // keys are filtered out. A key repeated in another case is dropped; the first is kept.
            return d.Take(200).Where(kv => IdRe.IsMatch(kv.Key)).DistinctBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Trims each entry, drops empty and too-long entries, records and drops too-short ones, and removes duplicates.</summary>
        private static List<string>? ClampList(List<string>? l, string key, int min, StringComparer cmp, List<string>? dropped)
        {
            // Null stays null, meaning the list is not set.
            if (l == null) return null;
            // Recorded once per list; only the first MaxListEntries items are looked at.
            if (l.Count > MaxListEntries) AddDrop("list-too-long:" + key, dropped);
            var outp = new List<string>();
            var seen = new HashSet<string>(cmp);
            foreach (var it in l.Take(MaxListEntries))
            {
                // Null items become empty and are skipped without a drop code.
                var t = (it ?? "").Trim();
                if (t.Length == 0) continue;
                // Too-long entries are skipped without a drop code, unlike too-short ones.
                if (t.Length > MaxItemChars) continue;
                // A code is added for each short entry, so ["ab", "cd"] in the allowlist records
                // "too-short:allowlist" twice.
                if (t.Length < min) { AddDrop("too-short:" + key, dropped); continue; }
                // Duplicates are detected after trimming with the given comparer, and the first
                // spelling is kept.
                if (!seen.Add(t)) continue;
                outp.Add(t);
            }
            return outp;
        }

        /// <summary>
        /// A null list means the caller does not collect drop codes.
        /// </summary>
        private static void AddDrop(string code, List<string>? dropped) => dropped?.Add(code);

        /// <summary>Returns a new model with the shared values sanitised (limits on values, lengths and so on), so that invalid shared values are never applied.</summary>
        public static SharedSettingsModel Clean(SharedSettingsModel m, List<string>? dropped = null)
        {
            // Starts from an empty model, so Enabled and anything not copied below are absent from
            // the result.
            var dest = new SharedSettingsModel();
            // A valid language is kept as received; ResolveLanguage maps it to a supported code
            // only when applied.
            if (m.Language is { } lang && LangRe.IsMatch(lang)) dest.Language = lang;
            else if (m.Language != null) AddDrop("language", dropped);
            if (m.MinSeverity is { } ms && Severities.Contains(ms.ToLowerInvariant())) dest.MinSeverity = ms.ToLowerInvariant();
            else if (m.MinSeverity != null) AddDrop("minSeverity", dropped);
            dest.OfflineMode = m.OfflineMode;
            // Enabled is never copied; its presence is only recorded.
            if (m.Enabled != null) AddDrop("enabled", dropped);

            dest.Categories = NormClampMap(m.Categories);
            dest.Packs = NormClampMap(m.Packs);
            // Detector names need one character and differ by case; the other lists ignore case,
            // and the allowlist needs MinSyncedAllowEntry characters.
            dest.DisabledDetectors = ClampList(m.DisabledDetectors, "disabledDetectors", 1, StringComparer.Ordinal, dropped);
            dest.Allowlist = ClampList(m.Allowlist, "allowlist", MinSyncedAllowEntry, StringComparer.OrdinalIgnoreCase, dropped);
            dest.ConfidentialTerms = ClampList(m.ConfidentialTerms, "confidentialTerms", 1, StringComparer.OrdinalIgnoreCase, dropped);
            dest.ProtectedLabels = ClampList(m.ProtectedLabels, "protectedLabels", 1, StringComparer.OrdinalIgnoreCase, dropped);
            if (m.CustomRules != null)
            {
                dest.CustomRules = new List<CustomRule>();
                // At most MaxListEntries rules are read, and no list-too-long code is recorded for
                // rules.
                foreach (var r in m.CustomRules.Take(MaxListEntries))
                {
                    if (r == null || string.IsNullOrEmpty(r.Pattern) || r.Pattern.Length > MaxItemChars) { AddDrop("rule", dropped); continue; }
                    // The pattern is compiled only to check that it parses; a pattern that throws
                    // is dropped as rule-regex.
                    try { _ = new System.Text.RegularExpressions.Regex(r.Pattern, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(100)); }
                    catch { AddDrop("rule-regex", dropped); continue; }
                    var c = CloneRule(r);
                    // Id is cut to 80 characters and Name to 120.
                    c.Id = c.Id.Length > 80 ? c.Id[..80] : c.Id;
                    c.Name = c.Name.Length > 120 ? c.Name[..120] : c.Name;
                    // The check is case-sensitive, so both "High" and "urgent" become "high".
                    if (!Severities.Contains(c.Severity)) c.Severity = "high";
                    dest.CustomRules.Add(c);
                }
            }
            return dest;
        }

        // ── Three-way merge ────────────────────────────────────────────

        private static string ItemKey(string list, string v) => list == "disabledDetectors" ? v.Trim() : v.Trim().ToLowerInvariant();

        /// <summary>
        /// A rule's identity is all six fields, so editing any of them makes it a different item in
        /// MergeList, seen as the old rule removed and a new one added. A null Mask and an empty
        /// Mask give the same key.
        /// </summary>
        private static string RuleKey(CustomRule r) => System.Text.Json.JsonSerializer.Serialize(new object?[] { r.Id ?? "", r.Name ?? "", r.Pattern ?? "", r.Severity ?? "high", string.IsNullOrEmpty(r.Mask) ? null : r.Mask, r.CaseSensitive });

        internal static string ToJson<T>(T x) => System.Text.Json.JsonSerializer.Serialize(x, Opts);

        /// <summary>Three-way merge of a scalar field.</summary>
        private static T? Merge3<T>(T? b, T? l, T? r, bool localWins, bool hasBase)
        {
            // A null side is treated as unset and the other side wins; when both are null, null is
            // returned.
            if (r == null) return l; if (l == null) return r;
            if (ToJson(l) == ToJson(r)) return l;
            // Local unchanged from the baseline means only remote changed: base "en", local "en",
            // remote "fr" gives "fr".
            if (hasBase && ToJson(l) == ToJson(b)) return r;
            if (hasBase && ToJson(r) == ToJson(b)) return l;
            // Both changed differently, or there is no baseline: base "en", local "de", remote
            // "fr" gives "de" when localWins, otherwise "fr".
            return localWins ? l : r;
        }

        private static List<TItem>? MergeList<TItem>(List<TItem>? b, List<TItem>? l, List<TItem>? r, Func<TItem, string> key)
        {
            // When one side is not set, the other is copied as is, with no baseline handling.
            if (r == null) return l == null ? null : l.ToList();
            if (l == null) return r.ToList();
            // Items are matched by key, so trimming or case differences in the non-detector lists
            // do not create duplicates.
            var inB = new HashSet<string>((b ?? new()).Select(key));
            var inL = new HashSet<string>(l.Select(key));
            var inR = new HashSet<string>(r.Select(key));
            var outp = new List<TItem>();
            var seen = new HashSet<string>();
            // Local items come first in their order; an item in the baseline but missing from
            // remote was removed remotely and is dropped.
            foreach (var it in l) { var k = key(it); if (seen.Contains(k)) continue; if (inB.Contains(k) && !inR.Contains(k)) continue; seen.Add(k); outp.Add(it); }
            // Remote items not yet present are appended unless local removed them. Base [a,b],
            // local [a,c], remote [a,b,d] gives [a,c,d].
            foreach (var it in r) { var k = key(it); if (seen.Contains(k)) continue; if (inB.Contains(k) && !inL.Contains(k)) continue; seen.Add(k); outp.Add(it); }
            return outp;
        }

        private static Dictionary<string, bool>? MergeMap(Dictionary<string, bool>? b, Dictionary<string, bool>? l, Dictionary<string, bool>? r, bool localWins, bool hasBase)
        {
            // Null only when neither side has a map; a baseline without a map counts as having no
            // keys.
            if (l == null && r == null) return null;
            var outp = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Keys from both sides are joined ignoring case; the spelling seen first, local before
            // remote, is the one stored.
            foreach (var k in (l?.Keys ?? Enumerable.Empty<string>()).Concat(r?.Keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                bool? bv = (b != null && b.TryGetValue(k, out var x)) ? x : null;
                bool? lv = (l != null && l.TryGetValue(k, out var y)) ? y : null;
                bool? rv = (r != null && r.TryGetValue(k, out var z)) ? z : null;
                // The baseline is used only for keys it holds, so a key new on both sides with
                // different values is settled by localWins.
                var m = Merge3(bv, lv, rv, localWins, hasBase && bv.HasValue);
                if (m.HasValue) outp[k] = m.Value;
            }
            return outp;
        }

        /// <summary>Three-way merges the desktop baseline, the desktop's local values and the remote values.</summary>
        public static SharedSettingsModel Merge(SharedSettingsModel? baseline, SharedSettingsModel local, SharedSettingsModel remote, bool localWins)
        {
            // Without a baseline, scalar conflicts are settled by localWins and lists lose
            // nothing, since no item counts as removed.
            var b = baseline ?? new SharedSettingsModel();
            var hasBase = baseline != null;
            // Enabled is never set on the merged model.
            return new SharedSettingsModel
            {
                Language = Merge3(b.Language, local.Language, remote.Language, localWins, hasBase),
                MinSeverity = Merge3(b.MinSeverity, local.MinSeverity, remote.MinSeverity, localWins, hasBase),
                OfflineMode = Merge3(b.OfflineMode, local.OfflineMode, remote.OfflineMode, localWins, hasBase),
                Categories = MergeMap(b.Categories, local.Categories, remote.Categories, localWins, hasBase),
                Packs = MergeMap(b.Packs, local.Packs, remote.Packs, localWins, hasBase),
                DisabledDetectors = MergeList(b.DisabledDetectors, local.DisabledDetectors, remote.DisabledDetectors, v => ItemKey("disabledDetectors", v)),
                Allowlist = MergeList(b.Allowlist, local.Allowlist, remote.Allowlist, v => ItemKey("allowlist", v)),
                CustomRules = MergeList(b.CustomRules, local.CustomRules, remote.CustomRules, RuleKey),
                ConfidentialTerms = MergeList(b.ConfidentialTerms, local.ConfidentialTerms, remote.ConfidentialTerms, v => ItemKey("confidentialTerms", v)),
                ProtectedLabels = MergeList(b.ProtectedLabels, local.ProtectedLabels, remote.ProtectedLabels, v => ItemKey("protectedLabels", v))
            };
        }

        // ── Canonical form for integrity (signed: update time, source, settings) ──
        public static string Canonical(long updatedAt, string source, SharedSettingsModel? settings)
            => "shared-settings" + "|" + updatedAt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + source + "|" + (settings == null ? "null" : Canon(settings));

        /// <summary>The reason code when the last read rejected the file.</summary>
        public static string? LastRejected { get; private set; }

        /// <summary>
        /// Returns null for a blank file, a JSON null, or a signature that fails the check; any
        /// exception while reading or parsing also gives null, with "unreadable" as the reason.
        /// </summary>
        public static SharedSettingsFile? Read()
        {
            // Cleared on each call so it describes only the latest read.
            LastRejected = null;
            try
            {
                var raw = SharedIo.ReadText(FilePath);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                var f = System.Text.Json.JsonSerializer.Deserialize<SharedSettingsFile>(raw, Opts);
                if (f == null) return null;
                // The canonical string is rebuilt from the parsed fields, so any field altered
                // after signing changes it.
                var v = SharedIntegrity.Verify(Canonical(f.UpdatedAt, f.Source, f.Settings), f.Sig, FilePath);
                // The verification result's string form becomes the reason code.
                if (!SharedIntegrity.Acceptable(v)) { LastRejected = v.ToString(); return null; }
                return f;
            }
            catch
            {
                LastRejected = "unreadable";
                return null;
            }
        }

        /// <summary>The updatedAt written in the file (the signature is not checked). 0 when it cannot be read.</summary>
        private static long StoredUpdatedAt()
        {
            // TryWrite uses this when Read rejected the file, so a rejected file's stamp still has
            // to be exceeded before a write.
            try
            {
                var raw = SharedIo.ReadText(FilePath);
                return string.IsNullOrWhiteSpace(raw) ? 0L
                    : System.Text.Json.JsonSerializer.Deserialize<SharedSettingsFile>(raw, Opts)?.UpdatedAt ?? 0L;
            }
            catch { return 0L; }
        }

        /// <summary>Writes the file with its signature, inside a lock already held.</summary>
        private static void WriteUnlocked(SharedSettingsModel settings, long updatedAt, string source)
        {
            // Keep only known keys on write.
            var known = new SharedSettingsModel
            {
                Language = settings.Language,
                MinSeverity = settings.MinSeverity,
                Categories = settings.Categories,
                Packs = settings.Packs,
                OfflineMode = settings.OfflineMode,
                DisabledDetectors = settings.DisabledDetectors,
                Allowlist = settings.Allowlist,
                CustomRules = settings.CustomRules,
                ConfidentialTerms = settings.ConfidentialTerms,
                ProtectedLabels = settings.ProtectedLabels,
            };
            // The signature covers the same known model that is serialised, so Read later rebuilds
            // the same canonical string.
            var f = new SharedSettingsFile { UpdatedAt = updatedAt, Source = source, Settings = known,
                                             Sig = SharedIntegrity.Sign(Canonical(updatedAt, source, known), FilePath) };
            // The caller must hold the lock from SharedIo.WithLock, as TryWrite and
            // SyncFromDesktop do.
            SharedIo.WriteAtomic(FilePath, System.Text.Json.JsonSerializer.Serialize(f, Opts));
            SharedIntegrity.RestrictToCurrentUser(FilePath);
        }

        /// <param name="ifUpdatedAt">When given, nothing is written if the shared file's date differs from this value (so an update made in between is not lost).</param>
        /// <returns>Whether it was written, and whether the other side had updated the file first.</returns>
        public static (bool Written, bool VersionMoved) TryWrite(SharedSettingsModel settings, long updatedAt, string source, long? ifUpdatedAt = null)
            => SharedIo.WithLock(FilePath, () =>
            {
                // Reading inside the lock means the check and the write below happen in one lock
                // hold.
                var current = Read();
                var storedUpdatedAt = current?.UpdatedAt ?? StoredUpdatedAt();
                // The expected stamp is compared only when the file was read and verified; a
                // missing or rejected file skips this check.
                if (ifUpdatedAt is { } expected)
                    if (current != null && current.UpdatedAt != expected) return (Written: false, VersionMoved: true);
                // The new stamp must exceed the stored one: with 1000 stored, a write at 1000
                // returns (false, false).
                if (storedUpdatedAt >= updatedAt) return (Written: false, VersionMoved: false);
                WriteUnlocked(settings, updatedAt, source);
                return (Written: true, VersionMoved: false);
            });

        /// <summary>
        /// AppliedKeys are the keys that differ between local and Merged, WrittenKeys those that
        /// differ between the file's cleaned content and Merged, and Dropped the codes from Clean.
        /// </summary>
        public sealed record SyncResult(SharedSettingsModel Merged, List<string> AppliedKeys, List<string> WrittenKeys, long? WrittenAt, List<string> Dropped);

        /// <summary>Applies the local change, reconciles it with the shared file and writes it back. Returns the reconciled content and the settings that changed.</summary>
        public static SyncResult SyncFromDesktop(SharedSettingsModel? baseline, SharedSettingsModel local, bool localChange)
            => SharedIo.WithLock(FilePath, () =>
            {
                // The read, merge and write below all run within one lock hold.
                var net = Read();
                var dropped = new List<string>();
                // Remote values are cleaned before merging; a missing or rejected file gives null.
                var safeNet = net?.Settings != null ? Clean(net.Settings, dropped) : null;
                // With no usable remote values the local model is taken as it is; otherwise
                // localChange settles conflicts.
                var merged = safeNet == null ? local : Merge(baseline, local, safeNet, localChange);
                // The keys the app must change to match the merged content.
                var applied = Diff(local, merged);
                // With no usable file, the diff against an empty model lists every setting that is
                // set.
                var netDiff = safeNet == null ? Diff(new SharedSettingsModel(), merged) : Diff(safeNet, merged);
                long? written = null;
                // Rounds with nothing new to write leave the file and its stamp unchanged.
                if (safeNet == null || netDiff.Count > 0)
                {
                    // At least the current time and one above both the verified and the raw stored
                    // stamp: now 5000 with 7000 stored gives 7001.
                    var stamp = Math.Max(SharedIo.NowMs(), Math.Max(net?.UpdatedAt ?? 0, StoredUpdatedAt()) + 1);
                    WriteUnlocked(merged, stamp, "desktop");
                    written = stamp;
                }
                // When nothing was written, the file's existing stamp is reported.
                return new SyncResult(merged, applied, netDiff, written ?? net?.UpdatedAt, dropped);
            });

        /// <summary>
        /// One round of the app's sync: settings that differ from the last synced baseline are a
        /// local change and win their conflicts (the first round, with no baseline, takes the
        /// extension's). Returns the settings with what the extension changed applied and the new
        /// baseline and stamp, and the names of the settings the extension changed.
        /// </summary>
        public static (AppSettings Settings, List<string> Applied) SyncApp(AppSettings current, AdminPolicy? policy)
        {
            // Builds the shared model from the current app settings.
            var local = FromApp(current);
            var baseline = current.SharedBase;
            // Counts as a local change only when a baseline exists and local differs from it, so
            // the first round lets remote values win conflicts.
            var r = SyncFromDesktop(baseline, local, baseline != null && !SameSettings(baseline, local));
            // ApplyTo runs only when the merge changed something locally; otherwise the settings
            // are cloned unchanged.
            var (next, applied) = r.AppliedKeys.Count > 0 ? ApplyTo(current, r.Merged, policy) : (current.Clone(), new List<string>());
            // The merged content becomes the baseline even when the policy blocked applying it.
            next.SharedBase = r.Merged;
            // The previous sync stamp is kept when the round reports none.
            next.SharedSyncAt = r.WrittenAt ?? current.SharedSyncAt;
            return (next, applied);
        }
    }
}
