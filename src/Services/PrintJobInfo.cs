namespace BravoVel.Desktop.Services
{
    /// <summary>One print job seen in a printer queue.</summary>
    public sealed record PrintJobInfo(
        string Printer,
        uint JobId,
        string Document,
        string User,
        string App);
}
