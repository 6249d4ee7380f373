/*
 * Exports history events and related app state to files: a CSV table, JSON documents and a
 * self-contained HTML report. Each export builds its whole output in memory and then writes it to
 * the given path with File.WriteAllText. Desktop events come from HistoryData, and
 * browser-extension events come from an optional separate list. The CSV export and the HTML report
 * concatenate the two lists into one stream. The JSON exports keep browser events in a sibling
 * object under browserEvents. HistoryJson and EvidencePack share the same chain document shape,
 * and only the static serializer options are shared between calls.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

public static class Exporter
{
    /// <summary>
    /// Output is indented with camelCase names, and null members are dropped, so browserEvents
    /// vanishes when there are no browser events and a null hibpConsentUtc vanishes too. The
    /// relaxed encoder leaves characters such as &lt;, &gt; and &amp; and non-ASCII text unescaped
    /// in the JSON.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // ─── History exports ───
    //
    // The desktop's own chained log and the browser extension's snapshot are different
    // chains, so they are exported as sibling arrays, never merged.

    public static void HistoryCsv(HistoryData data, string path, IReadOnlyList<HistoryEvent>? browser = null)
    {
        // The header has 18 columns and must stay in the same order as the 18 values passed to
        // AppendJoin below; adding a field means changing both.
        var sb = new StringBuilder();
        sb.AppendLine("source,seq,ts_utc,app,window_title,action,severity,count,categories,detector_ids,policy_force_redaction,policy_disable_override,app_version,rules_version,legacy,masked_preview,prev_hash,hash");
        // Rows are not sorted: all desktop events come first in stored order, then browser events
        // in the order given. A null browser list contributes nothing.
        foreach (var e in data.Events.Concat(browser ?? []))
        {
            // Browser rows leave seq empty because they are not part of the desktop sequence.
            // Numbers use the invariant culture so a comma decimal separator cannot split a cell.
            // Booleans are lowercase literals. Category and detector lists are joined with ';',
            // which is not a delimiter, so they stay in one cell and are quoted only if Csv finds
            // a reason to.
            sb.AppendJoin(',',
                e.IsBrowser ? "browser" : "desktop",
                e.IsBrowser ? "" : e.Seq.ToString(CultureInfo.InvariantCulture),
                Csv(e.Ts), Csv(e.App), Csv(e.WindowTitle), Csv(e.Action), Csv(e.Severity),
                e.Count.ToString(CultureInfo.InvariantCulture),
                Csv(string.Join(";", e.Categories)), Csv(string.Join(";", e.DetectorIds)),
                e.PolicyForceRedaction ? "true" : "false", e.PolicyDisableOverride ? "true" : "false",
                Csv(e.AppVersion), Csv(e.RulesVersion), e.Legacy ? "true" : "false",
                Csv(e.MaskedPreview), Csv(e.PrevHash), Csv(e.Hash));
            // AppendLine ends each row with Environment.NewLine, so every row, including the last,
            // is newline-terminated.
            sb.AppendLine();
        }
        // UTF8Encoding(true) writes a byte-order mark at the start, unlike the JSON and HTML
        // exports, which pass false.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Escapes one cell value. A null becomes empty. A value starting with =, +, -, @, tab or CR
    /// gets a leading apostrophe so spreadsheet programs do not read it as a formula. For example,
    /// "=1+1" becomes "'=1+1" and "-5" becomes "'-5". The value is then quoted only if it contains
    /// a comma, quote, LF or CR, with inner quotes doubled. For example, a,"b" becomes "a,""b""".
    /// The apostrophe is added before quoting, so it ends up inside the quotes.
    /// </summary>
    static string Csv(string v)
    {
        v ??= "";
        if (v.Length > 0 && "=+-@\t\r".Contains(v[0])) v = "'" + v;
        return v.IndexOfAny([',', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>The browser extension's events as a sibling document with its own integrity note —
    /// verify it with the extension, not as part of the desktop chain.</summary>
    public static object BrowserDocument(IReadOnlyList<HistoryEvent> browser) => new
    {
        source = "browser",
        note = "Recorded by the BravoVel browser extension and synced locally. These events are hash-chained by the extension, not by the desktop chain above, and are not covered by the desktop integrity verification.",
        events = browser.Select(e => new
        {
            source = "browser", ts = e.Ts, app = e.App, windowTitle = e.WindowTitle,
            kind = e.Kind, feature = e.Feature, action = e.Action, severity = e.Severity, count = e.Count,
            categories = e.Categories, detectorIds = e.DetectorIds, maskedPreview = e.MaskedPreview,
            policy = new { forceRedaction = e.PolicyForceRedaction, disableOverride = e.PolicyDisableOverride },
            appVersion = e.AppVersion, rulesVersion = e.RulesVersion,
            prevHash = e.PrevHash, hash = e.Hash
        }).ToList()
    };

    /// <summary>
    /// Writes the same document ChainDocument returns, without a byte-order mark. Browser events,
    /// when present, sit in a nested browserEvents object rather than in the events array.
    /// </summary>
    public static void HistoryJson(HistoryData data, string path, IReadOnlyList<HistoryEvent>? browser = null) =>
        File.WriteAllText(path, JsonSerializer.Serialize(ChainDocument(data, browser), JsonOpts), new UTF8Encoding(false));

    /// <summary>The chained-log document shape (schema bravovel.history.v2) shared by
    /// the raw history export and the evidence pack. The browser side is a sibling
    /// document (see <see cref="BrowserDocument"/>).</summary>
    public static object ChainDocument(HistoryData data, IReadOnlyList<HistoryEvent>? browser = null) => new
    {
        source = "desktop", schemaVersion = "bravovel.history.v2",
        exportedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        appVersion = AppInfo.Version,
        integrity = "SHA-256(prevHash + canonicalJson(event without hash)), hex lowercase",
        canonicalJson = "UTF-8, no whitespace, keys sorted alphabetically: action, app, appVersion, categories, count, detectorIds, legacy, maskedPreview, policy{disableOverride, forceRedaction}, prevHash, rulesVersion, seq, severity, ts, windowTitle",
        data.AnchorHash, data.PrunedCount, events = data.Events,
        browserEvents = browser is { Count: > 0 } ? BrowserDocument(browser) : null
    };

    /// <summary>
    /// The verification result is reported exactly as passed in; nothing here recomputes it or
    /// checks that it belongs to the data being exported.
    /// </summary>
    public static void EvidencePack(HistoryData data, ChainVerification verification, RuleSet rules,
        AppSettings settings, AdminPolicy policy, string path, IReadOnlyList<HistoryEvent>? browser = null)
    {
        // The pack nests ChainDocument, which reads DateTime.UtcNow itself, so exportedUtc inside
        // eventLog can differ slightly from generatedUtc at the top level. The policy block lists
        // the keys from ActiveKeys alongside the individual policy values.
        var doc = new
        {
            schemaVersion = "bravovel.evidence-pack.v1",
            generatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            appVersion = AppInfo.Version, rulesVersion = rules.Version,
            verification = new
            {
                result = verification.Ok ? "OK" : "BROKEN",
                eventsChecked = verification.Count, firstBrokenIndex = verification.FirstBrokenIndex,
                firstBrokenSeq = verification.FirstBrokenSeq, reason = verification.Reason,
                anchorHash = verification.AnchorHash, headHash = verification.HeadHash,
                checkedUtc = verification.CheckedUtc.ToString("o", CultureInfo.InvariantCulture)
            },
            settings = SettingsSnapshot(settings),
            policy = new
            {
                locked = policy.ActiveKeys(), forceRedaction = policy.ForceRedaction, lockSettings = policy.LockSettings,
                disableOverride = policy.DisableOverride, offlineMode = policy.OfflineMode,
                enabledPacks = policy.EnabledPacks, monitoredApps = policy.MonitoredApps
            },
            // Hash-chained log as recorded, with the browser extension's events as an independent chain.
            eventLog = ChainDocument(data, browser),
            caveats = "desktop events only (history.events); history.browserEvents come from the browser extension",
            notes = "Events contain masked previews only; raw sensitive values are never stored or exported."
        };
        // Same serializer options as HistoryJson, so null verification fields and a missing
        // browser document are omitted rather than written as null.
        File.WriteAllText(path, JsonSerializer.Serialize(doc, JsonOpts), new UTF8Encoding(false));
    }

    /// <summary>
    /// BorderMode is converted with ToString because JsonOpts has no enum converter; without it the
    /// value would be written as a number. A null HibpConsentUtc stays null and is therefore
    /// dropped from the JSON.
    /// </summary>
    public static object SettingsSnapshot(AppSettings s) => new
    {
        masterEnabled = s.MasterEnabled, offlineMode = s.OfflineMode,
        categories = s.Categories, packs = s.Packs, minSeverity = s.MinSeverity,
        scanOnEnter = s.ScanOnEnter, clipboardGuard = s.ClipboardGuard, monitoredApps = s.MonitoredApps,
        hibpEnabled = s.HibpEnabled,
        hibpConsentUtc = s.HibpConsentUtc?.ToString("o", CultureInfo.InvariantCulture),
        language = s.Language, startWithWindows = s.StartWithWindows, borderMode = s.BorderMode.ToString()
    };

    // ─── Self-contained HTML report (inline CSS, no JS, no external resources) ───

    internal static string Hx(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Sorting by LocalTime uses the stable OrderBy, so events with equal times keep
    /// desktop-before-browser order. Every later section reads from this one ascending list.
    /// </summary>
    public static void HtmlReport(HistoryData data, ChainVerification v, RuleSet rules, string path, IReadOnlyList<HistoryEvent>? browser = null)
    {
        // Totals and timeline cover desktop and browser events together; only the
        // desktop chain is hash-verified, and the report says so.
        var all = data.Events.Concat(browser ?? []).OrderBy(e => e.LocalTime).ToList();
        // A null browser list counts as zero, matching the empty sequence used in the
        // concatenation above.
        int browserCount = browser?.Count ?? 0;
        var sb = new StringBuilder();
        // Every piece of dynamic text in the report goes through Hx, including the language code.
        // Only integers and invariant-formatted numbers and dates are appended raw.
        sb.Append("<!doctype html><html lang=\"").Append(Hx(Loc.Current)).Append("\"><head><meta charset=\"utf-8\">");
        sb.Append("<title>BravoVel report</title><style>");
        // All styling is inline in this single style block, so the report opens without any other
        // file.
        sb.Append("body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;color:#111;margin:32px;max-width:1000px}");
        sb.Append("h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px;border-bottom:1px solid #ddd;padding-bottom:4px}");
        sb.Append("table{border-collapse:collapse;width:100%;margin:6px 0}th,td{border:1px solid #ddd;padding:4px 8px;text-align:left;vertical-align:top}");
        sb.Append("th{background:#f3f4f6}td.n{text-align:right;font-variant-numeric:tabular-nums}.muted{color:#666}");
        sb.Append(".ok{color:#15803d;font-weight:600}.bad{color:#b91c1c;font-weight:600}.mono{font-family:Consolas,monospace;font-size:11px;word-break:break-all}");
        sb.Append(".bar{display:flex;height:12px;min-width:2px}.bar span{display:block;height:12px}");
        sb.Append(".grid{display:grid;grid-template-columns:repeat(4,1fr);gap:8px}.tile{border:1px solid #ddd;border-radius:6px;padding:8px}.tile b{font-size:20px;display:block}");
        sb.Append("@media print{body{margin:12mm}h2{break-after:avoid}table{break-inside:auto}tr{break-inside:avoid}}</style></head><body>");

        sb.Append("<h1>BravoVel — data-leak-prevention report</h1>");
        // The header timestamp is local time with its UTC offset (zzz). The JSON exports use UTC
        // round-trip format instead.
        sb.Append("<div class=\"muted\">Generated ").Append(Hx(DateTime.Now.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture)))
          .Append(" · app ").Append(Hx(AppInfo.Version)).Append(" · rules ").Append(Hx(rules.Version))
          .Append(" · generated locally; contains masked previews only.</div>");

        // This section reflects only the passed-in verification object and the desktop event
        // count; browser events are mentioned but never verified here.
        sb.Append("<h2>Evidence-chain verification</h2><p>");
        if (v.Ok)
            sb.Append("<span class=\"ok\">OK</span> — ").Append(v.Count).Append(" event(s); every hash recomputed and linked.");
        else
            sb.Append("<span class=\"bad\">BROKEN</span> — first broken index ").Append(v.FirstBrokenIndex)
              .Append(" (seq ").Append(v.FirstBrokenSeq).Append("): ").Append(Hx(v.Reason));
        // Hashes go in the mono class, which allows breaking anywhere so long hex strings wrap
        // inside the cell.
        sb.Append("</p><table><tr><th>Anchor hash</th><td class=\"mono\">").Append(Hx(v.AnchorHash))
          .Append("</td></tr><tr><th>Head hash</th><td class=\"mono\">").Append(Hx(v.HeadHash))
          .Append("</td></tr><tr><th>Pruned (retention)</th><td>").Append(data.PrunedCount).Append("</td></tr></table>")
          .Append("<p class=\"muted\">Verification covers the ").Append(data.Events.Count)
          .Append(" desktop event(s) only. ").Append(browserCount)
          .Append(" browser-extension event(s) are included in the summaries below (labelled “Browser”); they are hash-chained by the extension itself.</p>");

        // Action matching is exact and case-sensitive. Events whose action is none of these three
        // strings count only toward the Events total.
        int masked = all.Count(e => e.Action == "masked");
        int cancelled = all.Count(e => e.Action == "cancelled");
        int overridden = all.Count(e => e.Action == "overridden");
        sb.Append("<h2>Summary</h2><div class=\"grid\">");
        // Tile and the other local functions are declared further down, which C# allows. They
        // capture sb, so each call appends straight into the report.
        Tile("Events", all.Count); Tile("Masked", masked); Tile("Cancelled", cancelled); Tile("Sent anyway", overridden);
        Tile("Desktop", data.Events.Count); Tile("Browser", browserCount);
        sb.Append("</div>");

        // Looks up the category label from the rule set and passes null when the id is unknown,
        // leaving the fallback name to Loc.Category.
        string CatName(string id) => Loc.Category(id, rules.Categories.TryGetValue(id, out var c) ? c.Label : null);
        void Tile(string label, int n) => sb.Append("<div class=\"tile\"><b>").Append(n).Append("</b>").Append(Hx(label)).Append("</div>");
        // Draws a sorted count table with bars. Widths are relative to the largest count. For
        // example, counts 8, 4 and 1 give 100%, 50% and 12.5%, and 1 of 3 formats as 33.3 under
        // "0.#". Callers pass GroupBy counts, so every count and max are at least 1 and the
        // division is safe.
        void Bars(string title, IEnumerable<(string key, int count)> rows)
        {
            var list = rows.OrderByDescending(r => r.count).ToList();
            sb.Append("<h2>").Append(Hx(title)).Append("</h2>");
            if (list.Count == 0) { sb.Append("<p class=\"muted\">None.</p>"); return; }
            int max = list.Max(r => r.count);
            // The column header drops "By " from the title, so "By category" becomes "category".
            sb.Append("<table><tr><th>").Append(Hx(title.Replace("By ", ""))).Append("</th><th style=\"width:70px\">Count</th><th style=\"width:45%\"></th></tr>");
            foreach (var (key, count) in list)
                sb.Append("<tr><td>").Append(Hx(key)).Append("</td><td class=\"n\">").Append(count)
                  .Append("</td><td><div class=\"bar\"><span style=\"width:")
                  .Append((100.0 * count / max).ToString("0.#", CultureInfo.InvariantCulture))
                  .Append("%;background:#3b82f6\"></span></div></td></tr>");
            sb.Append("</table>");
        }

        // Categories are flattened per event, so an event with two categories counts twice and
        // this table can total more than the event count. Rows are grouped by id before naming, so
        // two ids that share a label appear as separate rows.
        Bars("By category", all.SelectMany(e => e.Categories).GroupBy(c => c).Select(g => (CatName(g.Key), g.Count())));
        // Empty severities are grouped under "?". This ordering by parsed severity only matters
        // for ties, because Bars re-sorts by count with the stable OrderByDescending.
        Bars("By severity", all.GroupBy(e => string.IsNullOrEmpty(e.Severity) ? "?" : e.Severity)
            .OrderByDescending(g => SeverityExt.Parse(g.Key)).Select(g => (g.Key, g.Count())));
        Bars("By action", all.GroupBy(e => e.Action).Select(g => (g.Key, g.Count())));
        // Labels here match the "Browser"/"Desktop" wording used in the summary tiles and the
        // recent-events table.
        Bars("By source", all.GroupBy(e => e.IsBrowser ? "Browser" : "Desktop").Select(g => (g.Key, g.Count())));

        sb.Append("<h2>Per application</h2>");
        // Rows are grouped by the App string as stored, so a desktop application and a browser
        // site with the same name share one row.
        var byApp = all.GroupBy(e => e.App).OrderByDescending(g => g.Count()).ToList();
        if (byApp.Count == 0) sb.Append("<p class=\"muted\">None.</p>");
        else
        {
            sb.Append("<table><tr><th>Application / site</th><th>Events</th><th>Masked</th><th>Cancelled</th><th>Sent anyway</th><th>Critical/High</th><th>Top categories</th><th>Last seen</th></tr>");
            foreach (var g in byApp)
            {
                // Takes the three most frequent categories for this app. Ties keep first-seen
                // order because the sort is stable.
                var top = g.SelectMany(e => e.Categories).GroupBy(c => c).OrderByDescending(c => c.Count()).Take(3).Select(c => CatName(c.Key));
                // The "(browser)" marker appears only when every event in the group came from the
                // extension. The Critical/High column counts parsed severities at or above High in
                // the Severity enum ordering.
                sb.Append("<tr><td>").Append(Hx(g.Key)).Append(g.All(e => e.IsBrowser) ? " <span class=\"muted\">(browser)</span>" : "").Append("</td><td class=\"n\">").Append(g.Count())
                  .Append("</td><td class=\"n\">").Append(g.Count(e => e.Action == "masked"))
                  .Append("</td><td class=\"n\">").Append(g.Count(e => e.Action == "cancelled"))
                  .Append("</td><td class=\"n\">").Append(g.Count(e => e.Action == "overridden"))
                  .Append("</td><td class=\"n\">").Append(g.Count(e => SeverityExt.Parse(e.Severity) >= Severity.High))
                  .Append("</td><td>").Append(Hx(string.Join(", ", top)))
                  .Append("</td><td>").Append(Hx(g.Max(e => e.LocalTime).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
                  .Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        sb.Append("<h2>Daily timeline</h2>");
        // Only days that have events get a row; gaps between dates are not filled in.
        var byDay = all.GroupBy(e => e.LocalTime.Date).OrderBy(g => g.Key).ToList();
        if (byDay.Count == 0) sb.Append("<p class=\"muted\">None.</p>");
        else
        {
            // Segments are scaled against the busiest day's total, so one row's segments add up to
            // that day's share. For example, if max is 10, a day with 3 High and 2 Low events
            // shows 30% plus 20%.
            int max = byDay.Max(d => d.Count());
            // Events whose parsed severity is not one of these four still count in the Events
            // column but get no bar segment.
            var sevs = new[] { Severity.Critical, Severity.High, Severity.Medium, Severity.Low };
            sb.Append("<p class=\"muted\">");
            foreach (var s in sevs) sb.Append("<span style=\"display:inline-block;width:10px;height:10px;background:").Append(SevHex(s)).Append("\"></span> ").Append(Hx(RulesI18n.Severity(s))).Append(" &nbsp; ");
            sb.Append("</p><table><tr><th style=\"width:110px\">Day</th><th style=\"width:60px\">Events</th><th></th></tr>");
            foreach (var d in byDay)
            {
                sb.Append("<tr><td>").Append(d.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</td><td class=\"n\">").Append(d.Count()).Append("</td><td><div class=\"bar\">");
                foreach (var s in sevs)
                {
                    int c = d.Count(e => SeverityExt.Parse(e.Severity) == s);
                    // Zero-count severities are skipped so no empty span is emitted.
                    if (c == 0) continue;
                    sb.Append("<span title=\"").Append(Hx(RulesI18n.Severity(s))).Append(": ").Append(c).Append("\" style=\"width:")
                      .Append((100.0 * c / max).ToString("0.#", CultureInfo.InvariantCulture)).Append("%;background:").Append(SevHex(s)).Append("\"></span>");
                }
                sb.Append("</div></td></tr>");
            }
            sb.Append("</table>");
        }

        sb.Append("<h2>Most recent events (up to 200)</h2>");
        if (all.Count == 0) sb.Append("<p class=\"muted\">None.</p>");
        else
        {
            sb.Append("<table><tr><th>Source</th><th>Seq</th><th>Time</th><th>App / site</th><th>Action</th><th>Severity</th><th>Categories</th><th>Masked preview</th></tr>");
            // AsEnumerable selects LINQ's Reverse; List<T>.Reverse() would reverse the list in
            // place and return nothing. Since all is ascending, this yields the newest 200 events,
            // newest first.
            foreach (var e in all.AsEnumerable().Reverse().Take(200))
                sb.Append("<tr><td>").Append(e.IsBrowser ? "Browser" : "Desktop").Append("</td><td class=\"n\">").Append(e.IsBrowser ? "" : e.Seq.ToString(CultureInfo.InvariantCulture))
                  .Append("</td><td>").Append(Hx(e.LocalTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
                  .Append("</td><td>").Append(Hx(e.App)).Append("</td><td>").Append(Hx(e.Action))
                  .Append("</td><td>").Append(Hx(e.Severity)).Append("</td><td>")
                  .Append(Hx(string.Join(", ", e.Categories.Select(CatName))))
                  .Append("</td><td class=\"mono\">").Append(Hx(e.MaskedPreview)).Append("</td></tr>");
            sb.Append("</table>");
        }

        sb.Append("</body></html>");
        // Written without a byte-order mark; the meta charset tag declares UTF-8.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Colours are shared by the timeline legend and its bar segments. Any severity other than
    /// Critical, High or Medium, including Low, falls to the grey default.
    /// </summary>
    public static string SevHex(Severity s) => s switch
    {
        Severity.Critical => "#ef4444",
        Severity.High => "#f97316",
        Severity.Medium => "#f59e0b",
        _ => "#64748b",
    };
}
