using BravoVel.Desktop.Services;
using BravoVel.Desktop.Services.ClipSync;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Minimal ClipSync host for the Device window screenshot: fixed paired phone and an
/// ephemeral loopback server so the window renders live.
/// </summary>
internal sealed class ScreenshotSyncHost : IClipSyncHost
{
    public ClipSyncServer Server { get; }
    public bool ClipSyncUserEnabled { get; set; } = true;

    public ScreenshotSyncHost()
    {
        var store = new ClipSyncStore(Path.Combine(SettingsStore.Dir, "clipsync.dat")) { Port = 0 };
        // Id and key are random on each run, so no real phone holds this pairing.
        store.Add(new PairedPhone
        {
            Id = SyncCrypto.B64(SyncCrypto.Random(16)),
            Name = "Pixel 9",
            Key = SyncCrypto.B64(SyncCrypto.Random(32)),
            PairedUtc = DateTime.UtcNow.AddDays(-3)
        });
        // Listens on loopback only; the sample address from Addresses is not the bind address.
        Server = new ClipSyncServer(store, null) { Bind = System.Net.IPAddress.Loopback, DiscoveryPort = 0,
            PcName = "SAMPLE-PC", Addresses = () => new[] { "192.168.1.20" } };
        Server.Start();
    }

    public ClipSyncServer ClipSyncServerForPairing() => Server;
    public bool ClipSyncPolicyOff => false;
    /// <summary>
    /// Closing the window leaves the server running.
    /// </summary>
    public void ClipSyncWindowClosed() { }
}
