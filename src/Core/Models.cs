using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>The outcome of checking one section of text.</summary>
public sealed record AgeResult(
    bool Block,
    string? Id = null,
    string? Label = null,
    bool Always = false,
    bool SelfHarm = false,
    bool Support = false)
{
    /// <summary>
    /// Not blocked, with support not seen.
    /// </summary>
    public static readonly AgeResult None = new(false);
}

public sealed class AgeResource
{
    /// <summary>
    /// Needed so JSON deserialisation can build the object.
    /// </summary>
    public AgeResource() { }

    public AgeResource(string region, string name, string detail, string url)
    {
        Region = region;
        Name = name;
        Detail = detail;
        Url = url;
    }

    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

/// <summary>Family state, the same record the reference keeps under vg:family.</summary>
public sealed class FamilyState
{
    [JsonPropertyName("band")] public string? Band { get; set; }
    [JsonPropertyName("pinHash")] public string? PinHash { get; set; }
    [JsonPropertyName("salt")] public string? Salt { get; set; }
    /// <summary>
    /// 0, which is also the value when absent, means PinHash uses PinIterations.
    /// </summary>
    [JsonPropertyName("iterations")] public int Iterations { get; set; }
    [JsonPropertyName("fails")] public int Fails { get; set; }
    /// <summary>
    /// Milliseconds on the same clock as the nowMs passed to VerifyPin and Effective.
    /// </summary>
    [JsonPropertyName("lockUntil")] public long LockUntil { get; set; }
    [JsonPropertyName("unlockUntil")] public long UnlockUntil { get; set; }
    [JsonPropertyName("hideEmblem")] public bool HideEmblem { get; set; }

    /// <summary>
    /// Copies every field. A new field must be added here too, or it is lost whenever a PIN is
    /// checked or set.
    /// </summary>
    public FamilyState Clone() => new()
    {
        Band = Band,
        PinHash = PinHash,
        Salt = Salt,
        Iterations = Iterations,
        Fails = Fails,
        LockUntil = LockUntil,
        UnlockUntil = UnlockUntil,
        HideEmblem = HideEmblem
    };
}

/// <summary>What actually applies on this device and to this profile.</summary>
public sealed record FamilyEffective(
    /// <summary>u13, 13-15, 16-17, or off.</summary>
    string Band,
    bool On,
    /// <summary>policy, local, or none.</summary>
    string Source,
    bool Unlocked,
    long UnlockUntil,
    bool SetupDone);

/// <summary>The answer to a PIN check, kept separate so tests never need the Windows wrapper.</summary>
public sealed record PinCheck(
    bool Ok,
    bool LockedOut,
    long LockUntil,
    bool NoPin,
    FamilyState State);
