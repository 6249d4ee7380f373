using System.Globalization;

namespace BravoVel.Desktop.Core;

/// <summary>
/// The plain-text side of the settings window: the search match and the lists typed into its text
/// fields. No UI here, so it runs under test.
/// </summary>
public static class SettingsText
{
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>
    /// True when every word of the query appears in the title or the hint, ignoring case and
    /// accents: "usb print" finds "Files copied to USB drives and documents you print".
    /// </summary>
    public static bool Matches(string query, string title, string? hint)
    {
        string text = title + "\n" + hint;
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(w => Compare.IndexOf(text, w, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    /// <summary>
    /// Entries separated by commas or line breaks (with lines, by line breaks only), trimmed,
    /// without blanks or repeats (case ignored).
    /// </summary>
    public static List<string> Split(string? text, bool lines = false) =>
        (text ?? "").Split(lines ? ['\n', '\r'] : [',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// "app = value" lines into a map; a line without both sides is skipped, and the value is
    /// kept in lower case ("WhatsApp = Relaxed" gives WhatsApp → relaxed).
    /// </summary>
    public static Dictionary<string, string> ParsePairs(string? text)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (text ?? "").Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
                map[parts[0]] = parts[1].ToLowerInvariant();
        }
        return map;
    }

    public static string FormatPairs(IReadOnlyDictionary<string, string> map) =>
        string.Join(Environment.NewLine, map.Select(kv => kv.Key + " = " + kv.Value));

    /// <summary>
    /// The apps where Enter makes a new line: the default document editors not switched to chat,
    /// then the apps switched to document.
    /// </summary>
    public static List<string> DocumentApps(AppSettings s) =>
        MonitorPolicy.DefaultDocumentApps.Where(a => !IsMode(s, a, "chat"))
            .Concat(s.EnterModes.Where(kv => kv.Value.Equals("document", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Writes EnterModes so that <see cref="DocumentApps"/> gives exactly these apps: a listed app
    /// is a document editor, a default editor left out becomes chat, any other entry is dropped.
    /// </summary>
    public static void SetDocumentApps(AppSettings s, IEnumerable<string> apps)
    {
        var wanted = apps.Select(MonitorPolicy.Normalize).Where(a => a.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        s.EnterModes.Clear();
        foreach (var a in MonitorPolicy.DefaultDocumentApps.Where(a => !wanted.Contains(a)))
            s.EnterModes[a] = "chat";
        foreach (var a in wanted.Where(a => !MonitorPolicy.DefaultDocumentApps.Contains(a, StringComparer.OrdinalIgnoreCase)))
            s.EnterModes[a] = "document";
    }

    private static bool IsMode(AppSettings s, string app, string mode) =>
        s.EnterModes.TryGetValue(app, out var m) && m.Equals(mode, StringComparison.OrdinalIgnoreCase);
}
