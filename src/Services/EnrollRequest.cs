namespace BravoVel.Desktop.Services;

/// <summary>What scanner.enroll carries, so the console can refuse a token for a different tenant or server.</summary>
public sealed record EnrollRequest(string CompanyId, string? Token, string? Server, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// A request is already expired at the exact instant of ExpiresAt, not just after it.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => ExpiresAt <= now;

    /// <summary>The host the token points at, or the default server's host when none is given; empty when the
    /// address is not valid.</summary>
    public string ServerHost => Uri.TryCreate(Server ?? CompanyLink.DefaultServer,
        UriKind.Absolute, out var u) ? u.Host : "";
}
