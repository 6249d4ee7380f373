using System.IO;
using System.Windows;

namespace BravoVel.Desktop.Services.ClipSync;

/// <summary>
/// Pure decision logic for the cross-device clipboard sync loops.
/// </summary>
public static class ClipSyncGate
{
    /// <summary>
    /// Marker format our own writes carry, so the watcher can tell an echo of its
    /// own injection apart from a genuine local copy and stop it bouncing back.
    /// </summary>
    public const string MarkerFormat = "BravoVel.ClipSync";

    /// <summary>
    /// Longer items are skipped, never sent.
    /// </summary>
    private const int MaxClipLen = 20000;

    /// <summary>
    /// Standard clipboard formats signalling that the copying app asked Windows
    /// not to transfer the item to other devices (password managers, TOTP widgets).
    /// </summary>
    public static readonly string[] SensitivePresenceFormats =
        { "ExcludeClipboardContentFromMonitorProcessing", "Clipboard Viewer Ignore" };

    /// <summary>
    /// Formats that mark an item sensitive only when their DWORD value is 0.
    /// </summary>
    public static readonly string[] SensitiveZeroFormats =
        { "CanIncludeInClipboardHistory" };

    public enum Decision { Send, Skip, Echo, Hold }

    /// <summary>
    /// <paramref name="echo"/> is the watcher's fingerprint check (its own injection
    /// that came back); <paramref name="ours"/> is the format marker. Both are
    /// echoes — forwarding either would bounce the item forever.
    /// </summary>
    public static Decision Decide(string? text, bool sensitive, bool ours,
                                  bool echo, bool hasFindings)
    {
        // Our own marker is checked first, so injected items always report Echo, even when they
        // are sensitive or oversized.
        if (ours) return Decision.Echo;
        if (sensitive) return Decision.Skip;
        if (string.IsNullOrWhiteSpace(text) || text!.Length > MaxClipLen)
            return Decision.Skip;
        // The fingerprint echo is checked after the content checks, so an empty or oversized echo
        // reports Skip.
        if (echo) return Decision.Echo;
        return hasFindings ? Decision.Hold : Decision.Send;
    }

    public static bool IsOurs(IDataObject? d)
    {
        try { return d != null && d.GetDataPresent(MarkerFormat); }
        catch { return false; }
    }

    /// <summary>Whether the copying app opted out of device-to-device sharing.</summary>
    public static bool IsSensitive(IDataObject? d)
    {
        if (d is null) return false;
        try
        {
            foreach (var f in SensitivePresenceFormats)
                if (d.GetDataPresent(f)) return true;
            foreach (var f in SensitiveZeroFormats)
            {
                if (!d.GetDataPresent(f)) continue;
                var v = ReadDword(d.GetData(f));
                // A non-zero or unreadable value does not mark the item sensitive.
                if (v.HasValue && v.Value == 0) return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// IDataObject.GetData hands back whatever the source app wrote for the format:
    /// usually a MemoryStream or byte[], occasionally a boxed int. The DWORD values
    /// are 32-bit little-endian per the MSDN spec.
    /// </summary>
    private static int? ReadDword(object? o)
    {
        switch (o)
        {
            case MemoryStream ms when ms.Length >= 4:
                var buf = new byte[4];
                // Rewinds first, because the stream may already have been read. Data shorter than
                // 4 bytes gives null.
                ms.Position = 0;
                ms.ReadExactly(buf, 0, 4);
                return BitConverter.ToInt32(buf, 0);
            case byte[] b when b.Length >= 4:
                return BitConverter.ToInt32(b, 0);
            case int i:
                return i;
            default:
                return null;
        }
    }

    /// <summary>
    /// The clipboard item to put on the system clipboard: plain text, the loop
    /// marker, and the flag that keeps Windows' cloud clipboard from re-uploading
    /// what we received.
    /// </summary>
    public static DataObject ReceivedItem(string text)
    {
        var d = new DataObject();
        d.SetData(DataFormats.UnicodeText, text);
        // Only the presence of this format is checked, so its one-byte content is arbitrary.
        d.SetData(MarkerFormat, new MemoryStream(new byte[] { 1 }));
        // 0 encoded as a 4-byte DWORD.
        d.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        return d;
    }
}
