namespace BravoVel.Desktop.Services;

/// <summary>A recognized word with its location in the image passed
/// to OCR.</summary>
public sealed record OcrWordBox(string Text, double X, double Y, double Width, double Height);

/// <summary>The recognized string plus per-word bounding boxes for
/// overlay rendering.</summary>
public sealed record OcrResultData(string Text, IReadOnlyList<OcrWordBox> Words);
