namespace BravoVel.Desktop.Core;

/// <summary>The three protection levels offered in the setup and the settings.</summary>
public enum ProtectionLevel { Relaxed, Balanced, Strict }

/// <summary>A protection level is a minimum severity: relaxed warns from high, balanced from medium, strict from low.</summary>
public static class ProtectionLevels
{
    public static string Id(ProtectionLevel level) => level.ToString().ToLowerInvariant();

    public static string Severity(ProtectionLevel level) => level switch
    {
        ProtectionLevel.Relaxed => "high",
        ProtectionLevel.Strict => "low",
        _ => "medium",
    };

    /// <summary>critical and high read as relaxed, low as strict, anything else as balanced.</summary>
    public static ProtectionLevel FromSeverity(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "critical" or "high" => ProtectionLevel.Relaxed,
        "low" => ProtectionLevel.Strict,
        _ => ProtectionLevel.Balanced,
    };
}
