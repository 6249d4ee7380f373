using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Local family-mode state (age band + override PIN on the desktop shell).
/// Everything runs on this machine: PIN verification, the persisted
/// band, and a timed override.
/// </summary>
public sealed class FamilyStore
{
    public const string FileName = "family.json";

    /// <summary>Override-unlock durations offered by the UI, in ms.</summary>
    public static readonly IReadOnlyDictionary<string, long> UnlockModes =
        new Dictionary<string, long>
        {
            ["15m"] = 15 * 60_000,
            ["1h"] = 3_600_000,
        };

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string FilePath => Path.Combine(SettingsStore.Dir, FileName);

    private readonly object _gate = new();
    public FamilyState Current { get; private set; } = new();

    /// <summary>Supplies the band set by managed policy, if any; <see cref="AgeGuard.Effective"/>
    /// lets it win over the local band.</summary>
    public Func<string?> PolicyBand { get; set; } = () => null;

    /// <summary>Raised after every state change the store commits.</summary>
    public event Action? Changed;

    /// <summary>Persists the new state, optionally logs an ops event, and raises
    /// <see cref="Changed"/>.</summary>
    private void Store(FamilyState s, string? opsEvent = null, object? detail = null)
    {
        // Serialises the state swap and the file write. Changed is raised outside the lock so
        // handlers don't run while it is held.
        lock (_gate)
        {
            s.UpdatedAt = NowMs();
            Current = s;
            // A failed write is ignored; the in-memory state still changes, so it can differ from
            // the file until the next successful write.
            try { SharedIo.WriteAtomic(FilePath, JsonSerializer.Serialize(Current, AgeGuard.StateJson)); } catch { }
        }

        if (opsEvent is not null) OpsLog.Info(opsEvent, detail ?? new { });
        Changed?.Invoke();
    }

    public FamilyStore()
    {
    }

    public FamilyState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Unreadable or corrupt JSON leaves the current in-memory state as it was.
                var parsed = JsonSerializer.Deserialize<FamilyState>(File.ReadAllText(FilePath));
                if (parsed is not null)
                {
                    // The stored band is normalised, so a hand-edited file can't load an unknown
                    // band.
                    parsed.Band = AgeGuard.CleanBand(parsed.Band);
                    Current = parsed;
                }
            }
        }
        catch { }
        return Current;
    }

    /// <summary>The effective mode (expiry honoured) for the guard and the UI.</summary>
    public FamilyEffective Effective() => AgeGuard.Effective(Current, PolicyBand(), NowMs());

    /// <summary>Verify <paramref name="pin"/> and record the result (fail counting,
    /// lockout). Returns the outcome.</summary>
    public FamilyChange CheckPin(string pin)
    {
        PinCheck result = AgeGuard.VerifyPin(Current, pin, NowMs());
        // Failures are always persisted. A success is persisted only when it changed the fail
        // counter, so a plain correct PIN writes nothing.
        if (!result.Ok || result.State.Fails != Current.Fails)
        {
            Store(result.State, result.Ok ? null : "family.pin-wrong", new { locked = result.Locked });
        }

        if (result.Ok) return FamilyChange.Ok;
        if (result.Locked) return FamilyChange.LockedOut;
        return result.NoPin ? FamilyChange.PinRequired : FamilyChange.WrongPin;
    }

    /// <summary>
    /// Set the age band. Changing or turning off needs the CURRENT override PIN
    /// (or no-PIN mode); a first PIN is created via <paramref name="newPin"/>.
    /// </summary>
    public FamilyChange SetBand(string band, string pin, string? newPin = null)
    {
        band = AgeGuard.CleanBand(band);
        if (AgeGuard.ChangeNeedsPin(Current))
        {
            var authorized = CheckPin(pin);
            if (authorized != FamilyChange.Ok) return authorized;
        }
        else if (band != "off" && string.IsNullOrEmpty(newPin))
        {
            // Without an existing PIN, turning the band off is allowed, but enabling a band needs
            // a new PIN to protect it.
            return FamilyChange.PinRequired; // a PIN is required to protect an enabled band
        }

        FamilyState next = Current.Clone();
        if (!string.IsNullOrEmpty(newPin))
        {
            // This is checked after authorization, so CheckPin may already have persisted a reset
            // fail counter before BadPinFormat is returned.
            if (!AgeGuard.PinFormatOk(newPin)) return FamilyChange.BadPinFormat;
            next = AgeGuard.WithNewPin(next, newPin);
        }

        next.Band = band;
        // Any band change ends an active override.
        next.UnlockUntil = 0;
        Store(next, "family.changed", new { band, pinSet = !string.IsNullOrEmpty(newPin) });
        return FamilyChange.Ok;
    }

    /// <summary>Timed unlock (<see cref="UnlockModes"/> keys); PIN required.</summary>
    public FamilyChange Unlock(string pin, string mode)
    {
        // A band set by policy can't be overridden by the local PIN.
        if (Effective().Source == "policy") return FamilyChange.ByPolicy;
        // An unknown mode key falls back to 15 minutes instead of failing.
        if (!UnlockModes.TryGetValue(mode, out long dur)) dur = UnlockModes["15m"];
        FamilyChange authorized = CheckPin(pin);
        if (authorized != FamilyChange.Ok) return authorized;

        FamilyState next = Current.Clone();
        next.UnlockUntil = NowMs() + dur;
        Store(next, "family.unlocked", new { mode });
        return FamilyChange.Ok;
    }

    /// <summary>Drop any override now (return to band). No PIN needed to re-arm protection.</summary>
    public void LockNow()
    {
        // When no override is active this returns early, with no write, no log and no Changed
        // event.
        if (Current.UnlockUntil == 0) return;
        FamilyState next = Current.Clone();
        next.UnlockUntil = 0;
        Store(next, "family.locked", null);
    }
}
