namespace BravoVel.Desktop.Services.ClipSync;

/// <summary>A phone paired for clip sync, as <see cref="ClipSyncStore"/> keeps it.</summary>
public sealed class PairedPhone
{
    /// <summary>16 random bytes, Base64; the phone names itself by it when it reconnects.</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>The 32-byte AES-256 key agreed at pairing, Base64.</summary>
    public string Key { get; set; } = "";

    public DateTime PairedUtc { get; set; }
}
