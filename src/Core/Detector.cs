using System.Text;
using System.Text.RegularExpressions;

namespace BravoVel.Desktop.Core;

/// <summary>
/// The regex scanner: the rules of a <see cref="RuleSet"/> plus the user's configuration
/// (disabled detectors, allowlist, custom rules, confidential terms). Configure swaps in a new
/// immutable snapshot, so a scan on another thread always sees one whole configuration.
/// </summary>
public sealed class Detector
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

    /// <summary>English name of a confidential-term finding; rules-i18n.json builtin.company_term translates it.</summary>
    public const string CompanyTermName = "Confidential term";

    private sealed record Rule(string Id, string Name, string Category, string Pack, Severity Severity,
        Regex Re, string? Validator, ContextDef? Context, string Mask);

    private sealed record Config(HashSet<string> Disabled, List<string> Allow, List<Rule> Custom, List<Regex> Terms);

    private readonly List<Rule> _rules = new();
    private volatile Config _config = new(new(StringComparer.OrdinalIgnoreCase), [], [], []);

    public RuleSet Rules { get; }

    public Detector(RuleSet rules)
    {
        Rules = rules;
        // A rule whose pattern does not compile is left out rather than failing the whole set.
        foreach (var d in rules.Detectors)
            if (Compile(d.Pattern, d.CaseSensitive) is { } re)
                _rules.Add(new Rule(d.Id, d.Name, d.Category, d.PackOrDefault, SeverityExt.Parse(d.Severity),
                    re, d.Validator, d.Context, d.Mask));
    }

    public static Detector LoadDefault() => new(RuleSet.LoadDefault());

    private static Regex? Compile(string pattern, bool caseSensitive)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        try
        {
            return new Regex(pattern, (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase)
                | RegexOptions.CultureInvariant, Timeout);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Replaces the whole configuration. Ids compare case-insensitively; blank entries are dropped.</summary>
    public void Configure(IEnumerable<string>? disabledDetectors, IEnumerable<string>? allowlist,
        IEnumerable<CustomRule>? customRules, IEnumerable<string>? confidentialTerms)
    {
        var custom = new List<Rule>();
        foreach (var c in customRules ?? [])
        {
            if (Compile(c.Pattern, c.CaseSensitive) is not { } re) continue;
            var id = string.IsNullOrWhiteSpace(c.Id) ? "custom" : c.Id.Trim();
            // Blank or unknown severities count as High, the default everywhere a rule is made.
            var word = (c.Severity ?? "").Trim().ToLowerInvariant();
            var sev = word is "low" or "medium" or "high" or "critical" ? word.Parse() : Severity.High;
            custom.Add(new Rule(id, string.IsNullOrWhiteSpace(c.Name) ? id : c.Name, "custom", "", sev, re, null, null,
                string.IsNullOrEmpty(c.Mask) ? "full" : c.Mask));
        }
        // Terms match as whole words in any case, with any run of whitespace between their words.
        var terms = (confidentialTerms ?? []).Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => new Regex(@"(?<!\w)" + string.Join(@"\s+", t.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape)) + @"(?!\w)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout))
            .ToList();
        _config = new Config(
            new HashSet<string>((disabledDetectors ?? []).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()), StringComparer.OrdinalIgnoreCase),
            (allowlist ?? []).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.ToLowerInvariant()).ToList(),
            custom, terms);
    }

    /// <param name="enabledCategories">Null scans every category.</param>
    /// <param name="enabledPacks">Null scans every pack; custom rules and terms belong to none.</param>
    public DetectionResult Scan(string text, ISet<string>? enabledCategories = null, Severity minSeverity = Severity.Low,
        ISet<string>? enabledPacks = null)
    {
        if (string.IsNullOrEmpty(text)) return new DetectionResult { OriginalText = text ?? "" };
        var cfg = _config;
        var findings = new List<Finding>();
        bool partial = false;

        void Run(Rule r)
        {
            if (cfg.Disabled.Contains(r.Id) || enabledCategories != null && !enabledCategories.Contains(r.Category)) return;
            var found = new List<Finding>();
            try
            {
                foreach (Match m in r.Re.Matches(text))
                {
                    if (m.Length == 0 || !Validators.Check(r.Validator, m.Value)) continue;
                    var sev = r.Severity;
                    if (r.Context != null && !NearContext(text, m, r.Context)) sev = SeverityExt.Parse(r.Context.LowerTo);
                    if (sev < minSeverity) continue;
                    var lv = m.Value.ToLowerInvariant();
                    if (cfg.Allow.Any(a => lv.Contains(a))) continue;
                    found.Add(new Finding(r.Id, r.Category, r.Name, sev, m.Index, m.Length, MaskValue(m.Value, r.Mask, r.Id), r.Mask)
                        { Example = IsExample(m.Value) });
                }
            }
            // A rule that runs out of time is skipped, and the result says the scan is incomplete.
            catch (RegexMatchTimeoutException) { partial = true; return; }
            findings.AddRange(found);
        }

        foreach (var r in _rules)
            if (enabledPacks == null || enabledPacks.Contains(r.Pack)) Run(r);
        foreach (var r in cfg.Custom) Run(r);
        foreach (var re in cfg.Terms)
            Run(new Rule("company_term", CompanyTermName, "confidential", "", Severity.High, re, null, null, "full"));

        return new DetectionResult
        {
            OriginalText = text,
            Findings = findings.OrderBy(f => f.Start).ThenByDescending(f => f.Severity).ToList(),
            Partial = partial,
        };
    }

    private static bool NearContext(string text, Match m, ContextDef c)
    {
        int s = Math.Max(0, m.Index - c.Window), e = Math.Min(text.Length, m.Index + m.Length + c.Window);
        var around = text[s..e];
        return c.Words.Any(w => around.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsExample(string value)
    {
        var v = Regex.Replace(value, @"[\s-]", "");
        return Rules.ExampleValues.Any(x => v.Contains(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The text with each finding replaced by its mask. The most severe finding wins at equal
    /// starts, and one starting inside an already masked span widens that mask to its own end.
    /// </summary>
    public string Mask(DetectionResult result)
    {
        var text = result.OriginalText;
        var sb = new StringBuilder(text.Length);
        int idx = 0;
        foreach (var f in result.Findings.OrderBy(f => f.Start).ThenByDescending(f => f.Severity))
        {
            if (f.Length <= 0 || f.Start >= text.Length) continue;
            if (f.Start < idx) { idx = Math.Max(idx, Math.Min(f.Start + f.Length, text.Length)); continue; }
            int len = Math.Min(f.Length, text.Length - f.Start);
            sb.Append(text, idx, f.Start - idx).Append(MaskValue(text.Substring(f.Start, len), f.Mask, f.DetectorId));
            idx = f.Start + len;
        }
        return sb.Append(text, idx, text.Length - idx).ToString();
    }

    /// <summary>
    /// Full: <c>[REDACTED:ID]</c>. Partial: every letter or digit but the last four becomes '*',
    /// separators stay; a value with four or fewer letters and digits is masked fully.
    /// </summary>
    public static string MaskValue(string value, string mask, string detectorId)
    {
        var full = "[REDACTED:" + detectorId.ToUpperInvariant() + "]";
        if (!string.Equals(mask, "partial", StringComparison.OrdinalIgnoreCase)) return full;
        int keep = value.Count(char.IsLetterOrDigit);
        if (keep <= 4) return full;
        var sb = new StringBuilder(value.Length);
        int seen = 0;
        foreach (var c in value)
            sb.Append(char.IsLetterOrDigit(c) && ++seen <= keep - 4 ? '*' : c);
        return sb.ToString();
    }
}

/// <summary>Check-digit tests that separate real numbers from look-alikes.</summary>
internal static class Validators
{
    /// <summary>True when the named validator accepts the value; an unknown or empty name accepts all.</summary>
    public static bool Check(string? name, string value) => (name ?? "").ToLowerInvariant() switch
    {
        "luhn" => Luhn(Digits(value)),
        "iban" => Iban(value),
        "aba" => Aba(Digits(value)),
        "verhoeff" => Verhoeff(Digits(value)),
        "nhs" => Nhs(Digits(value)),
        _ => true,
    };

    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    public static bool Luhn(string d)
    {
        if (d.Length < 2) return false;
        int sum = 0;
        for (int i = 0; i < d.Length; i++)
        {
            int n = d[d.Length - 1 - i] - '0';
            if (i % 2 == 1) { n *= 2; if (n > 9) n -= 9; }
            sum += n;
        }
        return sum % 10 == 0;
    }

    /// <summary>ISO 13616: the first four characters moved to the end, letters as 10–35, mod 97 = 1.</summary>
    public static bool Iban(string value)
    {
        var s = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (s.Length < 15 || s.Length > 34) return false;
        int rem = 0;
        foreach (var c in s[4..] + s[..4])
        {
            if (char.IsAsciiDigit(c)) rem = (rem * 10 + (c - '0')) % 97;
            else if (char.IsAsciiLetterUpper(c)) rem = (rem * 100 + (c - 'A' + 10)) % 97;
            else return false;
        }
        return rem == 1;
    }

    /// <summary>US routing number: weights 3, 7, 1 repeated, sum divisible by 10.</summary>
    public static bool Aba(string d)
    {
        if (d.Length != 9) return false;
        int[] w = { 3, 7, 1 };
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (d[i] - '0') * w[i % 3];
        return sum % 10 == 0;
    }

    private static readonly int[,] VD =
    {
        {0,1,2,3,4,5,6,7,8,9},{1,2,3,4,0,6,7,8,9,5},{2,3,4,0,1,7,8,9,5,6},{3,4,0,1,2,8,9,5,6,7},
        {4,0,1,2,3,9,5,6,7,8},{5,9,8,7,6,0,4,3,2,1},{6,5,9,8,7,1,0,4,3,2},{7,6,5,9,8,2,1,0,4,3},
        {8,7,6,5,9,3,2,1,0,4},{9,8,7,6,5,4,3,2,1,0},
    };
    private static readonly int[,] VP =
    {
        {0,1,2,3,4,5,6,7,8,9},{1,5,7,6,2,8,3,0,9,4},{5,8,0,3,7,9,6,1,4,2},{8,9,1,6,0,4,3,5,2,7},
        {9,4,5,3,1,2,6,8,7,0},{4,2,8,6,5,7,3,9,0,1},{2,7,9,3,8,0,6,4,1,5},{7,0,4,6,9,1,3,2,5,8},
    };

    /// <summary>Verhoeff check digit (Aadhaar).</summary>
    public static bool Verhoeff(string d)
    {
        if (d.Length < 2) return false;
        int c = 0;
        for (int i = 0; i < d.Length; i++) c = VD[c, VP[i % 8, d[d.Length - 1 - i] - '0']];
        return c == 0;
    }

    /// <summary>NHS number: weights 10..2 over the first nine digits, 11 − (sum mod 11) is the tenth.</summary>
    public static bool Nhs(string d)
    {
        if (d.Length != 10) return false;
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (d[i] - '0') * (10 - i);
        int check = 11 - sum % 11;
        if (check == 11) check = 0;
        return check != 10 && check == d[9] - '0';
    }
}
