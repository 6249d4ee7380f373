using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace BravoVel.Desktop.Services.ClipSync;

/// <summary>
/// The paired phones and their keys (clipsync.dat, a JSON list). Each key is DPAPI-protected at
/// rest on Windows; elsewhere it is stored as Base64.
/// </summary>
public sealed class ClipSyncStore
{
    /// <summary>The TCP port phones dial when the store names no other; 0 asks for a free one.</summary>
    public const int DefaultPort = 47321;

    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<PairedPhone> _phones = new();

    /// <summary>Loads the file; a missing or unreadable one gives no phones, and a phone whose key
    /// cannot be unprotected is left out.</summary>
    public ClipSyncStore(string path)
    {
        _path = path;
        try
        {
            if (SharedIo.ReadText(path) is { } json)
                foreach (var p in JsonSerializer.Deserialize<List<PairedPhone>>(json) ?? new())
                    if (Unprotect(p.Key) is { } key) { p.Key = key; _phones.Add(p); }
        }
        catch { }
    }

    /// <summary>The port the server listens on.</summary>
    public int Port { get; set; } = DefaultPort;

    public IReadOnlyList<PairedPhone> Phones { get { lock (_gate) return _phones.ToArray(); } }

    /// <summary>Stores the phone (replacing one with the same Id) and writes the file, creating its folder.</summary>
    public void Add(PairedPhone p)
    {
        lock (_gate)
        {
            _phones.RemoveAll(x => x.Id == p.Id);
            _phones.Add(p);
            Save();
        }
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            if (_phones.RemoveAll(x => x.Id == id) == 0) return false;
            Save();
            return true;
        }
    }

    private void Save() => SharedIo.WriteAtomic(_path, JsonSerializer.Serialize(_phones.Select(p =>
        new PairedPhone { Id = p.Id, Name = p.Name, Key = Protect(p.Key), PairedUtc = p.PairedUtc })));

    private static string Protect(string key) =>
        OperatingSystem.IsWindows() ? SyncCrypto.B64(DpapiProtect(Convert.FromBase64String(key))) : key;

    private static string? Unprotect(string stored)
    {
        try { return OperatingSystem.IsWindows() ? SyncCrypto.B64(DpapiUnprotect(Convert.FromBase64String(stored))) : stored; }
        catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiProtect(byte[] key) => ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiUnprotect(byte[] stored) => ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
}
