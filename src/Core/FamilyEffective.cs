namespace BravoVel.Desktop.Core;

/// <summary>
/// The resolution of the Protection band in effect right now, together with where it came from
/// and whether the gate is currently unlocked.
/// </summary>
public sealed record FamilyEffective(string Band, bool On, string Source, bool Unlocked, long UnlockUntil, bool HasPin);
