/*
 * Classifies a piece of clipboard text as a malicious command, a business-email-compromise (BEC)
 * phrase, a suspicious URL, or nothing, using patterns and lists from the given RuleSet. The
 * constructor compiles the rule patterns once. Analyze tries the command patterns, then the BEC
 * patterns through MatchBec, then each http or https URL through AnalyzeUrl, and returns the first
 * hit. AnalyzeUrl tests the host in a fixed order and ends with an edit-distance comparison
 * against the typosquat targets.
 */
using System.Text.RegularExpressions;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

public sealed record ClipThreat(ClipThreatKind Kind, string Detail);

public sealed class ClipboardAnalyzer
{
    private readonly RuleSet _rules;
    private readonly List<Regex> _malicious = new();
    private readonly List<Regex> _bec = new();

    public ClipboardAnalyzer(RuleSet rules)
    {
        _rules = rules;
        // Every compiled pattern gets a 250 ms match timeout. A pattern that fails to compile is
        // dropped silently, so a bad rule removes only that one rule.
        var timeout = TimeSpan.FromMilliseconds(250);
        foreach (var p in rules.MaliciousCommandPatterns)
            try { _malicious.Add(new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, timeout)); }
            catch (Exception ex) { }
        foreach (var p in rules.BecPatterns)
            try { _bec.Add(new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, timeout)); }
            catch (Exception ex) { }
    }

    /// <summary>Returns the first matching BEC phrase in <paramref name="text"/>, or null.</summary>
    public string? MatchBec(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var re in _bec)
        {
            // A pattern that times out counts as no match, and the next pattern is tried.
            try
            {
                var m = re.Match(text);
                if (m.Success)
                    return m.Value.Length <= 80 ? m.Value : m.Value[..80] + "…";
            }
            catch (RegexMatchTimeoutException) { }
        }
        return null;
    }

    public ClipThreat Analyze(string text) => Analyze(text, true);

    /// <param name="becEnabled">False for managed-read-only copies — samples are
    /// often registrations/quotes and the stash is the wrong place for a guard.</param>
    public ClipThreat Analyze(string text, bool becEnabled)
    {
        if (string.IsNullOrWhiteSpace(text)) return new ClipThreat(ClipThreatKind.None, "");

        foreach (var re in _malicious)
        {
            // Only the first malicious match matters, and the snippet is the trimmed whole text,
            // not the matched part.
            try { if (re.IsMatch(text)) return new ClipThreat(ClipThreatKind.MaliciousCommand, Snippet(text)); }
            catch (RegexMatchTimeoutException) { }
        }

        if (becEnabled)
        {
            var bec = MatchBec(text);
            if (bec != null)
                return new ClipThreat(ClipThreatKind.BecFraud, bec);
        }

        // A URL ends at whitespace, a quote or an angle bracket. Only the first suspicious URL is
        // reported.
        var urls = Regex.Matches(text, @"https?://[^\s""'<>]+", RegexOptions.IgnoreCase);
        foreach (Match m in urls)
        {
            var suspicious = AnalyzeUrl(m.Value);
            if (suspicious != null)
                return new ClipThreat(ClipThreatKind.SuspiciousUrl, suspicious);
        }
        return new ClipThreat(ClipThreatKind.None, "");
    }

    private string? AnalyzeUrl(string url)
    {
        string host;
        try
        {
            host = new Uri(url).Host.ToLowerInvariant();
        }
        catch { return null; }
        if (string.IsNullOrEmpty(host)) return null;
        if (host.StartsWith("www.")) host = host[4..];

        if (host.Contains("xn--")) return host + " (punycode)";
        if (Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$")) return host + " (raw IP address)";
        // A host matches when it equals a shortener entry or is a subdomain of one.
        if (_rules.UrlShorteners.Any(s => host == s || host.EndsWith("." + s)))
            return host + " (URL shortener)";

        var dot = host.LastIndexOf('.');
        if (dot >= 0)
        {
            var tld = host[(dot + 1)..];
            if (_rules.SuspiciousTlds.Contains(tld)) return host + " (." + tld + " is high-risk)";
        }

        foreach (var target in _rules.TyposquatTargets)
        {
            // An exact match with a target clears the host at once and ends the loop. Otherwise a
            // host one or two edits away is flagged. For example, exampel.com against example.com
            // needs 2 substitutions.
            if (host == target) return null;
            var d = Levenshtein(host, target);
            if (d > 0 && d <= 2) return host + " (looks like " + target + ")";
        }
        return null;
    }

    private static string Snippet(string text)
    {
        var s = text.Trim();
        return s.Length <= 120 ? s : s[..120] + "…";
    }

    public static int Levenshtein(string a, string b)
    {
        if (a == b) return 0;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;

        // Two rolling rows replace the full matrix. After each swap, prev holds the finished row,
        // which is why the result is read from prev. For example, kitten against sitting gives 3.
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        return prev[b.Length];
    }
}
