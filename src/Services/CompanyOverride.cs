namespace BravoVel.Desktop.Services;
/// <summary>
/// A salted hash and the number of key-derivation iterations used to produce it.
/// </summary>
public sealed class CompanyOverride
{
    [System.Text.Json.Serialization.JsonPropertyName("salt")]
    public string Salt { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("hash")]
    public string Hash { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("iterations")]
    public int Iterations { get; set; } = CompanyLink.OverrideIterations;
}
