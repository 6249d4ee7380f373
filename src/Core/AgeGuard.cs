using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Kids' age-based protection, read from the age.json rule file.
/// </summary>
public sealed class AgeGuard
{
    public static readonly string[] Bands = ["u13", "13-15", "16-17"];
    public const int PinIterations = 150_000;
    public const int MaxFails = 5;
    public const long LockMs = 60_000;
    public const long MaxLockMs = 900_000;

    /// <summary>
    /// Three or more of the same letter shrink to one, so "looool" becomes "lol". A doubled letter
    /// is left alone.
    /// </summary>
    static readonly Regex Squeeze = new(@"(\p{L})\1{2,}", Opts);

    static readonly HashSet<char> Delete =
    [
        '\u200B', '\u200C', '\u200D', '\u2060', '\uFEFF', '\u00AD'
    ];

    static readonly Dictionary<char, string> Ligatures = new()
    {
        ['ß'] = "ss", ['æ'] = "ae", ['œ'] = "oe", ['ø'] = "o", ['ł'] = "l", ['đ'] = "d", ['ı'] = "i"
    };

    readonly List<Cat> _cats = [];
    readonly Dictionary<string, Regex?> _allow = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _leet = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _conf = new(StringComparer.Ordinal);
    readonly Regex? _support;
    readonly string _symbols;
    readonly int _maxChars;
    readonly JsonObject _messages;
    readonly Dictionary<string, string> _bandLabels = new(StringComparer.Ordinal);

    const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    public string Version { get; }
    public IReadOnlyList<AgeResource> Resources { get; }
    public IReadOnlyList<string> AiApps { get; }

    // Category ids, so the parent screen can list them from the rule file
    // rather than repeating ids in its own code.
    public IEnumerable<string> CategoryIds => _cats.Select(c => c.Id);

    /// <summary>
    /// Turn one word-list entry into its regex source. " ?" reads as an optional
    /// space, a space becomes a gap and "\d" becomes a digit class.
    /// </summary>
    internal static string EntrySource(string e) =>
        e.Replace(" ?", @"\s*").Replace(" ", @"\s+").Replace(@"\d", "[0-9]");

    // Every entry becomes one alternative, matched only as whole words:
    // no letter or digit may touch it on either side.
    static Regex? PhraseRe(IEnumerable<string> list)
    {
        var entries = (list ?? []).Select(e => "(?:" + EntrySource(e) + ")").ToList();
        if (entries.Count == 0) return null;
        return new Regex(@"(?<![\p{L}\p{N}])(?:" + string.Join("|", entries) + @")(?![\p{L}\p{N}])", Opts);
    }

    sealed record Cat(string Id, string Label, HashSet<string> Bands, bool Always, bool SelfHarm, string[] VetoBy, Regex? Re);

    static string[] Strings(JsonNode? n) => n is JsonArray a
        ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).Where(s => s != null).Select(s => s!).ToArray()
        : [];

    public AgeGuard(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("age.json could not be parsed.");
        Version = root["version"]?.GetValue<string>() ?? "";
        _maxChars = root["maxChars"] is JsonValue mv && mv.TryGetValue<int>(out var mc) ? mc : 20000;

        foreach (var (k, v) in (root["leet"] as JsonObject ?? []))
            if (v is JsonValue lv) _leet[k] = lv.GetValue<string>();
        foreach (var (k, v) in (root["confusables"] as JsonObject ?? []))
            if (v is JsonValue cv) _conf[k] = cv.GetValue<string>();

        // The leet keys that are pure symbols. Fold keeps these and turns other punctuation into
        // spaces, so the leet step can still see them.
        _symbols = string.Concat(_leet.Keys.Where(k => !k.Any(char.IsLetterOrDigit)));

        foreach (var (k, v) in root["allow"] as JsonObject ?? [])
            // Phrase entries, matched as whole words.
            _allow[k] = PhraseRe(Strings(v));

        foreach (var c in root["categories"] as JsonArray ?? [])
        {
            if (c is not JsonObject o) continue;
            var id = o["id"]?.GetValue<string>() ?? "";
            _cats.Add(new Cat(
                id,
                o["label"]?.GetValue<string>() ?? id,
                Strings(o["bands"]).ToHashSet(StringComparer.Ordinal),
                o["always"] is JsonValue av && av.TryGetValue<bool>(out var alw) && alw,
                o["selfHarm"] is JsonValue sv && sv.TryGetValue<bool>(out var sh) && sh,
                Strings(o["vetoBy"]),
                // Phrase entries, same matching as the allowances.
                PhraseRe(Strings(o["terms"]))));
        }

        _support = PhraseRe(Strings(root["support"]));
        _messages = root["messages"] as JsonObject ?? [];
        foreach (var (k, v) in root["bands"] as JsonObject ?? [])
            if (v?["label"] is JsonValue bv && bv.TryGetValue<string>(out var bl)) _bandLabels[k] = bl;

        Resources = (root["resources"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(r => new AgeResource(
                r["region"]?.GetValue<string>() ?? "",
                r["name"]?.GetValue<string>() ?? "",
                r["detail"]?.GetValue<string>() ?? "",
                r["url"]?.GetValue<string>() ?? ""))
            .ToList();
        AiApps = Strings(root["aiApps"]);
    }

    public static AgeGuard LoadDefault()
    {
        var file = Path.Combine(RuleSet.RulesDirectory, "age.json");
        return new AgeGuard(File.ReadAllText(file));
    }

    static bool IsMark(System.Text.Rune r) =>
        System.Text.Rune.GetUnicodeCategory(r) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    static string CollapseSpaces(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>Lowercase, strip invisible characters and accents, keep letters and digits.</summary>
    public string Fold(string? text)
    {
        var s = text ?? "";
        // Caps the text that goes through the regexes at maxChars (20000 by default), never
        // between the two halves of a surrogate pair.
        if (s.Length > _maxChars) s = s[..(char.IsHighSurrogate(s[_maxChars - 1]) ? _maxChars - 1 : _maxChars)];

        var vis = new StringBuilder(s.Length);
        // Invisible characters go first, so they cannot split a word.
        foreach (var ch in s) if (!Delete.Contains(ch)) vis.Append(ch);
        // FormKC folds compatibility forms, such as fullwidth letters, before lowercasing.
        s = vis.ToString().Normalize(NormalizationForm.FormKC).ToLowerInvariant();

        vis.Clear();
        // The keys are lowercase, so this runs after lowercasing. These letters have no
        // decomposition, so stripping accents alone would not reduce them.
        foreach (var ch in s)
            vis.Append(Ligatures.TryGetValue(ch, out var l) ? l : ch);
        // FormD splits accents off as marks, and the loop below drops them.
        s = vis.ToString().Normalize(NormalizationForm.FormD);

        vis.Clear();
        foreach (var r in s.EnumerateRunes())
        {
            if (IsMark(r)) continue;
            var ch = r.ToString();
            vis.Append(System.Text.Rune.IsLetter(r) || System.Text.Rune.IsNumber(r) || System.Text.Rune.IsWhiteSpace(r) || _symbols.Contains(ch, StringComparison.Ordinal) ? ch : " ");
        }
        return CollapseSpaces(vis.ToString());
    }

    static string Strip(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
            sb.Append(System.Text.Rune.IsLetter(r) || System.Text.Rune.IsNumber(r) || r.Value == ' ' ? r.ToString() : " ");
        return CollapseSpaces(sb.ToString());
    }

    static bool HasLetter(string s) => s.EnumerateRunes().Any(System.Text.Rune.IsLetter);

    /// <summary>
    /// The forms the text can take with confusables, leet glyphs, spaced-out
    /// letters and squeezed repeats normalised away. Each form is a match
    /// candidate.
    /// </summary>
    public List<string> Variants(string? text)
    {
        var f = Fold(text);
        var stripped = Strip(f);

        var tokens = f.Split(' ').Select(tok =>
        {
            var sb = new StringBuilder();
            foreach (var r in tok.EnumerateRunes())
            {
                var ch = r.ToString();
                sb.Append(_conf.TryGetValue(ch, out var v) ? v : ch);
            }
            var u = sb.ToString();
            // Leet glyphs are only mapped in tokens that already hold a letter, so a token of only
            // digits or symbols stays as it is.
            if (HasLetter(u) && u.EnumerateRunes().Any(r => _leet.ContainsKey(r.ToString())))
            {
                sb.Clear();
                foreach (var r in u.EnumerateRunes())
                {
                    var ch = r.ToString();
                    sb.Append(_leet.TryGetValue(ch, out var v) ? v : ch);
                }
                u = sb.ToString();
            }
            return u;
        });

        // Drops any symbol the leet map did not replace.
        var mapped = Strip(string.Join(" ", tokens));
        var words = mapped.Length > 0 ? mapped.Split(' ') : [];
        var letters = new List<string>();
        // A run of three or more single letters is joined, so "b a d" becomes "bad". One or two
        // lone letters stay as separate words.
        for (var i = 0; i < words.Length;)
        {
            var j = i;
            while (j < words.Length && words[j].Length == 1 && char.IsLetter(words[j][0])) j++;
            if (j - i >= 3) { letters.Add(string.Concat(words[i..j])); i = j; }
            else { letters.Add(words[i]); i++; }
        }
        var joined = string.Join(" ", letters);
        var squeezed = Squeeze.Replace(joined, "$1");

        // Empty and duplicate forms are dropped. An empty result means there is nothing to match.
        return new[] { stripped, mapped, joined, squeezed }.Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    static bool AnyMatch(Regex? re, List<string> vs) => re != null && vs.Any(v => re.IsMatch(v));

    public static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    /// <summary>
    /// Test one section of text against the rule file. Returns the first
    /// blocking category, or a none result that says whether support talk was
    /// seen. An allowance group named in a category's vetoBy list overrides
    /// that category.
    /// </summary>
    public AgeResult Check(string? text, string band, bool unlocked = false)
    {
        // "off" or an unknown band checks nothing, not even support talk.
        if (band == null || !Bands.Contains(band) || string.IsNullOrWhiteSpace(text)) return AgeResult.None;
        var vs = Variants(text);
        if (vs.Count == 0) return AgeResult.None;

        var allowHit = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Categories run in file order, and the first unvetoed match is the result.
        foreach (var c in _cats)
        {
            // Unlocking skips every category except those marked always.
            if (!c.Bands.Contains(band) || (unlocked && !c.Always)) continue;
            if (!AnyMatch(c.Re, vs)) continue;
            // Each allowance group is matched at most once per call and the result is cached. A
            // group not in the rule file has no regex and never vetoes.
            if (c.VetoBy.Any(g => allowHit.TryGetValue(g, out var v) ? v : (allowHit[g] = AnyMatch(_allow.GetValueOrDefault(g), vs)))) continue;
            return new AgeResult(true, c.Id, c.Label, c.Always, c.SelfHarm, false);
        }
        // Support talk is only reported when nothing blocks, so a blocking result always has
        // Support false.
        return AgeResult.None with { Support = AnyMatch(_support, vs) };
    }

    /// <summary>True when the process name is on the covered-AI-apps list.</summary>
    public bool IsAiApp(string? process)
    {
        // ".exe" is removed wherever it appears, ignoring case, so "Name.EXE" and "name" match.
        var p = (process ?? "").Trim().Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
        return p.Length > 0 && AiApps.Contains(p, StringComparer.OrdinalIgnoreCase);
    }

    public string Message(string key, string lang = "en", IDictionary<string, string>? vars = null)
    {
        string? Pick(string lg)
        {
            var m = _messages[lg] as JsonObject;
            return m != null && m[key] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
        }
        var l = (lang ?? "en").ToLowerInvariant();
        // "en-GB" becomes "en". A missing message falls back to English, then to the key itself.
        if (l.Length > 2) l = l[..2];
        var text = Pick(l) ?? Pick("en") ?? key;
        // Placeholders are written as {name} and replaced as plain text.
        foreach (var (k, v) in vars ?? new Dictionary<string, string>()) text = text.Replace("{" + k + "}", v);
        return text;
    }

    public string CategoryLabel(string id) => _cats.FirstOrDefault(c => c.Id == id)?.Label ?? id ?? "";
    /// <summary>
    /// "off" with no label shows as "Off". An unknown band is shown as given.
    /// </summary>
    public string BandLabel(string? band) => band == null || !_bandLabels.TryGetValue(band, out var l) ? (band == "off" ? "Off" : band ?? "") : l;

    public static string CleanBand(string? b) => b != null && Bands.Contains(b) ? b : "off";

    public static bool PinFormatOk(string? pin) => pin != null && Regex.IsMatch(pin, @"^[0-9]{4,12}$");

    /// <summary>
    /// Iterations of 0 or less use PinIterations. The output is 32 bytes, which is 44 Base64
    /// characters.
    /// </summary>
    public static string HashPin(string pin, string saltB64, int iterations) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Convert.FromBase64String(saltB64), iterations > 0 ? iterations : PinIterations, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Set a new PIN. Returns a new record so the caller writes it without
    /// relying on interior mutation. It throws on a bad PIN, because a silent
    /// failure here would look like a saved PIN when it is not.
    /// </summary>
    public static FamilyState WithNewPin(FamilyState f, string pin)
    {
        if (!PinFormatOk(pin)) throw new ArgumentException("The PIN must be 4 to 12 digits");
        var g = f.Clone();
        // A fresh 16-byte salt every time, so the same PIN never gives the same stored hash.
        g.Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        g.Iterations = PinIterations;
        g.PinHash = HashPin(pin, g.Salt, g.Iterations);
        g.Fails = 0;
        g.LockUntil = 0;
        return g;
    }

    /// <summary>
    /// Check a PIN with rate limiting: five tries, then a lockout that doubles
    /// up to a cap. The lock is held in the returned state, not only in memory.
    /// </summary>
    public static PinCheck VerifyPin(FamilyState family, string pin, long nowMs)
    {
        // Works on a copy, so the caller's state changes only when it saves the returned State.
        var f = (family ?? new FamilyState()).Clone();
        // With no PIN set, nothing can be verified: Ok is false and NoPin is true.
        if (string.IsNullOrEmpty(f.PinHash) || string.IsNullOrEmpty(f.Salt)) return new PinCheck(false, false, 0, true, f);
        // While locked, the attempt is neither hashed nor counted.
        if (f.LockUntil > nowMs) return new PinCheck(false, true, f.LockUntil, false, f);

        bool ok = false;
        if (PinFormatOk(pin))
            try
            {
                // Compares the Base64 strings in fixed time. A hash of a different length simply
                // compares unequal.
                ok = CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(HashPin(pin, f.Salt, f.Iterations)),
                    Encoding.ASCII.GetBytes(f.PinHash));
            }
            catch (FormatException)
            {
                ok = false; // a mangled salt or hash is just a wrong PIN
            }

        if (ok)
        {
            f.Fails = 0;
            f.LockUntil = 0;
            return new PinCheck(true, false, 0, false, f);
        }
        f.Fails += 1;
        // Five failures lock for 60 s, and each later failure doubles that: 120 s, 240 s, 480 s,
        // then capped at 900 s. The shift is capped at 20 so it cannot overflow. Fails only resets
        // on success, so a wrong PIN after a lock ends locks again at once.
        if (f.Fails >= MaxFails) f.LockUntil = nowMs + Math.Min(MaxLockMs, LockMs * (1L << Math.Min(20, f.Fails - MaxFails)));
        return new PinCheck(false, f.LockUntil > nowMs, f.LockUntil, false, f);
    }

    /// <summary>
    /// What applies on this device and to this profile. A policy always
    /// wins; the local setting only applies when no policy band is set.
    /// </summary>
    public static FamilyEffective Effective(FamilyState? family, string? policyBand, long nowMs)
    {
        var f = family ?? new FamilyState();
        var setupDone = !string.IsNullOrEmpty(f.PinHash);

        var policy = CleanBand(policyBand);
        // A policy band never counts as unlocked, whatever the local unlock time says.
        if (policy != "off") return new FamilyEffective(policy, true, "policy", false, 0, setupDone);

        var local = CleanBand(f.Band);
        // An unlock time only counts while a local band is on.
        var unlocked = local != "off" && f.UnlockUntil > nowMs;
        return new FamilyEffective(
            local,
            local != "off",
            local != "off" ? "local" : "none",
            unlocked,
            unlocked ? f.UnlockUntil : 0,
            setupDone);
    }

    public static bool ChangeNeedsPin(FamilyState? f) => f != null && !string.IsNullOrEmpty(f.PinHash);
}
