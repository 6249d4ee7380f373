using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace BravoVel.Desktop.Services;

/// On-device OCR (Windows.Media.Ocr). Used to redact a screenshot: words matching sensitive values are
/// blacked out in a copy of the image. Fail-open everywhere: OCR broken, no engine, timeout, bad image
/// → null, and the caller's original content proceeds. Never touches the network.
public static class OcrService
{
    /// <summary>
    /// 12 MiB, or 12,582,912 bytes. Larger input returns null before any decoding, so a huge file
    /// never reaches the decoder.
    /// </summary>
    public const int MaxBytes = 12 * 1024 * 1024;

    public static bool Available
    {
        // Creating an engine can throw where the OCR runtime is absent; that counts as
        // unavailable, not an error.
        get { try { return CreateEngine() is not null; } catch { return false; } }
    }

    // Synchronous facade with a bounded wait. If OCR exceeds the timeout this returns null.
    public static string? Recognize(byte[] image, int timeoutMs = 8000)
        => RecognizeWords(image, timeoutMs)?.Text;

    public static OcrResultData? RecognizeWords(byte[] image, int timeoutMs = 8000)
    {
        if (image is null || image.Length == 0 || image.Length > MaxBytes) return null;
        try
        {
            // Runs on the thread pool so the awaits inside don't try to resume on the caller's
            // context (such as the WPF UI thread), which the blocking Wait would otherwise
            // deadlock.
            var t = Task.Run(() => RecognizeAsync(image));
            // A fault inside the task surfaces from Result as an exception and is caught below,
            // giving null like a timeout.
            return t.Wait(timeoutMs) ? t.Result : null;
        }
        catch { return null; }
    }

    // en-US fallback when no engine exists for the user's profile languages.
    private static OcrEngine? CreateEngine()
        => OcrEngine.TryCreateFromUserProfileLanguages()
           ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));

    private static async Task<OcrResultData?> RecognizeAsync(byte[] bytes)
    {
        var engine = CreateEngine();
        if (engine is null) return null;
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps disposal of the writer from closing the stream the decoder reads
            // next.
            writer.DetachStream();
        }
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = new BitmapTransform();
        var max = OcrEngine.MaxImageDimension;
        double scale = 1;
        if (decoder.PixelWidth > max || decoder.PixelHeight > max)
        {
            // Keeps the aspect ratio. If the limit were 4000, an 8000x2000 image gets scale =
            // min(0.5, 2) = 0.5 and becomes 4000x1000. Math.Max(1, …) stops an extreme ratio from
            // rounding a side to zero.
            scale = Math.Min((double)max / decoder.PixelWidth, (double)max / decoder.PixelHeight);
            transform.ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale);
            transform.ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale);
        }
        // EXIF rotation is ignored so the boxes stay on the raw pixel grid that Redact draws on.
        using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        var result = await engine.RecognizeAsync(softwareBitmap);
        // Word boxes come back in the (possibly downscaled) bitmap's coordinate space — divide back to
        // the original image's pixels.
        var words = new List<OcrWordBox>();
        foreach (var line in result.Lines)
            foreach (var w in line.Words)
            {
                var r = w.BoundingRect;
                // Scale stays 1 when nothing was downscaled, so the division changes nothing.
                words.Add(new OcrWordBox(w.Text, r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale));
            }
        return new OcrResultData(string.Join("\n", result.Lines.Select(l => l.Text)), words);
    }

    // Lower-case letters and digits only.
    private static string Norm(string s)
        => new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    // Words to black out: a word whose normalized text is part of a sensitive value. Values shorter
    // than 3 chars are ignored; a word must be at least 3 chars long or contain a digit. With no
    // values nothing matches, so the image is left untouched.
    public static List<OcrWordBox> WordsToRedact(OcrResultData ocr, IEnumerable<string> sensitiveValues)
    {
        // Values are normalized like the words, so "555-12-34" becomes "5551234" and matches the
        // word "555".
        var values = sensitiveValues.Select(Norm).Where(v => v.Length >= 3).ToList();
        var boxes = new List<OcrWordBox>();
        foreach (var w in ocr.Words)
        {
            var word = Norm(w.Text);
            // A punctuation-only word normalizes to "", which is contained in every value and
            // would match everything.
            if (word.Length == 0) continue;
            // Example: value "John Smith" → "johnsmith". The word "Smith," matches, "Jo" does not,
            // and "12" would match inside a value holding "12".
            if (values.Any(v => v.Contains(word) && (word.Length >= 3 || word.Any(char.IsDigit)))) boxes.Add(w);
        }
        return boxes;
    }

    // Blacks out the given boxes (in the original image's coordinate space) and returns PNG bytes of
    // a copy; the original bytes are never touched. Null on any failure.
    public static byte[]? Redact(byte[] image, IEnumerable<OcrWordBox> boxes)
    {
        try
        {
            using var src = new MemoryStream(image);
            using var bmp = new System.Drawing.Bitmap(src);
            // Graphics.FromImage throws on indexed pixel formats, so the image is copied onto a
            // fresh 24bpp canvas that any decodable image can be drawn onto. Alpha is dropped.
            using var canvas = new System.Drawing.Bitmap(bmp.Width, bmp.Height,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                foreach (var b in boxes)
                {
                    // Pad is 15% of the box height but at least 2px: a 20px box gets 3px per side,
                    // a 10px box gets 2px.
                    var pad = (float)Math.Max(2, b.Height * 0.15);
                    g.FillRectangle(System.Drawing.Brushes.Black, (float)b.X - pad, (float)b.Y - pad,
                        (float)b.Width + 2 * pad, (float)b.Height + 2 * pad);
                }
            }
            using var ms = new MemoryStream();
            canvas.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch { return null; }
    }
}
