using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Desktop file scanner. Extracts text from drag-dropped / picked files so the scan
/// pipeline can check them — text files, PDFs and OOXML (docx/xlsx/pptx) documents.
/// </summary>
public static class FileScanner
{
    /// <summary>
    /// 5 MB = 5,242,880 bytes, compared with the on-disk file length, not the decoded character
    /// count.
    /// </summary>
    private const long MaxBytes = 5L * 1024 * 1024;        // 5 MB for plain text
    private const long MaxDocBytes = 25L * 1024 * 1024;    // 25 MB for documents

    private static readonly HashSet<string> TextExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".json", ".env", ".log", ".yaml", ".yml", ".xml",
        ".pem", ".key", ".ini", ".cfg", ".conf", ".properties", ".cs", ".js", ".ts",
        ".jsx", ".tsx", ".py", ".java", ".go", ".rb", ".php", ".c", ".cpp", ".h",
        ".hpp", ".rs", ".sh", ".ps1", ".sql", ".html", ".css", ".toml", ".bat",
        ".cmd", ".vue", ".swift", ".kt",
    };

    private static readonly HashSet<string> OfficeExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".pptx", ".pptm",
    };

    private static readonly Regex Tags = new("<[^>]+>", RegexOptions.Compiled);

    /// <summary>True when the file's extension marks it as text, an Office document or a PDF.</summary>
    public static bool IsScannable(string path)
    {
        // A path with no extension gives "", which matches no set and so is never scannable.
        var ext = Path.GetExtension(path);
        return TextExts.Contains(ext)
             || OfficeExts.Contains(ext)
             || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Extract scannable text from a single file; "" when it can't be read.</summary>
    public static string ExtractText(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            var fi = new FileInfo(path);
            var ext = Path.GetExtension(path);

            // Office and PDF files are tested before the plain-text limit so that they get the
            // larger 25 MB cap.
            if (OfficeExts.Contains(ext))
            {
                if (fi.Length > MaxDocBytes) return "";
                return ExtractOffice(path, ext);
            }

            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                if (fi.Length > MaxDocBytes) return "";
                return PdfText.Extract(SensitivityLabels.SharedRead(path));
            }

            // Any other extension is still size-checked here, but it returns "" unless it is in
            // TextExts.
            if (fi.Length > MaxBytes) return "";
            if (TextExts.Contains(ext))
            {
                // Sharing ReadWrite and Delete lets files that are open or locked for writing in
                // another app still be read.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A byte order mark overrides the UTF-8 default, so UTF-16 files decode correctly.
                using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return sr.ReadToEnd();
            }
        }
        catch { }
        return "";
    }

    /// <summary>Scan a file and attach its document label signals.</summary>
    public static ScannedFile Scan(string path) => new(
        path,
        IsScannable(path) ? ExtractText(path) : "",
        SensitivityLabels.FromFile(path));

    /// <summary>Pulls the text parts out of an OOXML archive; extraction stops once about
    /// 2M characters have been collected. "" when the archive can't be read.</summary>
    private static string ExtractOffice(string path, string ext)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

            // The default branch covers docx, docm and dotx, which keep their text in word/ parts.
            string pattern = ext.ToLowerInvariant() switch
            {
                ".xlsx" or ".xlsm" => "^xl/(sharedStrings|worksheets/sheet\\d+)\\.xml$",
                ".pptx" or ".pptm" => "^ppt/(slides/slide\\d+|notesSlides/notesSlide\\d+)\\.xml$",
                _ => "^word/(document|header\\d*|footer\\d*|footnotes|comments)\\.xml$",
            };
            var sb = new StringBuilder();
            // The main body comes first. The other parts keep their archive order because OrderBy
            // is a stable sort.
            foreach (var entry in zip.Entries.Where(e => Regex.IsMatch(e.FullName, pattern))
                                   .OrderBy(e => e.FullName == "word/document.xml" ? 0 : 1))
            {
                using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                var xml = sr.ReadToEnd();
                // Paragraph, row and shared-string ends become newlines before the tags are
                // stripped; otherwise adjacent paragraphs would run together into one word.
                xml = Regex.Replace(xml, @"</(w:p|a:p|row|si)>", "\n");
                xml = Regex.Replace(xml, @"<(w:tab|w:br)\b[^>]*/>", "\t");
                xml = Regex.Replace(xml, @"</c>", "\t");
                // Tags are stripped before entities are decoded, so a decoded "<" in the text is
                // never taken as a tag.
                xml = Tags.Replace(xml, "");
                sb.Append(WebUtility.HtmlDecode(xml)).Append('\n');
                // The cap of 2,097,152 chars is checked only after a whole part is appended, so
                // the result can exceed it by up to one part.
                if (sb.Length > 2 * 1024 * 1024) break;
            }
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Scan multiple dropped files; returns combined text and names of scanned files.</summary>
    public static string ScanDroppedFiles(IEnumerable<string> paths, out List<string> scannedNames)
    {
        scannedNames = new List<string>();
        var combined = new StringBuilder();
        foreach (var p in paths)
        {
            if (!IsScannable(p)) continue;
            var text = ExtractText(p);
            // Files that yield no text are left out of scannedNames and add no separator.
            if (text.Length > 0)
            {
                scannedNames.Add(Path.GetFileName(p));
                combined.Append(text).Append('\n');
            }
        }
        return combined.ToString();
    }
}
