using System.Reflection;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Single source of truth for the displayed version. Read from the assembly's
/// InformationalVersion rather than a hand-maintained constant that is easy to forget to bump.
/// </summary>
public static class AppInfo
{
    private static string ResolveVersion()
    {
        var asm = typeof(AppInfo).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            // Build metadata after '+' is cut off: "1.3.0+abc123" becomes "1.3.0".
            var plus = info.IndexOf('+');       // strip SourceLink "+<commit>" metadata if present
            return plus >= 0 ? info.Substring(0, plus) : info;
        }
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>e.g. "1.3.0".</summary>
    public static string Version { get; } = ResolveVersion();
}
