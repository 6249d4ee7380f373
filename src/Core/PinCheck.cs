namespace BravoVel.Desktop.Core;

/// <summary>
/// The outcome of checking a PIN against the family gate.
/// </summary>
/// <param name="Ok">the PIN matched</param>
/// <param name="Locked">the gate is shut after too many wrong guesses</param>
/// <param name="LockUntil">unix milliseconds the lock runs to (0 = no lockout pending)</param>
/// <param name="NoPin">no PIN is set</param>
/// <param name="State">the fresh snapshot, so callers can update without a second read</param>
public sealed record PinCheck(bool Ok, bool Locked, long LockUntil, bool NoPin, FamilyState State);
