using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// <para>
/// On-device PDF redaction. Every page is rendered with the built-in Windows PDF
/// renderer (the same engine that draws the file), full-page OCR finds the words at
/// their real pixel boxes, the detector decides what's sensitive, those words are
/// re-drawn as black boxes, and the page is re-emitted as an image-only PDF. Text that
/// isn't on any page (metadata, invisible layers) is simply never copied across.
/// </para>
/// </summary>
public static class PdfRedactor
{
    /// <summary>Render/OCR resolution (px per DIP). ~192 DPI: enough to read small print, fast enough for real documents.</summary>
    private const double Scale = 2.0;

    public static (byte[] redactedPdf, int pagesProcessed) Redact(
        byte[] pdf, Func<string, DetectionResult> scan, Action<DetectionResult> tally)
    {
        // OCR/rendering use Windows Runtime async APIs; run them off the caller's thread.
        var task = Task.Run(() => RedactAsync(pdf, scan, tally));
        // WaitAny does not throw, so a friendly error from the task reaches the caller unwrapped.
        if (Task.WaitAny(new Task[] { task }, TimeSpan.FromMinutes(5)) < 0) throw new InvalidOperationException("The PDF took too long to process.");
        return task.GetAwaiter().GetResult();
    }

    private static async Task<(byte[] redactedPdf, int pagesProcessed)> RedactAsync(
        byte[] pdf, Func<string, DetectionResult> scan, Action<DetectionResult> tally)
    {
        if (!OcrService.Available)
            throw new InvalidOperationException("PDF redaction needs Windows' text recognition (OCR) language pack for your language.");

        using var input = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(input.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pdf);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream(); // keep the stream open
        }
        input.Seek(0);

        Windows.Data.Pdf.PdfDocument doc;
        try { doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(input); }
        catch { throw new InvalidOperationException("This PDF can't be opened (it may be password-protected or damaged)."); }

        if (doc.PageCount > 300) throw new InvalidOperationException("PDFs over 300 pages aren't supported.");

        var pages = new List<(byte[] Jpeg, int W, int H, double Wpt, double Hpt)>();

        for (uint i = 0; i < doc.PageCount; i++)
        {
            using var page = doc.GetPage(i);
            var size = page.Size; // DIPs (1/96 inch)

            using var image = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var options = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, size.Width * Scale),
                DestinationHeight = (uint)Math.Max(1, size.Height * Scale),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            };
            await page.RenderToStreamAsync(image, options);

            byte[] pagePng = new byte[image.Size];
            image.Seek(0);
            using (var reader = new Windows.Storage.Streams.DataReader(image.GetInputStreamAt(0)))
            {
                await reader.LoadAsync((uint)image.Size);
                reader.ReadBytes(pagePng);
            }

            var result = OcrService.RecognizeWords(pagePng, 8000);
            var pagePngOut = pagePng;
            if (result != null && result.Text.Trim().Length > 0)
            {
                var found = scan(result.Text);
                if (found.HasFindings)
                {
                    tally(found);
                    var values = found.Findings.Select(f => found.OriginalText.Substring(f.Start, f.Length));
                    var boxes = OcrService.WordsToRedact(result, values);
                    pagePngOut = OcrService.Redact(pagePng, boxes) ?? pagePng; // null = ink already gone
                }
            }

            // DIPs to PDF points: 72 / 96.
            pages.Add((ToJpeg(pagePngOut, out int w, out int h), w, h, size.Width * 0.75, size.Height * 0.75));
        }

        return (WritePdf(pages), pages.Count);
    }

    private static byte[] ToJpeg(byte[] png, out int width, out int height)
    {
        using var input = new MemoryStream(png);
        using var src = new Bitmap(input);
        width = src.Width; height = src.Height;
        using var flat = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(src, 0, 0, src.Width, src.Height); }

        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var prm = new EncoderParameters(1);
        prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
        using var mem = new MemoryStream();
        flat.Save(mem, jpeg, prm);
        return mem.ToArray();
    }

    // ---- minimal PDF writer: one /DCTDecode image per page, full bleed ---------

    internal static byte[] WritePdf(IReadOnlyList<(byte[] Jpeg, int Wpx, int Hpx, double Wpt, double Hpt)> pages)
    {
        // Invariant culture always: PDF's number syntax is decimal-point only, and the
        // machine's locale may be a comma-decimal one.
        static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        var ms = new MemoryStream();
        var offsets = new List<long>();
        void W(string s) { var b = Encoding.Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }   // Latin1 keeps the header's high bytes
        void Begin(int id) { while (offsets.Count < id) offsets.Add(0); offsets[id - 1] = ms.Position; W($"{id} 0 obj\n"); }

        W("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");

        int n = pages.Count;
        Begin(1); W("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2); W("<< /Type /Pages /Count " + n + " /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => PageObj(i) + " 0 R")) + "] >>\nendobj\n");

        for (int i = 0; i < n; i++)
        {
            var p = pages[i];
            int pageId = PageObj(i), contentId = pageId + 1, imageId = pageId + 2;
            Begin(pageId);
            W($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(p.Wpt)} {N(p.Hpt)}] /Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {contentId} 0 R >>\nendobj\n");

            string content = $"q {N(p.Wpt)} 0 0 {N(p.Hpt)} 0 0 cm /Im0 Do Q\n";
            Begin(contentId);
            W($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");

            Begin(imageId);
            W($"<< /Type /XObject /Subtype /Image /Width {p.Wpx} /Height {p.Hpx} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {p.Jpeg.Length} >>\nstream\n");
            ms.Write(p.Jpeg, 0, p.Jpeg.Length);
            W("\nendstream\nendobj\n");
        }

        long xref = ms.Position;
        W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W(o.ToString("D10") + " 00000 n \n");
        W($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    internal static int PageObj(int i) => 3 + i * 3;
}
