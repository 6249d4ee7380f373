/*
 * Holds what the age checks hand back: AgeResult is the outcome of AgeGuard.Check, and AgeResource
 * is one help entry from the rule file's resources list.
 */
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Core;

/// <summary>The outcome of checking one section of text.</summary>
public sealed record AgeResult(
    bool Blocked,
    string? Category = null,
    string? Label = null,
    bool Always = false,
    bool SelfHarm = false,
    bool Support = false)
{
    /// <summary>
    /// Shared unblocked result; Check copies it with a with expression to set Support rather than
    /// changing it.
    /// </summary>
    public static readonly AgeResult None = new(false);
}

public sealed class AgeResource
{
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
