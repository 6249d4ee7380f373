using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Produces a redacted COPY of a file - every detected value is replaced by its masked form, the original is
/// never touched.
///
/// How much of the file survives depends on the format:
///   • Plain text / csv / json / markdown / code - re-encoded losslessly, values replaced in place.
///   • Word / Excel / PowerPoint (.docx .xlsx .pptx and the macro-enabled variants) - these are zip packages
///     of XML, so redaction is done INSIDE the XML with no dependencies: the values are found first, then
///     the exact `w:t` / `a:t` / `t` elements that hold them are rewritten with their entities re-encoded.
///     The rest of the package is copied over unchanged.
///     Legacy .doc/.xls/.ppt (OLE binary) are rejected with an instruction instead of being half-handled.
///   • PDF - each page is turned into an image with the removed spans blanked, so the removed text can't be
///     copied back out. See <see cref="PdfRedactor"/>.
/// </summary>
public static class DocumentRedactor
{
    /// <summary>Plain-text formats - re-encoded losslessly.</summary>
    public static readonly string[] TextExtensions =
        { ".txt", ".csv", ".tsv", ".json", ".jsonl", ".md", ".log", ".xml", ".yaml", ".yml", ".ini", ".cfg",
          ".conf", ".env", ".sql", ".html", ".htm", ".eml", ".vcf", ".ics", ".properties", ".toml" };

    /// <summary>Zip-packaged Office documents - redacted inside the XML, everything else copied over.</summary>
    public static readonly string[] OfficeExtensions = { ".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm" };

    /// <summary>Legacy OLE binaries - rejected with a message rather than half-handled.</summary>
    public static readonly string[] LegacyExtensions = { ".doc", ".xls", ".ppt", ".rtf" };

    /// <summary>
    /// Builds "Supported documents|*.txt;*.csv;…;*.pdf|All files|*.*", so legacy formats never
    /// appear in the supported list.
    /// </summary>
    public static string FileFilter =>
        "Supported documents|*" + string.Join(";*", TextExtensions.Concat(OfficeExtensions).Append(".pdf")) + "|All files|*.*";

    /// <summary>
    /// Writes <c>name_redacted_yyyyMMdd-HHmmss.ext</c> next to the original and returns where it went plus
    /// exactly what was in it. Never overwrites the original.
    /// </summary>
    public static Report Redact(string path, Func<string, DetectionResult> scan, Detector detector,
                                DateTime? now = null)
    {
        // Lower-cased so ".DOCX" and ".docx" match the same extension lists.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // One-second resolution, so "a.csv" becomes "a_redacted_" plus the stamp plus ".csv";
        // passing now fixes the name.
        var stamp = (now ?? DateTime.Now).ToString("yyyyMMdd-HHmmss");
        // The suffix always changes the file name, so the output path never equals the input path.
        var output = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + "_redacted_" + stamp + ext);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts every finding, including overlapped ones that masking folds into one span, so totals
        // can exceed the number of masked spans.
        void count(DetectionResult r) { foreach (var f in r.Findings) counts[f.DetectorName] = counts.GetValueOrDefault(f.DetectorName) + 1; }
        string? note = null;

        // Checked before any branch writes, so a rejected file leaves nothing on disk.
        if (LegacyExtensions.Contains(ext))
            throw new InvalidOperationException(
                "This is an older Office format. Open it and use Save As to save it as .docx, .xlsx or .pptx, then redact that copy.");

        if (TextExtensions.Contains(ext))
        {
            var (text, enc) = ReadText(path);
            var r = scan(text);
            count(r);
            // Written back in the encoding detected on read, so a UTF-16 file or a BOM carries
            // over.
            File.WriteAllText(output, MaskFull(r), enc);
        }
        else if (OfficeExtensions.Contains(ext))
        {
            File.WriteAllBytes(output, RedactOffice(File.ReadAllBytes(path), ext, scan, detector, count));
        }
        else if (ext == ".pdf")
        {
            var (bytes, pages) = PdfRedactor.Redact(File.ReadAllBytes(path), scan, count);
            File.WriteAllBytes(output, bytes);
            note = $"The redacted PDF is an image of each of its {pages} page(s), so the removed text can't be copied back out.";
        }
        else
            throw new InvalidOperationException(
                "BravoVel can redact text files, Word, Excel, PowerPoint and PDF documents.");

        // Sensitivity labels are read from the ORIGINAL and surfaced on the report so the result can show
        // the classification up front.
        var labels = SensitivityLabels.FromFile(path);
        // Labels are reported for every format, but only Office files get the label note.
        if (labels.Count > 0 && OfficeExtensions.Contains(ext))
            note = (note is null ? "" : note + "\n") + Loc.T("redact.labelNote",
                string.Join(", ", labels.Select(l => l.Display)));

        // Logs only the type and counts, never a path or a found value.
        OpsLog.Info("document.redacted", new { type = ext, items = counts.Values.Sum(), labels = labels.Count });
        return new Report(output, counts.Values.Sum(), counts, note) { Labels = labels };
    }

    // ----- masking ----------------------------------------------------------------------------------------

    /// <summary>The whole matched span is replaced, most severe finding first when they overlap.</summary>
    internal static string MaskFull(DetectionResult r)
    {
        var text = r.OriginalText;
        var sb = new StringBuilder(text.Length);
        var idx = 0;
        // At equal starts the most severe finding is applied; a finding that starts inside an
        // already masked span widens that mask to its own end.
        foreach (var f in r.Findings.OrderBy(f => f.Start).ThenByDescending(f => f.Severity))
        {
            // With spans [5,15) and [10,20), the second widens the first mask, so characters 5-19
            // become one placeholder.
            if (f.Start < idx) { idx = Math.Max(idx, f.Start + f.Length); continue; }   // covered by a stronger finding
            sb.Append(text, idx, f.Start - idx)
              .Append(Detector.MaskValue(text.Substring(f.Start, f.Length), "full", f.DetectorId));
            idx = f.Start + f.Length;
        }
        // With no findings the text comes back unchanged.
        return sb.Append(text, idx, text.Length - idx).ToString();
    }

    private static (string text, Encoding enc) ReadText(string path)
    {
        // Without a BOM the file is read as UTF-8; a BOM switches to the encoding it names.
        using var sr = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return (sr.ReadToEnd(), sr.CurrentEncoding);
    }

    // ----- Office documents -------------------------------------------------------------------------------

    /// <summary>
    /// Rewrites the package entry by entry (same names, same order) and only re-encodes the entries that hold
    /// text or author metadata. Each wordprocessing/presentation paragraph is treated as a whole, so a number
    /// split across runs by formatting or spell-checking is still caught.
    /// </summary>
    private static byte[] RedactOffice(byte[] data, string ext, Func<string, DetectionResult> scan,
                                       Detector detector, Action<DetectionResult> tally)
    {
        using var src = new MemoryStream(data);
        using var zin = new ZipArchive(src, ZipArchiveMode.Read);
        using var dst = new MemoryStream();
        // leaveOpen keeps dst usable after zout is disposed, which is when the central directory
        // is written.
        using (var zout = new ZipArchive(dst, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var e in zin.Entries)
            {
                byte[] raw;
                using (var s = e.Open()) { using var m = new MemoryStream(); s.CopyTo(m); raw = m.ToArray(); }

                var name = e.FullName;
                string? newXml = null;

                // StartsWith(".doc") also covers .docm; plain .doc was already rejected.
                if (ext.StartsWith(".doc") && Regex.IsMatch(name, @"^word/(document|header\d*|footer\d*|footnotes|endnotes|comments)\.xml$"))
                    newXml = RedactContainers(Encoding.UTF8.GetString(raw), DocxPara, DocxText, scan, detector, tally);
                else if (ext.StartsWith(".ppt") && Regex.IsMatch(name, @"^ppt/(slides/slide\d+|notesSlides/notesSlide\d+|comments/.*)\.xml$"))
                    newXml = RedactContainers(Encoding.UTF8.GetString(raw), PptPara, PptText, scan, detector, tally);
                else if (ext.StartsWith(".xls") && (name == "xl/sharedStrings.xml"
                                                    || Regex.IsMatch(name, @"^xl/(worksheets/sheet\d+|comments\d*)\.xml$")))
                {
                    var xml = RedactContainers(Encoding.UTF8.GetString(raw), XlsxSi, XlsxText, scan, detector, tally);
                    // Formula cells hold their visible value in <v>; strings are already covered above.
                    // Each <v> is scanned alone, so numbers and shared-string indexes never join.
                    if (name.StartsWith("xl/worksheets/")) xml = RedactContainers(xml, XlsxValue, XlsxValue, scan, detector, tally);
                    newXml = xml;
                }
                else if (name == "docProps/core.xml")        // author + last editor are identity, not content
                    newXml = Regex.Replace(Encoding.UTF8.GetString(raw), @"(<(dc:creator|cp:lastModifiedBy)(?:\s[^>]*)?>)[^<]*(</\2>)", "$1$3");
                else if (name == "docProps/app.xml")
                    newXml = Regex.Replace(Encoding.UTF8.GetString(raw), @"(<(Company|Manager)>)[^<]*(</\2>)", "$1$3");

                // Disposed at the end of each iteration; create-mode archives accept only one open
                // entry stream at a time.
                using var o = zout.CreateEntry(name, CompressionLevel.Optimal).Open();
                // Rewritten XML is saved as UTF-8 without a BOM; other entries keep their original
                // bytes.
                var bytes = newXml is null ? raw : new UTF8Encoding(false).GetBytes(newXml);
                o.Write(bytes, 0, bytes.Length);
            }
        }
        // Read only after zout is disposed, otherwise the archive would lack its directory.
        return dst.ToArray();
    }

    /// <summary>
    /// Office text is not contiguous on screen. Word/PowerPoint split one visual line into several `w:t`/`a:t`
    /// elements (one per text-property change), Excel does the same and keeps plain strings inside sharedStrings.xml.
    /// A value split across runs would be missed if runs were matched one at a time, so the whole paragraph is
    /// matched instead.
    /// </summary>
    internal static string RedactContainers(string xml, Regex container, Regex textNode, Func<string, DetectionResult> scan,
                                            Detector detector, Action<DetectionResult> tally) =>
        container.Replace(xml, m => RedactNodes(m.Value, textNode, scan, detector, tally));

    internal static string RedactNodes(string fragment, Regex textNode, Func<string, DetectionResult> scan,
                                       Detector detector, Action<DetectionResult> tally)
    {
        var nodes = textNode.Matches(fragment).Cast<Match>().ToList();
        if (nodes.Count == 0) return fragment;
        // Entities are decoded first, so finding offsets refer to the decoded text, e.g. "&amp;"
        // counts as one character.
        var texts = nodes.Select(n => WebUtility.HtmlDecode(n.Groups[2].Value)).ToList();
        var joined = string.Concat(texts);
        // Whitespace-only paragraphs are never scanned and never tallied.
        if (joined.Trim().Length == 0) return fragment;
        var r = scan(joined);
        // Without findings the fragment is returned byte for byte.
        if (!r.HasFindings) return fragment;
        tally(r);

        // Offset of each node in the joined paragraph, so every character is routed back to its own node.
        var starts = new int[texts.Count];
        // Texts "AB", "CDE", "F" give starts 0, 2, 5.
        for (var i = 1; i < texts.Count; i++) starts[i] = starts[i - 1] + texts[i - 1].Length;
        var rebuilt = texts.Select(_ => new StringBuilder()).ToList();
        int NodeAt(int pos)
        {
            // Searching from the end lets an empty node yield to the next node with the same
            // start; position 2 maps to node 1.
            for (var k = texts.Count - 1; k >= 0; k--) if (pos >= starts[k]) return k;
            return 0;
        }
        var cursor = 0; var cover = 0;
        foreach (var f in r.Findings.OrderBy(f => f.Start).ThenByDescending(f => f.Severity))
        {
            if (f.Start < cover) { cursor = cover = Math.Max(cover, f.Start + f.Length); continue; }   // stronger mask widened
            for (var i = cursor; i < f.Start; i++) rebuilt[NodeAt(i)].Append(joined[i]);
            // The whole mask goes to the node holding the first masked character; later nodes in
            // the span may end up empty.
            rebuilt[NodeAt(f.Start)].Append(Detector.MaskValue(joined.Substring(f.Start, f.Length), "full", f.DetectorId));
            cursor = cover = f.Start + f.Length;
        }
        for (var i = cursor; i < joined.Length; i++) rebuilt[NodeAt(i)].Append(joined[i]);
        // A redacted node must survive surrounding whitespace - OOXML strips leading and trailing spaces on
        // load unless xml:space="preserve" is set, which would eat the spacing next to the placeholder.
        // The attribute is inserted before the closing `>` of the opening tag as written.
        var sb = new StringBuilder(fragment.Length);
        var idx = 0;
        for (var i = 0; i < nodes.Count; i++)
        {
            var n = nodes[i];
            sb.Append(fragment, idx, n.Index - idx);
            var open = n.Groups[1].Value;
            if (open.StartsWith("<w:t") && !open.Contains("xml:space"))
                open = open.Insert(open.Length - 1, " xml:space=\"preserve\"");
            // Once a paragraph has a finding, every node in it is re-encoded, not just the changed
            // ones.
            sb.Append(open).Append(WebUtility.HtmlEncode(rebuilt[i].ToString())).Append(n.Groups[3].Value);
            idx = n.Index + n.Length;
        }
        sb.Append(fragment, idx, fragment.Length - idx);
        return sb.ToString();
    }

    /// <summary>
    /// \b keeps w:pPr and similar tags out; empty self-closing paragraphs also match.
    /// </summary>
    private static readonly Regex DocxPara = new(@"<w:p\b[^>]*?(?:/>|>.*?</w:p>)", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// delText is included so text deleted under tracked changes is redacted too.
    /// </summary>
    private static readonly Regex DocxText = new(@"(<w:(?:t|delText)(?:\s[^>]*)?>)([^<]*)(</w:(?:t|delText)>)", RegexOptions.Compiled);
    private static readonly Regex PptPara  = new(@"<a:p\b[^>]*?(?:/>|>.*?</a:p>)", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex PptText  = new(@"(<a:t(?:\s[^>]*)?>)([^<]*)(</a:t>)", RegexOptions.Compiled);
    /// <summary>
    /// si is a shared-string item, is an inline string, text a cell comment.
    /// </summary>
    private static readonly Regex XlsxSi   = new(@"<(?:si|is|text)\b[^>]*>.*?</(?:si|is|text)>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex XlsxText = new(@"(<t(?:\s[^>]*)?>)([^<]*)(</t>)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a bare &lt;v&gt; with no attributes.
    /// </summary>
    private static readonly Regex XlsxValue = new(@"(<v>)([^<]*)(</v>)", RegexOptions.Compiled);

    /// <param name="OutputPath">The redacted copy, never overwriting the original.</param>
    /// <param name="Count">Total items redacted.</param>
    /// <param name="ByDetector">Breakdown of what was found, by detector.</param>
    /// <param name="Note">Anything the user should know about how complete the redacted copy is.</param>
    public sealed record Report(string OutputPath, int Count, IReadOnlyDictionary<string, int> ByDetector, string? Note)
    {
        /// <summary>Per-document sensitivity labels read from the original, so the result can show the classification.</summary>
        public IReadOnlyList<SensitivityLabel> Labels { get; init; } = Array.Empty<SensitivityLabel>();
    }
}
