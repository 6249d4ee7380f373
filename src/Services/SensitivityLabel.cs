namespace BravoVel.Desktop.Services;
/// <summary>A sensitivity label: id, name, method and site id.</summary>
public sealed record SensitivityLabel(string Id, string Name, string Method, string SiteId)
{
    /// <summary>
    /// Falls back to Id when Name is empty.
    /// </summary>
    public string Display => Name.Length > 0 ? Name : Id;
}
