using System.Text.Json;

namespace BravoVel.Desktop.Core;

/// <summary>A detection rule from rules.json.</summary>
public sealed class DetectorDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string? Pack { get; init; }
    /// <summary>low, medium, high or critical.</summary>
    public string Severity { get; init; } = "medium";
    public string Pattern { get; init; } = "";
    public bool CaseSensitive { get; init; }
    /// <summary>luhn, iban, aba, verhoeff or nhs; an unknown name passes every match.</summary>
    public string? Validator { get; init; }
    public ContextDef? Context { get; init; }
    /// <summary>"partial" keeps the last four letters or digits; anything else masks fully.</summary>
    public string Mask { get; init; } = "full";

    public string PackOrDefault => string.IsNullOrWhiteSpace(Pack) ? "core" : Pack;
}

/// <summary>
/// Words that make a match sensitive: when none occurs within Window characters of it, the
/// severity drops to LowerTo.
/// </summary>
public sealed class ContextDef
{
    public List<string> Words { get; init; } = [];
    public int Window { get; init; } = 40;
    public string LowerTo { get; init; } = "low";
}

public sealed class CategoryDef
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>"#rrggbb".</summary>
    public string Color { get; init; } = "#64748b";
}

public sealed class PackDef
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string? Description { get; init; }
}

/// <summary>
/// The detection rules, categories, packs and clipboard lists, read from rules/rules.json beside
/// the program. Immutable once loaded.
/// </summary>
public sealed class RuleSet
{
    private static string? _rulesDirectory;

    /// <summary>The `rules` folder beside the program; tests may point it elsewhere.</summary>
    public static string RulesDirectory
    {
        get => _rulesDirectory ?? Path.Combine(AppContext.BaseDirectory, "rules");
        set => _rulesDirectory = value;
    }

    public string Version { get; init; } = "";
    public IReadOnlyList<DetectorDef> Detectors { get; init; } = [];
    public IReadOnlyDictionary<string, CategoryDef> Categories { get; init; } = new Dictionary<string, CategoryDef>();
    /// <summary>Category ids in file order.</summary>
    public IReadOnlyList<string> CategoryIds { get; init; } = [];
    public IReadOnlyDictionary<string, PackDef> Packs { get; init; } = new Dictionary<string, PackDef>();
    /// <summary>Pack ids in file order.</summary>
    public IReadOnlyList<string> PackIds { get; init; } = [];
    /// <summary>Known test values (example.com, documented sample keys); matches holding one are marked Example.</summary>
    public IReadOnlyList<string> ExampleValues { get; init; } = [];
    public IReadOnlyList<string> MaliciousCommandPatterns { get; init; } = [];
    public IReadOnlyList<string> BecPatterns { get; init; } = [];
    public IReadOnlyList<string> UrlShorteners { get; init; } = [];
    public IReadOnlySet<string> SuspiciousTlds { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> TyposquatTargets { get; init; } = [];

    /// <summary>Reads RulesDirectory/rules.json; throws when it is missing or invalid.</summary>
    public static RuleSet LoadDefault() => Parse(File.ReadAllText(Path.Combine(RulesDirectory, "rules.json")));

    public static RuleSet Parse(string json)
    {
        var f = JsonSerializer.Deserialize<RulesFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("rules.json is empty");
        return new RuleSet
        {
            Version = f.Version,
            Detectors = f.Detectors,
            Categories = f.Categories.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase),
            CategoryIds = f.Categories.Select(c => c.Id).ToList(),
            Packs = f.Packs.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase),
            PackIds = f.Packs.Select(p => p.Id).ToList(),
            ExampleValues = f.ExampleValues,
            MaliciousCommandPatterns = f.MaliciousCommandPatterns,
            BecPatterns = f.BecPatterns,
            UrlShorteners = f.UrlShorteners.Select(s => s.ToLowerInvariant()).ToList(),
            SuspiciousTlds = f.SuspiciousTlds.Select(s => s.TrimStart('.').ToLowerInvariant()).ToHashSet(),
            TyposquatTargets = f.TyposquatTargets.Select(s => s.ToLowerInvariant()).ToList(),
        };
    }

    /// <summary>The file's shape.</summary>
    private sealed class RulesFile
    {
        public string Version { get; init; } = "";
        public List<CategoryDef> Categories { get; init; } = [];
        public List<PackDef> Packs { get; init; } = [];
        public List<DetectorDef> Detectors { get; init; } = [];
        public List<string> ExampleValues { get; init; } = [];
        public List<string> MaliciousCommandPatterns { get; init; } = [];
        public List<string> BecPatterns { get; init; } = [];
        public List<string> UrlShorteners { get; init; } = [];
        public List<string> SuspiciousTlds { get; init; } = [];
        public List<string> TyposquatTargets { get; init; } = [];
    }
}
