using System.Collections.Concurrent;
using System.Net.Http;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Thrown when a network connection is blocked by the active privacy
/// profile. Carries the attempted target host so the UI can show the
/// user exactly where the request was going — "Blocked by Offline
/// mode (target: tile.openstreetmap.org)" is much more actionable
/// than a generic HttpRequestException from deep inside HttpClient.
///
/// Subclasses InvalidOperationException rather than
/// HttpRequestException so catch sites see the profile-gate
/// exceptions as logic errors, not network blips.
/// </summary>
public sealed class OfflineModeException : InvalidOperationException
{
    /// <summary>
    /// Holds the request host, or "(unknown)" when the request had no URI.
    /// </summary>
    public string Target { get; }
    public OfflineModeException(string target)
        : base($"Network access blocked by Offline mode (target: {target}).")
        => Target = target;
}

/// <summary>
/// The choke-point that keeps the app offline. Every subsystem that wants
/// to make an outbound connection must route through either
/// <see cref="EnsureAllowed"/> or <see cref="CreateHttpClient"/>; the guard
/// consults <see cref="OfflineMode"/> before letting the connection proceed.
///
/// Why a static helper instead of a pluggable interface:
/// a static chokepoint is easier to audit (one grep for EnsureAllowed
/// shows every gatekeeping site) and easier to test.
///
/// Design:
/// <list type="bullet">
///   <item>Default is offline. A `_grantHost` one-shot slot cooperates
///     with the UI prompt so a user-confirmed single request goes through
///     without flipping the mode — they approved *this* call, not a
///     blanket permission.</item>
///   <item>No counter reset. BlockedCount is process-lifetime.</item>
///   <item>No host allowlist by default. Any host not explicitly allowed
///     or granted fails while offline.</item>
/// </list>
/// </summary>
public static class NetworkGuard
{
    // Starts offline. Volatile because the gate runs on background threads
    // and must see a mode change made on the UI thread immediately.
    private static volatile bool _offline = true;
    /// <summary>
    /// One-shot host token. The first caller to hit EnsureAllowed
    /// consumes it via Interlocked.Exchange, so a pending prompt grants
    /// exactly one triggered request — any subsequent concurrent caller
    /// sees null and is blocked as usual. Avoids a racy two-phase
    /// "grant-then-revoke" where a second caller could slip through
    /// during the revoke window.
    /// </summary>
    private static string? _grantHost;

    /// <summary>
    /// Long-lived per-host allowlist for configured integrations — the
    /// LAN sync peer and a self-hosted Bitwarden server. Unlike the one-shot
    /// <see cref="_grantHost"/> prompt grant, these are permanent for the
    /// session, so the guard consults them on every call.
    /// Value is the human-readable reason, surfaced in the ops log.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _allowedHosts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turning offline mode off lets every call through. It does not clear a pending grant or the
    /// per-host allowlist, and both apply again once it is back on.
    /// </summary>
    public static bool OfflineMode { get => _offline; set => _offline = value; }
    public static int BlockedCount => _blockedCount;
    private static int _blockedCount;

    /// <summary>
    /// Pre-authorize the next outbound call to <paramref name="host"/>
    /// ONLY. Called from the UI prompt — the guard is asymmetric so
    /// a grant doesn't open a window for any other host to slip
    /// through.
    /// </summary>
    public static void GrantOnce(string host) => _grantHost = host;

    /// <summary>
    /// Allow <paramref name="host"/> for the rest of the session — used for
    /// integrations the user explicitly configured (the LAN sync peer, a
    /// self-hosted Bitwarden server).
    /// </summary>
    public static void AllowHost(string host, string reason)
    {
        // Blank hosts are ignored. Adding a host that is already allowed keeps its first reason
        // and logs nothing.
        if (string.IsNullOrWhiteSpace(host)) return;
        if (_allowedHosts.TryAdd(host, reason))
            OpsLog.Info("network.hostAllowed", new { host, reason });
    }

    /// <summary>Drop a per-host allowance (peer removed / unpaired).</summary>
    public static void DisallowHost(string host)
    {
        // Removing a host that was never allowed is a silent no-op.
        if (string.IsNullOrWhiteSpace(host)) return;
        if (_allowedHosts.TryRemove(host, out _))
            OpsLog.Info("network.hostDisallowed", new { host });
    }

    /// <summary>True when a per-host LAN / self-hosted allowance is active.</summary>
    public static bool IsHostAllowed(string host) => _allowedHosts.ContainsKey(host);

    /// <summary>Drop a pending <see cref="GrantOnce"/> for <paramref name="host"/>,
    /// so a dangling entitlement can't silently leak into the next unrelated
    /// request.</summary>
    public static void RevokeGrant(string host)
    {
        // A pending grant for a different host is left untouched. The match ignores case.
        if (string.Equals(_grantHost, host, StringComparison.OrdinalIgnoreCase))
            _grantHost = null;
    }

    /// <summary>Returns (no throw) if <paramref name="target"/> may proceed.
    /// Consumes a matching <see cref="GrantOnce"/>. Throws <see cref="OfflineModeException"/> otherwise.
    /// Call directly from WebSocket handshakes and any other spot that doesn't go through HttpClient.</summary>
    public static void EnsureAllowed(string target)
    {
        // While online the check returns before touching the grant slot, so a pending grant stays
        // pending.
        if (!_offline) return;
        // A configured LAN / self-Bitwarden destination is always reachable
        // and doesn't consume the one-shot grant — it's allowed for the
        // session on the user's behalf.
        if (_allowedHosts.ContainsKey(target)) return;
        // Exchange empties the slot whatever it held. A request to a different host therefore also
        // uses up the pending grant and is then blocked. The null check first avoids that exchange
        // when nothing is pending.
        if (_grantHost is not null &&
            string.Equals(Interlocked.Exchange(ref _grantHost, null), target, StringComparison.OrdinalIgnoreCase))
        {
            // Consumed the pre-authorisation for this specific host — let it through this once.
            OpsLog.Info("network.allowedOnce", new { target });
            return;
        }
        // Only rejected calls are counted. Allowed and granted calls never change BlockedCount.
        Interlocked.Increment(ref _blockedCount);
        OpsLog.Warn("network.blocked", new { target });
        throw new OfflineModeException(target);
    }

    /// <summary>
    /// Build an HttpClient whose first-mile gate uses <see cref="EnsureAllowed"/>. Usage:
    /// <code>
    /// using var http = NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(10));
    /// var response = await http.GetAsync(uri);
    /// </code>
    /// Callers MUST use this rather than `new HttpClient()`.
    /// </summary>
    public static HttpClient CreateHttpClient(TimeSpan timeout)
        => new(new GuardHandler(new SocketsHttpHandler { AllowAutoRedirect = false }))
        {
            // Timeout applies to each request sent through this client.
            Timeout = timeout,
        };

    /// <summary>
    /// The gate runs before the inner SocketsHttpHandler sees the request, so a blocked host never
    /// gets a connection attempt. The inner handler follows no redirect itself: each hop is
    /// followed here and passes the gate too.
    /// </summary>
    private sealed class GuardHandler : DelegatingHandler
    {
        public GuardHandler(HttpMessageHandler inner) : base(inner) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request with no URI is checked under the literal "(unknown)". While offline it is
            // blocked unless that exact string was allowed or granted.
            NetworkGuard.EnsureAllowed(request.RequestUri?.Host ?? "(unknown)");
            var response = await base.SendAsync(request, ct).ConfigureAwait(false);
            for (int hop = 0; hop < MaxRedirects && NextHop(request, response); hop++)
                response = await base.SendAsync(request, ct).ConfigureAwait(false);
            return response;
        }

        // Synchronous Send goes through the same gate.
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct)
        {
            NetworkGuard.EnsureAllowed(request.RequestUri?.Host ?? "(unknown)");
            var response = base.Send(request, ct);
            for (int hop = 0; hop < MaxRedirects && NextHop(request, response); hop++)
                response = base.Send(request, ct);
            return response;
        }

        /// <summary>The inner handler's own redirect limit.</summary>
        const int MaxRedirects = 50;

        /// <summary>
        /// Readies <paramref name="request"/> for the redirect <paramref name="response"/> asks for,
        /// as the inner handler would follow it: never from https to http, a POST turned into a GET
        /// on 300-302 and any method but HEAD on 303, without its Authorization. A hop to another
        /// host passes the gate first. False when the response is no redirect to follow.
        /// </summary>
        static bool NextHop(HttpRequestMessage request, HttpResponseMessage response)
        {
            int status = (int)response.StatusCode;
            if (status is not (300 or 301 or 302 or 303 or 307 or 308) || response.Headers.Location is not { } location
                || request.RequestUri is not { } from) return false;
            var to = location.IsAbsoluteUri ? location : new Uri(from, location);
            if ((to.Scheme != Uri.UriSchemeHttps && to.Scheme != Uri.UriSchemeHttp)
                || (from.Scheme == Uri.UriSchemeHttps && to.Scheme == Uri.UriSchemeHttp)) return false;
            response.Dispose();
            if (!string.Equals(to.Host, from.Host, StringComparison.OrdinalIgnoreCase)) NetworkGuard.EnsureAllowed(to.Host);
            if ((status == 303 && request.Method != HttpMethod.Head) || (status is 300 or 301 or 302 && request.Method == HttpMethod.Post))
            {
                request.Method = HttpMethod.Get;
                request.Content = null;
            }
            request.RequestUri = to;
            request.Headers.Authorization = null;
            return true;
        }
    }
}
