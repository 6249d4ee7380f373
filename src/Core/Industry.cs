namespace BravoVel.Desktop.Core;

/// <summary>
/// An industry preset of the setup: the protection level, the rule packs on besides the others
/// (none listed means every pack) and whether warnings always mask.
/// </summary>
public sealed class Industry
{
    public string Id { get; }
    /// <summary>The packs turned on; the rest are turned off. Empty: every pack on.</summary>
    public string[] Packs { get; }
    public ProtectionLevel Level { get; }
    public bool AlwaysMask { get; }

    private Industry(string id, ProtectionLevel level, bool alwaysMask, params string[] packs)
    {
        Id = id;
        Level = level;
        AlwaysMask = alwaysMask;
        Packs = packs;
    }

    /// <summary>In the order the setup shows them; each has an "industry.&lt;id&gt;" text.</summary>
    public static IReadOnlyList<Industry> All { get; } =
    [
        new("healthcare", ProtectionLevel.Strict, false, "core", "healthcare"),
        new("finance", ProtectionLevel.Strict, false, "core", "finance"),
        new("legal", ProtectionLevel.Strict, false, "core", "legal"),
        new("government", ProtectionLevel.Strict, true, "core", "legal"),
        new("education", ProtectionLevel.Balanced, false, "core"),
        new("tech", ProtectionLevel.Balanced, false, "core", "web3"),
        new("retail", ProtectionLevel.Balanced, false, "core", "finance"),
        new("other", ProtectionLevel.Balanced, false),
    ];

    public static Industry? Of(string? id) => All.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Sets the level's minimum severity, switches each pack on or off and turns Always mask on
    /// when the preset asks for it; returns the names of the settings that changed.
    /// </summary>
    public IReadOnlyList<string> ApplyTo(AppSettings settings, IEnumerable<string> packIds)
    {
        var before = settings.Clone();
        settings.MinSeverity = ProtectionLevels.Severity(Level);
        foreach (var id in packIds)
        {
            var on = Packs.Length == 0 || Packs.Contains(id);
            // Only a real change is written: a missing switch already means on.
            if (settings.IsPackEnabled(id) != on) settings.Packs[id] = on;
        }
        if (AlwaysMask) settings.AlwaysMask = true;
        return SettingsStore.DiffKeys(before, settings);
    }
}
