using System.Windows;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Everything a window may touch, in one place — settings, the live rule set, the admin policy, and
/// the actions that windows can trigger.
/// </summary>
public sealed class UiContext
{
    public required SettingsStore Settings { get; init; }
    public required RuleSet Rules { get; init; }
    public required AdminPolicy Policy { get; init; }
    public Detector? Detector { get; init; }
    public CompanyLink? Company { get; init; }
    /// <summary>Kicks off a company sync and completes when the result lands.</summary>
    public Func<Task<CompanyResult?>>? SyncCompany { get; init; }
    public AiService? Ai { get; init; }
    public FamilyStore? Family { get; init; }
    public AgeGuard? Age { get; init; }
    /// <summary>
    /// With no clip-sync host set, this reads false.
    /// </summary>
    public bool ClipSyncPolicyOff => ClipSync?.ClipSyncPolicyOff ?? false;
    public Func<bool> Paused { get; init; } = () => false;
    public Func<IReadOnlyList<AppDiscovery.KnownApp>> DetectApps { get; init; } = AppDiscovery.DetectInstalled;
    public Func<IReadOnlyList<string>> Browsers { get; init; } = () => AppDiscovery.InstalledBrowsers();
    /// <summary>Injectable for tests.</summary>
    public Func<DateTimeOffset> Now { get; init; } = static () => DateTimeOffset.UtcNow;
    /// <summary>Flip OS autostart. Injectable so tests don't write to the real HKCU Run key.</summary>
    public Action<bool> SetAutoStart { get; init; } = static on =>
    {
        // A failed autostart write is dropped, so toggling the option never throws into the window
        // that called it.
        try { AutoStart.Set(on); } catch { }
    };
    /// <summary>Runs the given mutation against a clone of the settings and swaps it in.</summary>
    public void Commit(Action<AppSettings> change)
    {
        // The change runs on a clone, so readers of Settings.Current never see it half-applied.
        // The store receives exactly one replacement.
        var next = Settings.Current.Clone();
        change(next);
        Settings.Replace(next);
    }
    public Action? Resume { get; init; }
    public IClipSyncHost? ClipSync { get; init; }
    public Action? RunSetup { get; init; }
    public Action<string>? OpenSettings { get; init; }
    public Action? OpenHistory { get; init; }
    public Action? OpenOpsLog { get; init; }
    public Action? RedactDocument { get; init; }
    public Action? PairPhone { get; init; }

    /// <summary>Opens a link through the about window's handler.</summary>
    public static void Open(string url) => AboutWindow.OpenUrl(url);

    /// <summary>Shows a message box over the owner, or returns the default when the owner is hidden or the box can't be shown.</summary>
    public static MessageBoxResult Ask(Window owner, string text, string title,
        MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult def)
    {
        try
        {
            // A hidden owner gets the default without any box being shown. Any exception from
            // showing the box also yields the default.
            return owner.IsVisible ? MessageBox.Show(owner, text, title, buttons, image, def) : def;
        }
        catch { return def; }
    }
}
