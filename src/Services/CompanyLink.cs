using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BravoVel.Desktop.Services
{
    /// <summary>Links this machine to a company: fetches and stores its policy, handles
    /// unlock and unlink with the company's override password, and reports aggregate
    /// statistics while the company collects them.</summary>
    public sealed class CompanyLink
    {
        public const string DefaultServer = "https://www.bravovel.site";
        public const int OverrideIterations = 210_000;
        public const int DefaultSyncHours = 6;
        /// <summary>Cap on aggregate report rows per report.</summary>
        public const int MaxReportRows = 2000;

        public static readonly TimeSpan UnlockDuration = TimeSpan.FromHours(8);

        static readonly Lazy<HttpClient> SharedHttp = new(() => NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(20)));
        static readonly JsonSerializerOptions Opts = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        /// <summary>Exact wire field names: never reuse Opts (case-insensitive).</summary>
        static readonly JsonSerializerOptions WireOpts = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        static readonly Regex IdRe = new(@"^VG-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", RegexOptions.CultureInvariant);
        public static readonly string[] ErrorCodes = { "invalid_id", "unknown_company", "suspended", "expired", "seat_limit", "network", "server", "not_linked", "wrong_password", "no_override" };
        /// <summary>Desktop AI applications counted for "who uses AI tools".</summary>
        public static readonly string[] AiApps = { "claude", "ChatGPT", "Perplexity", "Copilot", "M365Copilot", "Cursor", "Windsurf" };

        readonly string _path;
        readonly HttpClient _http;
        /// <summary>One policy operation at a time, so the response of an old link attempt
        /// cannot land after a different company has been linked (or after an unlink).</summary>
        readonly SemaphoreSlim _netGate = new(1, 1);
        /// <summary>Guards <see cref="State"/>, which Unlink replaces wholesale.</summary>
        readonly object _stateGate = new();

        public static string FilePath => Path.Combine(SettingsStore.Dir, "company.json");

        public CompanyState State { get; private set; }

        /// <summary>Report source: this machine's own event history within the window.</summary>
        public Func<IReadOnlyList<HistoryEvent>> Events { get; set; }
        public Func<string, string> CategoryOf { get; set; }

        /// <summary>Clock, injectable so tests advance unlock windows without waiting.</summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>Fired (on the calling thread) after every locally applied policy change,
        /// sync or unlock.</summary>
        public event Action Changed;

        /// <summary>Shared file through which the browser companion learns of link changes.</summary>
        public string SharedLinkPath =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)) ?? SettingsStore.Dir, "company-link.json");

        public CompanyLink(string path = null, HttpClient http = null)
        {
            _path = path ?? FilePath;
            _http = http ?? SharedHttp.Value;
            State = LoadState(_path);
            // An unreadable or new state file yields an empty state. Such a machine gets a fresh
            // MachineId, persisted at once.
            if (string.IsNullOrEmpty(State.MachineId))
            {
                State.MachineId = Guid.NewGuid().ToString();
                Save();
            }
            // A linked machine needs its server host allowed before any sync or report can reach
            // it.
            if (IsLinked) NetworkGuard.AllowHost(ServerHost, "company link");
        }

        static CompanyState LoadState(string path)
        {
            try
            {
                string text = SharedIo.ReadText(path);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var state = JsonSerializer.Deserialize<CompanyState>(text, Opts);
                    if (state != null)
                    {
                        if (string.IsNullOrWhiteSpace(state.Server)) state.Server = DefaultServer;
                        // Zero or negative sync hours fall back to DefaultSyncHours.
                        if (state.SyncHours <= 0) state.SyncHours = DefaultSyncHours;
                        return state;
                    }
                }
            }
            catch { /* unreadable state: relink */ }
            return new CompanyState();
        }

        public void Save()
        {
            try
            {
                string json;
                lock (_stateGate) json = JsonSerializer.Serialize(State, Opts);
                SharedIo.WriteAtomic(_path, json);
            }
            catch (Exception ex) { OpsLog.Error("company.saveFailed", ex); }
        }

        void SaveAndNotify()
        {
            Save();
            try { Changed?.Invoke(); }
            catch (Exception ex) { OpsLog.Error("company.changedHandler", ex); }
        }

        public bool IsLinked => !string.IsNullOrEmpty(State.Id);

        public bool IsUnlocked(DateTime nowUtc) =>
            IsLinked && State.UnlockedUntil is { } until && until > nowUtc;

        /// <summary>The last settings the server published verbatim.</summary>
        public CompanyPolicy StoredPolicy =>
            IsLinked ? CompanyPolicy.Parse(State.Settings, State.Name ?? State.Id) : null;

        /// <summary>The policy currently in force on this machine.</summary>
        public CompanyPolicy EffectivePolicy(DateTime nowUtc)
        {
            var stored = StoredPolicy;
            if (stored == null) return null;
            return IsUnlocked(nowUtc) ? stored.UnlockedView() : stored;
        }

        /// <summary>True while the linked company's settings should still be applied over local
        /// ones: the lock is on and this machine has not unlocked it for this publish.</summary>
        public bool IsLocked(DateTime nowUtc) =>
            StoredPolicy is { LockSettings: true } && !IsUnlocked(nowUtc);

        /// <summary>True when the published settings have changed since this machine last
        /// applied them, the company is linked and this machine is not unlocked.</summary>
        public bool ShouldApplyValues(DateTime nowUtc) =>
            IsLinked && !IsUnlocked(nowUtc)
            && State.SettingsUpdatedAt.HasValue
            && State.SettingsUpdatedAt != State.OverrideBaseline;

        /// <summary>Record that the published settings are now the ones in force.</summary>
        public void MarkValuesApplied()
        {
            lock (_stateGate) State.OverrideBaseline = State.SettingsUpdatedAt;
            Save();
        }

        /// <summary>Whether aggregate statistics report for the linked company.</summary>
        public bool ShareStats => StoredPolicy?.ShareStats == true;

        public string ServerHost =>
            Uri.TryCreate(State.Server, UriKind.Absolute, out var uri) ? uri.Host : "";

        /// <summary>
        /// Example: 500 hours is clamped to 168 (one week), and 0 to 1 hour.
        /// </summary>
        public TimeSpan SyncInterval => TimeSpan.FromHours(Math.Clamp(State.SyncHours, 1, 168));

        /// <summary>Normalizes free text into the canonical VG-XXXX-XXXX-XXXX form, where
        /// each X is a Crockford Base32 character; null when not a valid company ID.</summary>
        public static string NormalizeId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Whitespace anywhere is removed and letters uppercased. Example: "vg-1234 -5678-9abc"
            // becomes "VG-1234-5678-9ABC". Hyphens are still required, and I, L, O and U never
            // match.
            string upper = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            return IdRe.IsMatch(upper) ? upper : null;
        }

        /// <summary>True when <paramref name="password"/> hashes to the company override.</summary>
        public static bool VerifyOverride(string password, CompanyOverride o)
        {
            if (o == null || string.IsNullOrEmpty(password)) return false;
            byte[] salt, stored;
            try
            {
                salt = Convert.FromBase64String(o.Salt);
                stored = Convert.FromBase64String(o.Hash);
            }
            catch { return false; }
            // Zero or negative iterations mean the default. Values outside 100,000–10,000,000 are
            // rejected below rather than clamped.
            int iterations = o.Iterations <= 0 ? OverrideIterations : o.Iterations;
            // Bounds keep a tampered state file from forcing an excessive PBKDF2 cost.
            if (salt.Length < 8 || stored.Length < 16 || stored.Length > 64
                || iterations < 100_000 || iterations > 10_000_000)
            {
                return false;
            }
            // The derived length equals the stored hash length, so FixedTimeEquals compares
            // equal-sized buffers in constant time.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, stored.Length);
            return CryptographicOperations.FixedTimeEquals(hash, stored);
        }

        /// <summary>Localized sentence for an error code.</summary>
        public static string ErrorText(string code) =>
            string.IsNullOrEmpty(code) ? ""
            : ErrorCodes.Contains(code) ? Loc.T("company.err." + code)
            : Loc.T("company.err.server");

        /// <summary>Human label shown for this machine in the company console.</summary>
        public static string MachineLabel => Environment.MachineName + " (" + Environment.UserName + ")";

        JsonObject PolicyRequest(string companyId, string enrollToken = null)
        {
            var request = PolicyRequestBase(companyId);
            // An empty token is omitted, the same as null.
            if (!string.IsNullOrEmpty(enrollToken)) request["enrollToken"] = enrollToken;
            return request;
        }

        JsonObject PolicyRequestBase(string companyId) => new()
        {
            ["companyId"] = companyId,
            ["machineId"] = State.MachineId,
            ["kind"] = "desktop",
            ["label"] = MachineLabel,
            ["version"] = AppInfo.Version,
            ["os"] = RuntimeInformation.OSDescription,
            ["hostName"] = HostName,
        };

        /// <summary>The machine name with control characters removed, trimmed and cut to
        /// 64 characters.</summary>
        public static string HostName
        {
            get
            {
                string host = new string(Environment.MachineName.Where(c => !char.IsControl(c)).ToArray()).Trim();
                return host.Length <= 64 ? host : host[..64];
            }
        }

        /// <summary>Reads a policy response body into a typed result. Error codes are only
        /// honored when the status is non-success with a valid <c>{error}</c> body, so a
        /// gateway page can never be mistaken for an authoritative status change.</summary>
        public static PolicyResponse ParsePolicyResponse(int status, string body)
        {
            JsonObject j = null;
            try { j = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject; }
            catch { /* non-JSON body */ }
            if (j == null)
                return new PolicyResponse(false, "server",
                    null, null, null, null, null, null, null, DefaultSyncHours);
            // Only a JSON boolean true counts. A string "true" or a missing field is treated as
            // failure.
            bool ok = j["ok"] is JsonValue okv && okv.TryGetValue<bool>(out var b) && b;
            if (!ok || status < 200 || status > 299)
            {
                string err = j["error"] is JsonValue ev && ev.TryGetValue<string>(out var s) ? s : null;
                // Any error outside this set, including a missing one, maps to unknown_company on
                // 404 and to server otherwise.
                if (err is not ("unknown_company" or "suspended" or "expired" or "seat_limit"
                    or "invalid_enrollment" or "enrollment_expired" or "enrollment_revoked"))
                {
                    err = status == 404 ? "unknown_company" : "server";
                }
                return new PolicyResponse(false, err, null, null, null, null, null, null, null, DefaultSyncHours);
            }
            var c = j["company"] as JsonObject;
            // settingsUpdatedAt may come as an integer, a number (truncated toward zero) or a date
            // string (converted to Unix milliseconds, assumed UTC without an offset). If absent,
            // it becomes 0.
            long? updatedAt = j["settingsUpdatedAt"] is JsonValue sv && sv.TryGetValue<long>(out var n) ? n
                : j["settingsUpdatedAt"] is JsonValue sf && sf.TryGetValue<double>(out var d) ? (long)d
                : j["settingsUpdatedAt"] is JsonValue st && st.TryGetValue<string>(out var t)
                    && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
                    ? dt.ToUnixTimeMilliseconds() : null;
            CompanyOverride ov = null;
            if (j["override"] is JsonObject o)
            {
                string salt = Js(o["salt"]), hash = Js(o["hash"]);
                if (!string.IsNullOrEmpty(salt) && !string.IsNullOrEmpty(hash))
                {
                    ov = new CompanyOverride
                    {
                        Salt = salt,
                        Hash = hash,
                        Iterations = o["iterations"] is JsonValue iv && iv.TryGetValue<int>(out var i) ? i : OverrideIterations,
                    };
                }
            }
            int hours = j["syncHours"] is JsonValue hv && hv.TryGetValue<int>(out var h) && h > 0 ? h : DefaultSyncHours;
            var settings = j["settings"] as JsonObject;
            return new PolicyResponse(true, null,
                Js(c?["name"]), Js(c?["plan"]),
                Js(c?["status"]) ?? "active",
                Js(c?["endsAt"]), (settings ?? new JsonObject()).DeepClone() as JsonObject, updatedAt ?? 0,
                ov, hours);
        }

        /// <summary>Performs one policy request, returning the HTTP status and body (0 on a
        /// transport failure). HTTPS is required except for the loopback test server.</summary>
        async Task<(int Status, string Body, string NetError)> PostAsync(
            string path, JsonObject payload, string feature, string sentSummary, CancellationToken ct)
        {
            // Plain HTTP is accepted only for loopback addresses; any other non-HTTPS server fails
            // before a request is made.
            if (!Uri.TryCreate(State.Server.TrimEnd('/') + path, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps
                    && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            {
                return (0, null, "server");
            }
            // Every request is logged before sending with the host, path and a summary of the
            // fields sent.
            OpsLog.Info("egress", new { feature, host = uri.Host, sent = "POST " + uri.AbsolutePath + " " + sentSummary });
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, uri);
                req.Content = new StringContent(payload.ToJsonString(WireOpts), Encoding.UTF8, "application/json");
                req.Headers.UserAgent.ParseAdd(UpdateChecker.UserAgent);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return ((int)resp.StatusCode, body, null);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                OpsLog.Warn("company.networkError", new { feature, host = uri.Host, error = ex.GetType().Name });
                return (0, null, "network");
            }
        }

        void ApplyResponse(PolicyResponse r, DateTime now)
        {
            State.Name = r.Name;
            State.Plan = r.Plan;
            State.Status = r.Status;
            State.EndsAt = r.EndsAt;
            State.Settings = r.Settings;
            State.SettingsUpdatedAt = r.SettingsUpdatedAt;
            // Caller holds _stateGate. The override is replaced too, so a response without one
            // clears the stored override.
            State.Override = r.Override;
            State.SyncHours = r.SyncHours;
            State.LastSync = now;
            State.LastError = null;
        }

        /// <summary>Links this machine to the company id: one online round-trip, then the
        /// current policy is saved. Nothing is saved when the round-trip fails, so the
        /// machine keeps its previous state.</summary>
        public async Task<CompanyResult> LinkAsync(
            string rawId, string server = null, long? fromBrowserAt = null, CancellationToken ct = default, string token = null)
        {
            string id = NormalizeId(rawId);
            if (id == null) return CompanyResult.Fail("invalid_id");
            await _netGate.WaitAsync(ct).ConfigureAwait(false);
            string prevServer = State.Server;
            try
            {
                if (!string.IsNullOrWhiteSpace(server))
                {
                    if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var uri)) return CompanyResult.Fail("server");
                    // Only scheme, host and port are kept; any path, query or fragment typed by
                    // the user is dropped.
                    lock (_stateGate) State.Server = uri.GetLeftPart(UriPartial.Authority);
                }
                string host = ServerHost;
                bool wasAllowed = NetworkGuard.IsHostAllowed(host);
                NetworkGuard.AllowHost(host, "company link (user linked this PC)");
                var (status, body, netError) = await PostAsync(
                    "/api/client/policy", PolicyRequest(id, token), "companyLink",
                    token == null
                        ? "{companyId, machineId, kind:desktop, label, version, os, hostName}"
                        : "{companyId, machineId, kind:desktop, label, version, os, hostName, enrollToken}",
                    ct).ConfigureAwait(false);
                var result = netError != null
                    ? new PolicyResponse(false, netError, null, null, null, null, null, null, null, DefaultSyncHours)
                    : ParsePolicyResponse(status, body);
                if (!result.Ok)
                {
                    // Do not leave a failed host allowance behind.
                    if (!wasAllowed && !IsLinked) NetworkGuard.DisallowHost(host);
                    lock (_stateGate) State.Server = prevServer;
                    OpsLog.Warn("company.linkFailed", new { error = result.Error, source = fromBrowserAt != null ? "browser" : "user" });
                    return CompanyResult.Fail(result.Error ?? "server");
                }
                var now = UtcNow();
                string previousHost = "";
                string previousCompanyId;
                long at;
                lock (_stateGate)
                {
                    previousCompanyId = State.Id;
                    // The previous host is revoked only when a company was linked and the server
                    // actually changed. Revoking it otherwise could remove the allowance for the
                    // host still in use.
                    if (previousCompanyId != null && !string.Equals(prevServer, State.Server, StringComparison.OrdinalIgnoreCase)
                        && Uri.TryCreate(prevServer, UriKind.Absolute, out var pu)) previousHost = pu.Host;
                    State.Id = id;
                    ApplyResponse(result, now);
                    // A new link starts locked. A null baseline makes ShouldApplyValues apply the
                    // first publish. LastReportAt = now keeps history from before the link out of
                    // reports.
                    State.UnlockedUntil = null;
                    State.OverrideBaseline = null;
                    State.LastReportAt = now;
                    // Link timestamps must strictly increase, even if the clock steps back.
                    // Example: previous 1000 and now 900 gives 1001. A browser-originated change
                    // keeps the browser's own timestamp.
                    at = fromBrowserAt ?? Math.Max(new DateTimeOffset(now).ToUnixTimeMilliseconds(),
                        (State.LinkChangedAt ?? 0) + 1);
                    State.LinkChangedAt = at;
                }
                if (previousHost.Length > 0 && previousHost != host) NetworkGuard.DisallowHost(previousHost);
                OpsLog.Info("company.linked", new
                {
                    companyId = id,
                    plan = result.Plan,
                    status = result.Status,
                    previousCompanyId,
                    source = fromBrowserAt != null ? "browser" : token != null ? "enrollment" : "user",
                });
                SaveAndNotify();
                // A link that came from the browser is not echoed back to it.
                if (fromBrowserAt == null) PublishLink(id, true, at);
                return CompanyResult.Success;
            }
            catch
            {
                // Cancellation or unexpected failure must not leave an unlinked machine
                // pointing at the new server.
                if (!IsLinked) lock (_stateGate) State.Server = prevServer;
                throw;
            }
            finally { _netGate.Release(); }
        }

        /// <summary>Publishes the link change to the shared file for the browser companion.</summary>
        void PublishLink(string companyId, bool linked, long at)
        {
            try
            {
                bool ok = SharedCompanyLink.TryWrite(new SharedCompanyLinkRecord
                {
                    Id = companyId,
                    Server = State.Server,
                    UpdatedAt = at,
                    Source = "desktop",
                    Linked = linked,
                }, SharedLinkPath);
                OpsLog.Info("company.linkShared", new { companyId, linked, ok });
            }
            catch (Exception ex) { OpsLog.Error("company.linkShareFailed", ex); }
        }

        /// <summary>Re-reads the linked company's policy. On any failure the machine keeps
        /// the last known policy. A suspended or expired company is saved and applied.</summary>
        public async Task<CompanyResult> SyncAsync(CancellationToken ct = default)
        {
            if (!IsLinked) return CompanyResult.Fail("not_linked");
            await _netGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string id = State.Id;
                var (status, body, netError) = await PostAsync(
                    "/api/client/policy", PolicyRequest(id), "companySync",
                    "{companyId, machineId, kind:desktop, label, version, os, hostName}", ct).ConfigureAwait(false);
                var r = netError != null
                    ? new PolicyResponse(false, netError, null, null, null, null, null, null, null, DefaultSyncHours)
                    : ParsePolicyResponse(status, body);
                var now = UtcNow();
                lock (_stateGate)
                {
                    // Unlink does not take _netGate, so the machine may have been unlinked or
                    // relinked during the await. In that case the response is dropped rather than
                    // written onto another company's state.
                    if (!IsLinked || State.Id != id) return CompanyResult.Fail("not_linked");
                    if (r.Ok)
                    {
                        ApplyResponse(r, now);
                    }
                    else
                    {
                        State.LastError = r.Error;
                        // A network failure leaves Status alone. "unknown_company" becomes
                        // "deleted", which later lets UnlinkCore skip the password.
                        if (r.Error is "suspended" or "expired") State.Status = r.Error;
                        else if (r.Error == "unknown_company") State.Status = "deleted";
                    }
                }
                OpsLog.Info("company.synced", new { ok = r.Ok, error = r.Error, settingsUpdatedAt = State.SettingsUpdatedAt });
                SaveAndNotify();
                return r.Ok ? CompanyResult.Success : CompanyResult.Fail(r.Error ?? "server");
            }
            finally { _netGate.Release(); }
        }

        /// <summary>True when the linked company, not unlocked on this machine, requires a
        /// reason for each override.</summary>
        public bool RequireOverrideReason => IsLinked && !IsUnlocked(UtcNow()) && StoredPolicy is { RequireOverrideReason: true };

        /// <summary>Site-pause controls while the company is linked and still authoritative.</summary>
        public SitePausePolicy PausePolicy(bool forceRedaction)
        {
            bool authoritative = IsLinked && !IsUnlocked(UtcNow()) && StoredPolicy != null;
            // When unlinked or unlocked, pausing is allowed with no cap.
            bool allowed = !authoritative || StoredPolicy.AllowSitePause;
            int? cap = authoritative ? StoredPolicy.MaxSitePauseMinutes : null;
            return new SitePausePolicy(allowed, cap, forceRedaction);
        }

        /// <summary>Canonical key (lower case) for a known AI application, or null.</summary>
        public static string AiAppOf(string process)
        {
            string p = MonitorPolicy.Normalize(process);
            // Case-insensitive match, returned in lower case. Example: "M365Copilot" gives
            // "m365copilot".
            return AiApps.FirstOrDefault(a => a.Equals(p, StringComparison.OrdinalIgnoreCase))?.ToLowerInvariant();
        }

        /// <summary>Counts one visit or prompt of a known AI application for the current
        /// local day, while the linked company collects statistics.</summary>
        public void NoteAiUse(string process, bool prompt, bool flagged = false)
        {
            string key = AiAppOf(process);
            // Nothing is counted while sharing is off, so no backlog builds up for a later report.
            if (key == null || !IsLinked || !ShareStats) return;
            string slot = UtcNow().ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + key;
            lock (_stateGate)
            {
                var d = State.AiUsage ??= new();
                if (!d.TryGetValue(slot, out var c)) d[slot] = c = new AiUseCount();
                if (prompt)
                {
                    c.P++;
                    // Flagged is counted only for prompts, never for visits.
                    if (flagged) c.F++;
                }
                else c.V++;
            }
            Save();
        }

        /// <summary>One report row per (local day, app, detector, category, severity, action)
        /// with its count, for events within the window. Browser events are excluded and
        /// at most <paramref name="maxRows"/> rows are returned.</summary>
        public static List<ReportRow> BuildReport(
            IEnumerable<HistoryEvent> events, DateTime? sinceUtc, DateTime untilUtc,
            Func<string, string> categoryOf, int maxRows = MaxReportRows)
        {
            var agg = new Dictionary<(string, string, string, string, string, string), int>();
            foreach (var e in events)
            {
                if (e == null || e.IsBrowser) continue;
                if (!DateTime.TryParse(e.Ts, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var tsLocal)) continue;
                var tsUtc = tsLocal.ToUniversalTime();
                // The lower bound is exclusive and the upper inclusive, so an event stamped
                // exactly at the previous report time is counted once, not twice.
                if (sinceUtc is { } since && tsUtc <= since) continue;
                if (tsUtc > untilUtc) continue;
                // Days are local calendar days, the same as the NoteAiUse slots.
                string day = tsUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string app = MonitorPolicy.Normalize(e.App);
                if (app.Length == 0) app = "unknown";
                if (app.Length > 100) app = app[..100];
                string action = DesktopEventMapper.MapAction(e.Action ?? "");
                string sev = string.IsNullOrEmpty(e.Severity) ? "unknown" : e.Severity.ToLowerInvariant();
                var detectorIds = e.DetectorIds.Where(d => !string.IsNullOrWhiteSpace(d))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (detectorIds.Count == 0) detectorIds.Add("unknown");
                // An event's Count is used only when it has a single detector. With several
                // detectors each row gets 1, so a multi-detector event is not multiplied by Count
                // per detector.
                int rowCount = detectorIds.Count == 1 ? Math.Max(1, e.Count) : 1;
                foreach (string det in detectorIds)
                {
                    // Category falls back in order: categoryOf, then "custom" for custom_
                    // detectors, then the event's first category, then "other".
                    string cat = categoryOf?.Invoke(det)
                        ?? (det.StartsWith("custom_", StringComparison.OrdinalIgnoreCase) ? "custom" : null)
                        ?? (e.Categories.Count > 0 ? e.Categories[0] : "other");
                    var key = (day, app, det, cat, sev, action);
                    agg[key] = agg.GetValueOrDefault(key) + rowCount;
                }
            }
            // yyyy-MM-dd sorts correctly as ordinal text. When the cap applies, the rows dropped
            // are those ordered last: the latest days, and within a day the smallest counts.
            return agg
                .OrderBy(kv => kv.Key.Item1, StringComparer.Ordinal)
                .ThenByDescending(kv => kv.Value)
                .Take(Math.Max(0, maxRows))
                .Select(kv => new ReportRow(kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Key.Item4, kv.Key.Item5, kv.Key.Item6, kv.Value))
                .ToList();
        }

        /// <summary>Events within the window that the user sent anyway, that policy redacted,
        /// or that blocked a USB or print action. Each carries ids, categories, action,
        /// severity, count and the user's own reason when given; never matched values or
        /// application content.</summary>
        public static List<JsonObject> BuildIncidents(
            IEnumerable<HistoryEvent> events, DateTime? sinceUtc, DateTime untilUtc,
            int max = 100)
        {
            var safeToken = new Regex(@"^[A-Za-z0-9_.:-]{1,64}$");
            var result = new List<JsonObject>();
            foreach (var e in events)
            {
                if (e == null || e.IsBrowser) continue;
                if (!DateTime.TryParse(e.Ts, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var tsLocal)) continue;
                var tsUtc = tsLocal.ToUniversalTime();
                if (sinceUtc is { } since && tsUtc <= since) continue;
                if (tsUtc > untilUtc) continue;
                string a = e.Action ?? "";
                // USB and print blocks keep their own action token.
                string action = a == "overridden" ? "overridden"
                    : a == "masked" && e.PolicyForceRedaction ? "redacted"
                    : Regex.IsMatch(a, "^(usb|print)-[a-z_]{1,24}$") ? a : null;
                if (action == null) continue;
                string app = MonitorPolicy.Normalize(e.App); if (app.Length == 0) app = "unknown";
                if (app.Length > 100) app = app[..100];
                string sev = (e.Severity ?? "").ToLowerInvariant();
                var incident = new JsonObject
                {
                    ["id"] = e.Hash.Length >= 40 ? e.Hash[..40]
                        : "d" + e.Seq + "-" + tsUtc.Ticks,
                    ["at"] = tsUtc.ToString("o", CultureInfo.InvariantCulture),
                    ["site"] = app,   // the server field stays named "site"
                    ["source"] = action.StartsWith("usb-") ? "usb"
                        : action.StartsWith("print-") ? "print" : "send",
                    ["action"] = action,
                    ["severity"] = SharedSettings.Severities.Contains(sev) ? sev : "medium",
                    ["categories"] = new JsonArray(e.Categories.Where(c => safeToken.IsMatch(c)).Distinct().Take(20)
                        .Select(c => (JsonNode)c).ToArray()),
                    ["detectors"] = new JsonArray(e.DetectorIds.Where(d => safeToken.IsMatch(d)).Distinct().Take(50)
                        .Select(d => (JsonNode)d).ToArray()),
                    ["count"] = Math.Clamp(e.Count, 0, 100000),
                };
                if (!string.IsNullOrWhiteSpace(e.OverrideReason))
                    incident["reason"] = e.OverrideReason.Trim().Length > 200
                        ? e.OverrideReason.Trim()[..200] : e.OverrideReason.Trim();
                result.Add(incident);
                if (result.Count >= max) break;
            }
            return result;
        }

        /// <summary>Sends one aggregate report for the window since the last successful
        /// report; a no-op when sharing is off, and only the cursor advances when the window
        /// is empty. The cursor only advances after a confirmed success, so a failed send is
        /// retried with a larger window.</summary>
        public async Task<CompanyResult> ReportAsync(CancellationToken ct = default)
        {
            if (!IsLinked) return CompanyResult.Fail("not_linked");
            if (!ShareStats) return CompanyResult.Success;
            var now = UtcNow();
            var allEvents = Events?.Invoke() ?? Array.Empty<HistoryEvent>();
            var rows = BuildReport(allEvents, State.LastReportAt, now, CategoryOf, MaxReportRows);
            var incidents = BuildIncidents(allEvents, State.LastReportAt, now);
            Dictionary<string, AiUseCount> aiSent;
            lock (_stateGate)
            {
                // Copies the counters under the lock so the later subtraction matches exactly what
                // this request carries.
                aiSent = (State.AiUsage ?? new Dictionary<string, AiUseCount>()).ToDictionary(
                    kv => kv.Key,
                    kv => new AiUseCount { V = kv.Value.V, P = kv.Value.P, F = kv.Value.F });
            }
            var ai = new JsonArray(aiSent
                .Where(kv => kv.Value.V > 0 || kv.Value.P > 0)
                .Select(kv => (JsonNode)new JsonObject
                {
                    // The slot key is "yyyy-MM-dd|tool": the date is 10 characters, the '|' sits
                    // at index 10, and the tool starts at 11.
                    ["day"] = kv.Key[..10],
                    ["tool"] = kv.Key[11..],
                    ["source"] = "app",
                    ["visits"] = kv.Value.V,
                    ["prompts"] = kv.Value.P,
                    ["flagged"] = Math.Min(kv.Value.F, kv.Value.P),
                })
                .ToArray());
            // With no rows and no AI usage nothing is sent, and the cursor moves to now.
            if (rows.Count == 0 && ai.Count == 0)
            {
                lock (_stateGate) State.LastReportAt = now;
                Save();
                return CompanyResult.Success;
            }
            await _netGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var statsArray = new JsonArray();
                foreach (var r in rows)
                    statsArray.Add(JsonSerializer.SerializeToNode(r, WireOpts));
                var body = new JsonObject
                {
                    ["companyId"] = State.Id,
                    ["machineId"] = State.MachineId,
                    ["stats"] = statsArray,
                };
                if (incidents.Count > 0)
                    body["incidents"] = new JsonArray(incidents.Select(i => (JsonNode)i).ToArray());
                if (ai.Count > 0) body["aiUsage"] = ai;
                var (status, text, netError) = await PostAsync(
                    "/api/client/report", body, "companyReport",
                    $"{{companyId, machineId, stats: {rows.Count} count rows (day, app, detector, category, severity, action, count)" +
                    (incidents.Count > 0 ? $", incidents: {incidents.Count} review events (time to the minute, app, detector ids, severity, action" +
                        (incidents.Any(i => i.ContainsKey("reason")) ? ", the user's reason" : "") + ")" : "") +
                    (ai.Count > 0 ? $", aiUsage: {ai.Count} rows (day, AI app, visits, prompts, prompts with findings)" : "") +
                    "}",
                    ct).ConfigureAwait(false);
                if (netError != null) return CompanyResult.Fail(netError);
                bool serverOk = false;
                try { serverOk = JsonNode.Parse(text ?? "") is JsonObject j && j["ok"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
                catch { /* non-JSON body */ }
                OpsLog.Info("company.reported", new { rows = rows.Count, incidents = incidents.Count, ai = ai.Count, serverOk = serverOk, status });
                // Both a 2xx status and a JSON body with ok:true are required before the cursor
                // moves or counters shrink. Anything else leaves them for a retry.
                if (status >= 200 && status < 300 && serverOk)
                {
                    lock (_stateGate)
                    {
                        State.LastReportAt = now;
                        if (State.AiUsage != null)
                            foreach (var (bucket, sent) in aiSent)
                                if (State.AiUsage.TryGetValue(bucket, out var cur))
                                {
                                    // Only what was in the sent snapshot is subtracted, so uses
                                    // noted by NoteAiUse while the request was in flight stay for
                                    // the next report. Example: 5 visits sent and 7 counted now
                                    // leaves 2.
                                    cur.V = Math.Max(0, cur.V - sent.V);
                                    cur.P = Math.Max(0, cur.P - sent.P);
                                    cur.F = Math.Max(0, cur.F - sent.F);
                                    // A bucket with only flagged left is removed too, since F
                                    // without prompts is never reported.
                                    if (cur.V == 0 && cur.P == 0) State.AiUsage.Remove(bucket);
                                }
                    }
                    Save();
                    return CompanyResult.Success;
                }
                return CompanyResult.Fail("server");
            }
            finally { _netGate.Release(); }
        }

        /// <summary>Unlocks temporary administrator access when the password matches.</summary>
        public CompanyResult Unlock(string password)
        {
            if (!IsLinked) return CompanyResult.Fail("not_linked");
            if (State.Override == null) return CompanyResult.Fail("no_override");
            if (!VerifyOverride(password, State.Override))
            {
                OpsLog.Warn("company.unlockFailed", null);
                return CompanyResult.Fail("wrong_password");
            }
            var until = UtcNow() + UnlockDuration;
            lock (_stateGate)
            {
                State.UnlockedUntil = until;
                // Because the baseline equals this publish, local edits made while unlocked are
                // not overwritten when the window ends, until the company publishes again.
                State.OverrideBaseline = State.SettingsUpdatedAt;   // the changes it was asked for are in force
            }
            OpsLog.Info("company.unlocked", new { until });
            SaveAndNotify();
            return CompanyResult.Success;
        }

        /// <summary>Tries to unlock; when no override is stored or the password does not
        /// match, syncs the policy once and tries again with the fresh override.</summary>
        public async Task<CompanyResult> UnlockFreshAsync(string password)
        {
            var immediate = Unlock(password);
            // The retry happens only for a missing override or a wrong password, since a sync may
            // bring a changed password. Other errors return at once.
            if (immediate.Ok || (immediate.Error != "no_override" && immediate.Error != "wrong_password"))
                return immediate;
            var sync = await SyncAsync().ConfigureAwait(true); // resume on the calling context
            // The sync may have found the company gone, so the link is checked again before
            // retrying.
            if (sync.Ok && IsLinked) return Unlock(password);
            return immediate;
        }

        /// <summary>Tries to unlink; when no override is stored or the password does not
        /// match, syncs the policy once and tries again with the fresh override.</summary>
        public async Task<CompanyResult> UnlinkFreshAsync(string password)
        {
            var immediate = Unlink(password);
            // Same retry as UnlockFreshAsync. The calling context is kept so Changed handlers run
            // on the caller's thread.
            if (immediate.Ok || (immediate.Error != "no_override" && immediate.Error != "wrong_password"))
                return immediate;
            var sync = await SyncAsync().ConfigureAwait(true);
            if (sync.Ok && IsLinked) return Unlink(password);
            return immediate;
        }

        /// <summary>Ends the current unlock window.</summary>
        public void Lock()
        {
            // Returns without saving or notifying when no window is open.
            if (State.UnlockedUntil == null) return;
            lock (_stateGate) State.UnlockedUntil = null;
            OpsLog.Info("company.locked", null);
            SaveAndNotify();
        }

        /// <summary>Unlinks this machine; requires the override password when the company's
        /// settings still have the lock on. The company isn't contacted.</summary>
        public CompanyResult Unlink(string password)
        {
            return UnlinkCore(password, null);
        }

        /// <summary>Unlinks this machine because the link was removed in the browser. The
        /// browser already knows, so the companion is not told.</summary>
        public CompanyResult UnlinkFromBrowser(long recordAt) => UnlinkCore(null, recordAt);

        CompanyResult UnlinkCore(string password, long? fromBrowserAt)
        {
            if (!IsLinked) return CompanyResult.Fail("not_linked");
            var now = UtcNow();
            // The password is needed only for a user unlink while the lock is on and the company
            // is not deleted. A browser unlink never needs it.
            if (fromBrowserAt == null && IsLocked(now) && State.Status != "deleted")
            {
                if (State.Override == null) return CompanyResult.Fail("no_override");
                if (!VerifyOverride(password, State.Override))
                {
                    OpsLog.Warn("company.unlinkFailed", null);
                    return CompanyResult.Fail("wrong_password");
                }
            }
            string host = ServerHost;
            string id = State.Id;
            long at = fromBrowserAt ?? Math.Max(new DateTimeOffset(now).ToUnixTimeMilliseconds(),
                (State.LinkChangedAt ?? 0) + 1);
            lock (_stateGate)
            {
                // The state is replaced wholesale. Only MachineId, Server and the link timestamp
                // survive, so a later link reuses the same machine identity and server.
                State = new CompanyState
                {
                    MachineId = State.MachineId,
                    Server = State.Server,
                    LinkChangedAt = at,
                };
            }
            NetworkGuard.DisallowHost(host);
            OpsLog.Info("company.unlinked", new { companyId = id, source = fromBrowserAt != null ? "browser" : "user" });
            SaveAndNotify();
            if (fromBrowserAt == null && id != null) PublishLink(id, false, at);
            return CompanyResult.Success;
        }

        /// <summary>
        /// A string value is returned unquoted. Other scalars return their JSON text, e.g. 42 gives
        /// "42". Objects, arrays and null give null.
        /// </summary>
        internal static string Js(JsonNode n) => n is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    }
}
