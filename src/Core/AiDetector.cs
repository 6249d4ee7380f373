using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Token-classification detector for the things a regex cannot find:
/// person names, street addresses, organisation names and health information.
/// This file owns everything that is testable without the model — the tokeniser, the
/// sliding window, the argmax + BIO decoding, the whole-word merge, and the conversion
/// into the same <see cref="Finding"/> shape the regex pass produces.
///
/// Two mistakes to avoid when editing: (1) never drop the per-window probability
/// averaging — the model is evaluated in overlapping 128-token windows and a token near
/// a window edge is only reliable when it is seen twice; (2) keep detector ids stable —
/// the disabled-detector rules refer to them.
/// </summary>
public sealed class AiDetector
{
    public sealed record Det(string Id, string Name, string Category, Severity Severity, string Type);

    /// <summary>Entity type → scanner finding shape.</summary>
    public static readonly IReadOnlyDictionary<string, Det> Detectors = new Dictionary<string, Det>
    {
        ["PER"]  = new("ai_person_name", "Person name (AI)", "pii", Severity.Medium, "person"),
        ["ADDR"] = new("ai_address", "Street address (AI)", "pii", Severity.Medium, "address"),
        ["ORG"]  = new("ai_org", "Organisation or project name (AI)", "confidential", Severity.Medium, "org"),
        ["MED"]  = new("ai_medical", "Health information (AI)", "phi", Severity.High, "medical"),
    };

    public const int Window = 128;
    public const int Stride = 96;
    public const double DefaultThreshold = 0.7;
    /// <summary>
    /// Column order must match the model's output labels. LOC has no Detectors entry, so it only
    /// survives by joining an address.
    /// </summary>
    public static readonly string[] Labels = { "O", "B-PER", "I-PER", "B-ADDR", "I-ADDR",
                                               "B-LOC", "I-LOC", "B-ORG", "I-ORG", "B-MED", "I-MED" };

    // Separators between two fragments of the same entity type: up to two spaces or tabs.
    private static readonly Regex SpGap = new(@"^[ \t]{0,2}$");
    // Separators between an address and a following location: up to three spaces, tabs or commas.
    private static readonly Regex AddrGap = new(@"^[ \t,]{0,3}$");

    private readonly Dictionary<string, int> _vocab;
    private readonly Func<long[], float[]> _run;
    private readonly int _unk, _cls, _sep;

    /// <param name="run">Maps a single window of input ids to its raw logits.</param>
    public AiDetector(string vocabText, Func<long[], float[]> run)
    {
        _vocab = new(StringComparer.Ordinal);
        var lines = vocabText.Replace("\r", "").Split('\n');
        // A token's id is its line index. Blank lines are skipped but still use up an index, and
        // the first of duplicate lines wins.
        for (int i = 0; i < lines.Length; i++) if (lines[i].Length > 0) _vocab.TryAdd(lines[i], i);
        _run = run;
        // A vocabulary without these three tokens throws here.
        _unk = _vocab["[UNK]"]; _cls = _vocab["[CLS]"]; _sep = _vocab["[SEP]"];
    }

    // BERT's basic tokeniser treats these four ASCII ranges as punctuation even where
    // Unicode classes a character as a symbol, such as "$".
    private static bool IsPunct(int cp)
    {
        if (cp >= 33 && cp <= 47 || cp >= 58 && cp <= 64 || cp >= 91 && cp <= 96 || cp >= 123 && cp <= 126)
            return true;
        var c = CharUnicodeInfo.GetUnicodeCategory(cp);
        return c is UnicodeCategory.OtherPunctuation or UnicodeCategory.OpenPunctuation
            or UnicodeCategory.ClosePunctuation or UnicodeCategory.DashPunctuation
            or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.ConnectorPunctuation;
    }
    private static bool IsWs(int cp) => cp is ' ' or '\t' or '\n' or '\r'
        || CharUnicodeInfo.GetUnicodeCategory(cp) == UnicodeCategory.SpaceSeparator;
    private static bool IsControl(int cp)
    {
        // These are Control characters in Unicode, but they must reach IsWs so that they separate
        // words.
        if (cp is '\t' or '\n' or '\r') return false;
        var c = CharUnicodeInfo.GetUnicodeCategory(cp);
        return c is UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse;
    }
    private static bool IsCjk(int cp) =>
        cp is (>= 0x4E00 and <= 0x9FFF) or (>= 0x3400 and <= 0x4DBF) or (>= 0x20000 and <= 0x2A6DF)
           or (>= 0x2A700 and <= 0x2B73F) or (>= 0x2B740 and <= 0x2B81F) or (>= 0x2B820 and <= 0x2CEAF)
           or (>= 0xF900 and <= 0xFAFF) or (>= 0x2F800 and <= 0x2FA1F);

    /// <summary>
    /// An unpaired surrogate is returned on its own, and IsControl then drops it through its
    /// Surrogate category.
    /// </summary>
    private static int CodePointAt(string s, int i, out int len)
    {
        if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
        { len = 2; return char.ConvertToUtf32(s[i], s[i + 1]); }
        len = 1; return s[i];
    }

    /// <remarks>
    /// Returns WordPiece token ids and a parallel array of source offsets. Words over
    /// 100 chars become <c>[UNK]</c>, which also keeps the greedy longest-match inner
    /// loop bounded on pasted document dumps.
    /// </remarks>
    public (List<int> Ids, List<(int S, int E)> Offsets) Tokenize(string text)
    {
        var words = new List<Word>();
        Word? cur = null;
        void Flush() { if (cur is { Chars.Length: > 0 }) words.Add(cur); cur = null; }

        for (int i = 0; i < text.Length;)
        {
            int cp = CodePointAt(text, i, out int len), s = i, e = i + len; i = e;
            // Dropped characters do not split a word, so a format character inside a word leaves
            // it joined.
            if (cp == 0 || cp == 0xFFFD || IsControl(cp)) continue;
            if (IsWs(cp)) { Flush(); continue; }
            var one = char.ConvertFromUtf32(cp);
            if (IsCjk(cp) || IsPunct(cp))
            { Flush();
              var cjk = new Word();
              foreach (var c in one.ToLowerInvariant()) { cjk.Chars.Append(c); cjk.Map.Add(s); cjk.Ends.Add(e); }
              words.Add(cjk); }
            else
            { var norm = one.ToLowerInvariant().Normalize(NormalizationForm.FormD).ToLowerInvariant();
              foreach (var c in norm)
                  if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                  { (cur ??= new()).Chars.Append(c); cur.Map.Add(s); cur.Ends.Add(e); } }
        }
        Flush();

        var ids = new List<int>();
        var offsets = new List<(int, int)>();
        foreach (var w in words)
        {
            var txt = w.Chars.ToString();
            // Length is counted in code points, so a surrogate pair counts once towards the limit
            // of 100.
            int n = 0; for (int i = 0; i < txt.Length; i++) if (!char.IsLowSurrogate(txt[i])) n++;
            if (n > 100) { ids.Add(_unk); offsets.Add((w.Map[0], w.Ends[^1])); continue; }
            var pieces = new List<(int Id, int S, int End)>();
            int start = 0; bool bad = false;
            while (start < txt.Length)
            {
                int end = txt.Length; string? found = null;
                while (start < end)
                {
                    var sub = txt[start..end];
                    if (start > 0) sub = "##" + sub;                       // WordPiece marks only the CONTINUATION
                    if (_vocab.ContainsKey(sub)) { found = sub; break; }
                    end--;
                }
                // One unmatched position turns the whole word into a single [UNK], not just the
                // rest of it.
                if (found == null) { bad = true; break; }
                pieces.Add((_vocab[found], w.Map[start], w.Ends[end - 1]));
                start = end;
            }
            if (bad) { ids.Add(_unk); offsets.Add((w.Map[0], w.Ends[^1])); continue; }
            foreach (var (id, os, oe) in pieces) { ids.Add(id); offsets.Add((os, oe)); }
        }
        return (ids, offsets);
    }

    /// <summary>
    /// The tokeniser's intermediate: one whitespace/punctuation word with a per-character
    /// map back to the start and end of its source code point.
    /// </summary>
    private sealed class Word
    {
        public System.Text.StringBuilder Chars = new();
        public List<int> Map = new();
        public List<int> Ends = new();
    }

    public static List<(int S, int E)> Windows(int n, int win = Window, int stride = Stride)
    {
        // 128 - 2 leaves a 126-token body per window.
        win -= 2;                                                  // leave room for [CLS]/[SEP]
        var o = new List<(int, int)>();
        if (n <= win) { o.Add((0, n)); return o; }
        // For n = 300 with a 126-token body this gives (0,126), (96,222) and (192,300).
        // Neighbouring windows share 30 tokens, and the last window ends exactly at n.
        for (int s = 0; ; s += stride) { o.Add((s, Math.Min(n, s + win))); if (s + win >= n) break; }
        return o;
    }

    public sealed record Result(IReadOnlyList<AiEntity> Entities, bool Complete, int Tokens, int Analysed, long Ms);

    /// <param name="budgetMs">
    /// Best-effort deadline, checked before each window. Stopping early leaves the tail
    /// unanalysed; <see cref="Result.Complete"/> reports whether every token was seen.
    /// </param>
    public Result Analyze(string text, int budgetMs = 150)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var (ids, offsets) = Tokenize(text ?? "");
        var n = ids.Count; int L = Labels.Length;
        // Empty or whitespace-only input counts as complete with no tokens.
        if (n == 0) return new Result(Array.Empty<AiEntity>(), true, 0, 0, sw.ElapsedMilliseconds);

        var sum = new float[n * L];
        var count = new int[n];
        int analysed = 0;
        foreach (var (s, e) in Windows(n))
        {
            // Elapsed time includes tokenising, so a slow tokenise can leave no window run at all.
            // The result is then incomplete with Analysed 0.
            if (sw.ElapsedMilliseconds > budgetMs) break;
            var win = new long[(e - s) + 2]; win[0] = _cls;
            for (int k = s; k < e; k++) win[k - s + 1] = ids[k];
            win[^1] = _sep;
            var logits = _run(win);
            var ex = new double[L];
            for (int t = 0; t < e - s; t++)                        // strip [CLS] at 0 and [SEP] at last
            {
                // The logits are laid out as window positions × L, and row 0 is [CLS], so body
                // token t sits at row t + 1.
                int off = (t + 1) * L;
                double mx = double.NegativeInfinity, z = 0;
                for (int l = 0; l < L; l++) mx = Math.Max(mx, logits[off + l]);
                // Subtracting the row maximum keeps Math.Exp from overflowing without changing the
                // softmax.
                for (int l = 0; l < L; l++) { ex[l] = Math.Exp(logits[off + l] - mx); z += ex[l]; }
                for (int l = 0; l < L; l++) sum[(s + t) * L + l] += (float)(ex[l] / z);
                count[s + t]++;
            }
            // Windows start at 0 and overlap, so every token in [0, analysed) has been seen at
            // least once.
            analysed = Math.Max(analysed, e);
        }

        // Only tokens covered by two windows need dividing. Every token below analysed has a count
        // of at least one, and tokens past it stay zero but are never decoded.
        for (int t = 0; t < n; t++) if (count[t] > 1) { for (int l = 0; l < L; l++) sum[t * L + l] /= count[t]; }
        // Passing analysed as the length keeps Decode from reading the unscored tail.
        return new Result(Decode(text, offsets, sum, analysed), analysed >= n, n, analysed, sw.ElapsedMilliseconds);
    }

    private static bool IsAlnum(char c) => char.IsLetterOrDigit(c);

    public static List<AiEntity> Decode(string text, List<(int S, int E)> offsets, float[] probs, int n)
    {
        int L = Labels.Length;
        var raw = new List<(string Type, int S, int E, List<double> Conf)>();
        int open = -1;
        for (int t = 0; t < n; t++)
        {
            int arg = 0;
            for (int l = 1; l < L; l++) if (probs[t * L + l] > probs[t * L + arg]) arg = l;
            double conf = probs[t * L + arg];
            var lab = Labels[arg];
            // The negated comparison also closes the entity when the confidence is NaN.
            if (lab == "O" || !(conf > 0)) { open = -1; continue; }
            var pos = lab[..1]; var ty = lab[2..];
            var (s, e) = offsets[t];
            // A B- tag still continues the open entity when its piece touches the previous one
            // with no gap, so a word split into pieces stays one fragment even if a later piece is
            // tagged B. Because open >= 0, t is always above 0 here.
            if (open >= 0 && raw[open].Type == ty && (pos == "I" || offsets[t - 1].E == s))
            { var r = raw[open]; r.Conf.Add(conf); raw[open] = (r.Type, r.S, e, r.Conf); continue; }
            raw.Add((ty, s, e, new List<double> { conf }));
            open = raw.Count - 1;
        }

        var merged = new List<AiEntity>();
        // Fragments of the same type join across a short run of spaces or tabs; a newline
        // never joins, so "1234 Maple\nStreet" stays two entities.
        foreach (var r in raw)
        {
            int s = r.S, e = r.E;
            while (s > 0 && IsAlnum(text[s - 1])) s--;             // extend to whole words
            while (e < text.Length && IsAlnum(text[e])) e++;
            var ent = new AiEntity(r.Type, s, e, r.Conf.Average());
            // After whole-word extension an entity can start before the previous one ends. It is
            // kept separate, which also stops the gap slice below from getting a negative range.
            if (merged.Count == 0 || ent.Start < merged[^1].End) { merged.Add(ent); continue; }
            var gap = text[merged[^1].End..ent.Start];
            bool same = merged[^1].Type == ent.Type && SpGap.IsMatch(gap);
            // An address followed by its locality joins into the address.
            bool join = merged[^1].Type == "ADDR" && ent.Type == "LOC" && AddrGap.IsMatch(gap);
            // An address keeps its best score, so a weaker locality cannot pull it below the
            // threshold. Other types average pairwise, so later fragments weigh more: 0.9, 0.8
            // then 0.7 give ((0.9 + 0.8) / 2 + 0.7) / 2 = 0.775.
            if (same || join) merged[^1] = merged[^1] with { End = ent.End,
                Score = merged[^1].Type == "ADDR" ? Math.Max(merged[^1].Score, ent.Score) : (merged[^1].Score + ent.Score) / 2 };
            else merged.Add(ent);
        }
        // A LOC on its own is not reported; it only counts when joined into an address.
        merged.RemoveAll(e => e.Type == "LOC");
        return merged;
    }

    public sealed class Options
    {
        public double Threshold { get; init; } = DefaultThreshold;
        public ISet<string>? DisabledTypes { get; init; }                  // null = none
        public ISet<string>? EnabledCategories { get; init; }              // null = all
        public Severity MinSeverity { get; init; }
        public ISet<string>? DisabledDetectors { get; init; }
        public IReadOnlyList<string>? Allowlist { get; init; }
    }

    /// <summary>
    /// Converts model entities into findings, applying threshold, type, category, detector
    /// and severity filters. Allowlist is a case-insensitive substring test on the entity's
    /// own span. Entities overlapping an existing finding are dropped.
    /// </summary>
    public static List<Finding> ToFindings(string text, IEnumerable<AiEntity> entities,
                                           Options o, IReadOnlyList<Finding> existing)
    {
        // Blank entries are removed because every string contains the empty string, so they would
        // allow everything.
        var allow = (o.Allowlist ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a))
                                                          .Select(a => a.ToLowerInvariant()).ToList();
        var findings = new List<Finding>();
        foreach (var e in entities)
        {
            // A score equal to the threshold passes, and a null set means nothing is disabled.
            if (Detectors.TryGetValue(e.Type, out var d)
                && !(e.Score < o.Threshold)
                && o.DisabledTypes?.Contains(d.Type) != true
                && (o.EnabledCategories == null || o.EnabledCategories.Contains(d.Category))
                && o.DisabledDetectors?.Contains(d.Id) != true
                && d.Severity >= o.MinSeverity)
            {
                var raw = text[new Range(e.Start, e.End)];
                // Spans with fewer than two characters after trimming are not reported.
                if (raw.Trim().Length < 2) continue;
                var lv = raw.ToLowerInvariant();
                if (allow.Any(a => lv.Contains(a))) continue;
                // Spans are half-open, so a finding that ends where the entity starts does not
                // overlap it.
                if (existing.Any(f => f.Start < e.End && e.Start < f.Start + f.Length)) continue;
                findings.Add(new Finding(d.Id, d.Category, d.Name, d.Severity, e.Start, e.End - e.Start,
                    Detector.MaskValue(raw, "full", d.Id), "full")
                { Score = Math.Round(e.Score, 2) });
            }
        }
        return findings;
    }

    /// <summary>
    /// Regex wins on overlap. And a rule the user disabled stays disabled: ToFindings
    /// filters those ids out up front, so the model cannot re-surface what someone switched off.
    /// </summary>
    public static DetectionResult Merge(DetectionResult regex, IReadOnlyList<Finding> ai)
    {
        // Returns the same instance when there is nothing to add.
        if (ai.Count == 0) return regex;
        return new DetectionResult
        {
            OriginalText = regex.OriginalText,
            Partial = regex.Partial,
            Findings = regex.Findings.Concat(ai.Where(a => !regex.Findings.Any(f => f.Start < a.Start + a.Length && a.Start < f.Start + f.Length)))
                                     .OrderBy(f => f.Start).ToList(),
        };
    }
}

public static class SeverityExt
{
    /// <summary>
    /// Null or unrecognised text parses as Low.
    /// </summary>
    public static Severity Parse(this string? s) => (s ?? "").ToLowerInvariant() switch
    {
        "critical" => Severity.Critical, "high" => Severity.High, "medium" => Severity.Medium, _ => Severity.Low,
    };
    public static string Label(this Severity s) => s switch
    {
        Severity.Critical => "Critical", Severity.High => "High", Severity.Medium => "Medium", _ => "Low",
    };
}
