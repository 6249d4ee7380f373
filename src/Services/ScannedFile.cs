using System.Collections.Generic;
using System.IO;

namespace BravoVel.Desktop.Services;

/// <summary>
/// A scanned file: its path, extracted text, and document-label signals.
/// </summary>
public sealed record ScannedFile(
    string Path,
    string Text,
    IReadOnlyList<SensitivityLabel> Labels)
{
    /// <summary>
    /// System.IO is spelled out because the Path property hides the Path class inside this record.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
