using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Reads Microsoft sensitivity labels from Office documents (docProps/custom.xml and
/// docMetadata/LabelInfo.xml) and PDFs (the MSIP_Label_* keys of the Info dictionary or XMP),
/// and matches them against the labels the user or company protects.
/// </summary>
public static class SensitivityLabels
{
    private const long MaxDocBytes = 25L * 1024 * 1024;

    private static readonly HashSet<string> LabelExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".pptx", ".pptm", ".pdf",
    };

    // MSIP_Label_<guid>_<Key> with its value: a custom.xml property, a PDF Info string or an XMP element.
    private static readonly Regex[] MsipKeys =
    {
        new(@"name=""MSIP_Label_([0-9a-fA-F-]{36})_(\w+)""[^>]*>\s*<vt:\w+>([^<]*)<", RegexOptions.Compiled),
        new(@"/MSIP_Label_([0-9a-fA-F-]{36})_(\w+)\s*\(([^)]*)\)", RegexOptions.Compiled),
        new(@"<\w+:MSIP_Label_([0-9a-fA-F-]{36})_(\w+)>([^<]*)<", RegexOptions.Compiled),
    };

    private static readonly Regex LabelInfo = new(@"<(?:\w+:)?label\b([^>]*)>", RegexOptions.Compiled);

    public static bool CanCarryLabel(string path) => LabelExts.Contains(Path.GetExtension(path));

    /// <summary>All bytes, read even while another app has the file open for writing. May throw.</summary>
    public static byte[] SharedRead(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The enabled labels on a document; empty for anything missing, unreadable or unsupported. Never throws.</summary>
    public static List<SensitivityLabel> FromFile(string path)
    {
        try
        {
            if (!CanCarryLabel(path) || !File.Exists(path) || new FileInfo(path).Length > MaxDocBytes) return [];
            var bytes = SharedRead(path);
            var texts = new List<string>();
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var latin = Encoding.Latin1.GetString(bytes);
                texts.Add(latin);
                texts.AddRange(PdfText.InflatedStreams(bytes, latin));
            }
            else
            {
                using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
                foreach (var name in new[] { "docProps/custom.xml", "docMetadata/LabelInfo.xml" })
                    if (zip.GetEntry(name) is { } e)
                        using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) texts.Add(sr.ReadToEnd());
            }
            return Parse(texts);
        }
        catch { return []; }
    }

    private static List<SensitivityLabel> Parse(IEnumerable<string> texts)
    {
        var labels = new List<SensitivityLabel>();
        void add(SensitivityLabel l)
        {
            // The first sighting of an id wins, so a named MSIP label beats its nameless LabelInfo twin.
            if (!labels.Any(x => x.Id.Equals(l.Id, StringComparison.OrdinalIgnoreCase))) labels.Add(l);
        }
        foreach (var text in texts)
        {
            var byId = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var re in MsipKeys)
                foreach (Match m in re.Matches(text))
                {
                    if (!byId.TryGetValue(m.Groups[1].Value, out var keys))
                        byId[m.Groups[1].Value] = keys = new(StringComparer.OrdinalIgnoreCase);
                    keys[m.Groups[2].Value] = m.Groups[3].Value.Trim();
                }
            foreach (var (id, k) in byId)
                if (k.GetValueOrDefault("Enabled", "").Equals("true", StringComparison.OrdinalIgnoreCase))
                    add(new SensitivityLabel(id, k.GetValueOrDefault("Name", ""), k.GetValueOrDefault("Method", ""), k.GetValueOrDefault("SiteId", "")));

            foreach (Match m in LabelInfo.Matches(text))
            {
                string attr(string n) => Regex.Match(m.Groups[1].Value, @"\b" + n + @"=""([^""]*)""") is { Success: true } a ? a.Groups[1].Value : "";
                var id = attr("id").Trim('{', '}');
                if (id.Length == 0 || attr("enabled") is not ("1" or "true") || attr("removed") is "1" or "true") continue;
                add(new SensitivityLabel(id, "", attr("method"), attr("siteId").Trim('{', '}')));
            }
        }
        return labels;
    }

    /// <summary>The labels whose name or id (braces ignored) is one of the protected names, in any case.</summary>
    public static List<SensitivityLabel> Protected(IEnumerable<SensitivityLabel> labels, IEnumerable<string> protectedNames)
    {
        var names = protectedNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().Trim('{', '}'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return names.Count == 0 ? [] : labels.Where(l => names.Contains(l.Name.Trim()) || names.Contains(l.Id.Trim('{', '}'))).ToList();
    }

    /// <summary>Both lists joined: first, then second, trimmed, blanks dropped, distinct in any case.</summary>
    public static List<string> Effective(IEnumerable<string>? first, IEnumerable<string>? second)
        => (first ?? []).Concat(second ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A label shown as a finding, so it can be warned about and logged like one.</summary>
    public static Finding ToFinding(SensitivityLabel label)
        => new("mip_label", "confidential", Loc.T("label.finding", label.Display), Severity.High, 0, 0, label.Display, "full");
}
