using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Family Encryption is ONE feature with two faces: a protection <see cref="Band"/> (off / u13 /
/// 13-15 / 16-17) plus the gate that may weaken it. The gate is a PIN stored as a salted hash with
/// an iteration count, a wrong-guess counter with a lockout time, and a temporary unlock window.
/// </summary>
public sealed class FamilyState
{
    public string Band { get; set; } = "off";
    public string? PinHash { get; set; }
    public string? Salt { get; set; }
    public int Iterations { get; set; } = AgeGuard.PinIterations;
    public int Fails { get; set; }
    public long LockUntil { get; set; }
    public long UnlockUntil { get; set; }
    public long UpdatedAt { get; set; }

    /// <summary>
    /// A shallow copy is enough: every member is a value type or an immutable string, so the clone
    /// shares no mutable state.
    /// </summary>
    public FamilyState Clone() => (FamilyState)MemberwiseClone();
}
