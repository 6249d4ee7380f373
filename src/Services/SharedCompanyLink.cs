using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services;

/// <summary>
/// The company link as handed between the app and the extension in company-link.json. The JSON
/// names are shared with the extension.
/// </summary>
public sealed class SharedCompanyLinkRecord
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("server")] public string? Server { get; set; }
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    /// <summary>desktop or browser.</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("linked")] public bool Linked { get; set; }
}

/// <summary>
/// company-link.json: the latest link or unlink from either side, signed, compact JSON. The newest
/// change wins, so a late writer never undoes a newer one.
/// </summary>
public static class SharedCompanyLink
{
    private static readonly JsonSerializerOptions Opts = new();

    public static string DefaultPath => Path.Combine(SettingsStore.Dir, "company-link.json");

    /// <summary>Why the last Read refused the file (a Check name or "unreadable"); null when it was fine or missing.</summary>
    public static string? LastRejected { get; private set; }

    private static string Canonical(SharedCompanyLinkRecord r) => "company-link|" + JsonSerializer.Serialize(r, Opts);

    /// <summary>The stored record, or null when it is missing, unreadable or fails its signature.</summary>
    public static SharedCompanyLinkRecord? Read(string? path = null)
    {
        path ??= DefaultPath;
        LastRejected = null;
        try
        {
            var raw = SharedIo.ReadText(path);
            if (string.IsNullOrWhiteSpace(raw) || JsonNode.Parse(raw) is not JsonObject o) return null;
            var sig = (o["sig"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
            var r = o.Deserialize<SharedCompanyLinkRecord>(Opts);
            if (r is null) return null;
            var v = SharedIntegrity.Verify(Canonical(r), sig, path);
            if (!SharedIntegrity.Acceptable(v)) { LastRejected = v.ToString(); return null; }
            return r;
        }
        catch
        {
            LastRejected = "unreadable";
            return null;
        }
    }

    /// <summary>Writes the record, signed, unless the stored one is at least as new; returns whether it wrote.</summary>
    public static bool TryWrite(SharedCompanyLinkRecord r, string? path)
    {
        var file = path ?? DefaultPath;
        return SharedIo.WithLock(file, () =>
        {
            if (Read(file) is { } current && current.UpdatedAt >= r.UpdatedAt) return false;
            var doc = JsonSerializer.SerializeToNode(r, Opts)!.AsObject();
            doc["sig"] = SharedIntegrity.Sign(Canonical(r), file);
            SharedIo.WriteAtomic(file, doc.ToJsonString(Opts));
            SharedIntegrity.RestrictToCurrentUser(file);
            return true;
        });
    }
}
