using System.Buffers.Binary;
using System.IO;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Chrome's native-messaging framing: a little-endian u32 byte count, then exactly that
/// many bytes of UTF-8 JSON. A short or failed read means the browser closed our pipe:
/// that is how the host learns to stop, not an error to log.
/// </summary>
public static class NativeFraming
{
    /// <summary>
    /// The host reads whatever the extension sends; this bounds a hostile or confused peer.
    /// A length past it is DRAINED rather than rejected by killing the stream, so one odd
    /// message can't take the connection away from the messages that follow it.
    /// </summary>
    public const int MaxIncoming = 16 * 1024 * 1024;

    /// <summary>
    /// 1 MB is the most Chrome accepts from a host in one message.
    /// </summary>
    public const int MaxOutgoing = 1024 * 1024;

    /// <summary>One message, or null on EOF/short read; an empty string for an oversized message.</summary>
    public static string? Read(Stream input)
    {
        var header = new byte[4];
        // A clean EOF before the header, or one partway through it, both read as a closed pipe.
        if (!ReadExactly(input, header, 4, allowEof: true)) return null;
        // An unsigned count can reach about 4 GB, which is why the size is checked before any
        // buffer is made.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (count > MaxIncoming)
        {
            // Drain the message, don't bail: the messages behind it stay readable. Draining
            // never allocates a buffer of the count, just 64 KB at a time, and a stream that
            // dies mid-drain still reads as a dead pipe.
            var drain = new byte[64 * 1024];
            // Kept as a long, so subtracting read sizes from a count near the u32 maximum cannot
            // overflow.
            long remaining = count;
            while (remaining > 0)
            {
                // The Min is at most 65536, so the cast to int is exact; a 20 MB message takes 320
                // full reads.
                int readLen = input.Read(drain, 0, (int)Math.Min(drain.Length, remaining));
                if (readLen <= 0) return null; // died mid-drain = a dead pipe, unchanged
                remaining -= readLen;
            }
            return ""; // one unusable message, the pipe stays open
        }
        // Past the check, count is at most 16 MB, so the cast to int cannot go negative. A zero
        // count reads nothing and also returns an empty string.
        var buf = new byte[(int)count];
        return ReadExactly(input, buf, (int)count, allowEof: false)
            ? System.Text.Encoding.UTF8.GetString(buf)
            : null;
    }

    public static void Write(Stream output, string json)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        // The length is the UTF-8 byte count, not the character count, since non-ASCII text takes
        // more bytes than characters.
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)data.Length);
        output.Write(header, 0, 4);
        output.Write(data, 0, data.Length);
        // Flushed so the browser gets the whole frame now, not when a buffer happens to fill.
        output.Flush();
    }

    private static bool ReadExactly(Stream s, byte[] buf, int count, bool allowEof)
    {
        int read = 0;
        while (read < count)
        {
            int n = s.Read(buf, read, count - read);
            if (n <= 0) return false; // EOF is how Chrome says goodbye
            read += n;
        }
        return true;
    }
}
