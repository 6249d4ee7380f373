using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Reads the text operators out of a PDF's (usually Flate-compressed) content streams.
/// Built-in, no dependencies: pull out what the drawing positions on the page as real
/// text -- the `Tj`/`TJ` operands -- inflating `FlateDecode` streams as we go. Scattered
/// `Title(...)`-style metadata strings that sit outside those streams are skimmed separately.
/// </summary>
public static class PdfText
{
    /// <summary>Stop reading after this much text (a backstop for degenerate files).</summary>
    private const int MaxText = 2 * 1024 * 1024;

    /// <summary>Metadata/trailer strings whose value rarely shows up in the content streams.</summary>
    private static readonly Regex Meta = new(@"/(?:Title|Author|Subject|Keywords|V)\s*\(([^)]{1,300})\)", RegexOptions.Compiled);

    /// <summary>`TJ` arrays (group 1), `Tj` / `'` / `"` literal strings (group 2, escaped `\(`/`\)` included) and `T*` / `ET` line ends (group 3).</summary>
    private static readonly Regex Ops = new(@"\[((?:\((?:\\.|[^\\)])*\)|[^\]])*)\]\s*TJ|\(((?:\\.|[^\\)])*)\)\s*(?:Tj|'|"")|(T\*|ET)", RegexOptions.Compiled);

    /// <summary>String operands (and TJ number spacing) inside one TJ array.</summary>
    private static readonly Regex Inner = new(@"\(((?:\\.|[^\\)])*)\)|(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <summary>A stream's dictionary (lazily, up to 600 characters) followed by the `stream` keyword.</summary>
    private static readonly Regex StreamStart = new(@"<<([\s\S]{0,600}?)>>\s*stream\r?\n", RegexOptions.Compiled);

    /// <summary>
    /// Each stream in the file that isn't an image, in file order: its dictionary, its body, and
    /// whether the body was `FlateDecode`d (those bodies are already inflated, capped to 16 MB).
    /// Unfiltered bodies are returned raw; streams with any other filter are skipped. The
    /// `stream` keyword is located on its own and the body runs to the first `endstream` after
    /// it, so a length that lies about where the data ends still yields a stream.
    /// At most <c>maxStreams</c> are considered.
    /// </summary>
    private static IEnumerable<(string Dict, string? Body, bool Inflated)> Streams(byte[] pdf, string latin, int maxStreams)
    {
        int count = 0, pos = 0;
        while (count < maxStreams)
        {
            var m = StreamStart.Match(latin, pos);
            if (!m.Success) yield break;

            int dataStart = m.Index + m.Length;
            int end = latin.IndexOf("endstream", dataStart, StringComparison.Ordinal);
            if (end < 0) yield break; // a truncated file; nothing more to find

            pos = end; // resume at this one's endstream

            // The match may start at an earlier object's "<<" and run over several objects;
            // keep only what follows the last " obj", which is this stream's own dictionary.
            string dict = m.Groups[1].Value;
            int objAt = dict.LastIndexOf(" obj", StringComparison.Ordinal);
            if (objAt >= 0) dict = dict[(objAt + " obj".Length)..];
            if (Regex.IsMatch(dict, @"/Subtype\s*/Image")) continue;
            count++;

            if (dict.Contains("/FlateDecode", StringComparison.Ordinal))
            {
                var inflated = Inflate(pdf, dataStart, end - dataStart); // binary-safe; latin1 keeps the bytes
                if (inflated != null) yield return (dict, Encoding.Latin1.GetString(inflated), true);
            }
            else if (!dict.Contains("/Filter", StringComparison.Ordinal))
            {
                // No declared filter: read the body as-is.
                yield return (dict, latin[dataStart..end], false);
            }
        }
    }

    /// <summary>
    /// The inflated bodies of the file's `FlateDecode` streams, in file order. Image XObjects
    /// (a detector would misread pixel data as text) are skipped.
    /// </summary>
    public static IEnumerable<string> InflatedStreams(byte[] pdf, string? latin = null, int maxStreams = 400) =>
        Streams(pdf, latin ?? Encoding.Latin1.GetString(pdf), maxStreams)
            .Where(s => s.Inflated)
            .Select(s => s.Body!);

    public static string Extract(byte[] pdf)
    {
        // latin-1: the stream body is raw bytes, and we have to match the "endstream" keyword
        // without losing the binary-safe body offsets. The encoding is not a font encoding --
        // no CMaps here, so Tj/TJ operands are treated per-byte (non-ASCII glyphs are mangled).
        string latin = Encoding.Latin1.GetString(pdf);
        var sb = new StringBuilder();
        foreach (var s in Streams(pdf, latin, maxStreams: 2000))
        {
            string body = s.Body!;
            if (sb.Length > MaxText) break;
            if (!Regex.IsMatch(body, @"\b(Tj|TJ)\b")) continue; // not a text content stream
            foreach (Match op in Ops.Matches(body))
            {
                if (op.Groups[1].Success)
                {
                    // Each TJ array operand: (string) and/or number-in-thousandths spacing.
                    foreach (Match a in Inner.Matches(op.Groups[1].Value))
                    {
                        if (a.Groups[1].Success)
                        {
                            sb.Append(Unescape(a.Groups[1].Value));
                        }
                        else if (double.TryParse(a.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double kern)
                            && kern < -200)
                        {
                            sb.Append(' '); // a notable kern gap reads as a space
                        }
                    }
                }
                else if (op.Groups[2].Success)
                {
                    sb.Append(Unescape(op.Groups[2].Value)); // a single Tj / ' / " string
                }
                else
                {
                    sb.Append('\n'); // T* / ET: a line break (covers PDFs that don't use Td for layout)
                }
            }
            sb.Append('\n'); // end of one content stream
        }
        foreach (Match m in Meta.Matches(latin))
        {
            sb.Append('\n').Append(m.Groups[1].Value); // separate from the page text, keep invisible
        }

        var result = sb.ToString();
        return result.Length > MaxText ? result[..MaxText] : result;
    }

    /// <summary>PDF literal-string escapes. Consumes the backslash: <c>\n</c> becomes a real newline.</summary>
    private static string Unescape(string s) => Regex.Replace(s, @"\\([nrtbf()\\]|[0-7]{1,3})", static m =>
    {
        return m.Groups[1].Value switch
        {
            "n" => "\n", "r" => "\r", "t" => "\t", "b" => "\b", "f" => "\f",
            "(" => "(", ")" => ")", "\\" => "\\",
            var oct => ((char)Convert.ToInt32(oct, 8)).ToString()
        };
    });

    /// <summary>zlib-inflate, capped so a decompression bomb can't exhaust memory.</summary>
    private static byte[]? Inflate(byte[] data, int start, int length)
    {
        try
        {
            using var src = new MemoryStream(data, start, length, false);
            using var zip = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            var buf = new byte[81920];
            int n;
            while ((n = zip.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                if (dst.Length > 16 * 1024 * 1024) break; // 16 MB per stream is plenty for text
            }
            return dst.ToArray();
        }
        catch { return null; }
    }
}
