using BravoVel.Desktop.Services.ClipSync;

namespace BravoVel.Desktop.UI;

/// <summary>
/// What the pairing window needs from the program that owns the clip-sync server: the user's
/// opt-in, the policy switch, the server, and word that the window closed.
/// </summary>
public interface IClipSyncHost
{
    /// <summary>The user's opt-in; setting it starts or stops the server.</summary>
    bool ClipSyncUserEnabled { get; set; }

    /// <summary>True when policy or the company switched clip sync off.</summary>
    bool ClipSyncPolicyOff { get; }

    /// <summary>The running server, started if need be; null when it cannot run.</summary>
    ClipSyncServer? ClipSyncServerForPairing();

    /// <summary>The pairing window closed: the host decides whether the server keeps running.</summary>
    void ClipSyncWindowClosed();
}
