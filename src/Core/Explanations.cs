using System.Runtime.CompilerServices;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

/// <summary>
/// IsFallback is true only for cards built from Generic.
/// </summary>
public sealed record Explanation(
    string Key, string Title, string WhatItMeans, string WhatToDo, bool IsFallback = false);

/// <summary>
/// Catalog-backed detector/category explanations with a safe fallback. Never names
/// the matched value; uses only the already-redacted preview.
/// </summary>
public static class Explanations
{
    /// <summary>
    /// The three clipboard-warning keys are not listed here. They live in WarningKeys, while
    /// Builtin holds both sets.
    /// </summary>
    public static readonly string[] CategoryKeys =
    {
        "pii", "financial", "secret", "credential", "crypto", "network", "identity", "phi",
        "confidential", "classified", "custom"
    };

    /// <summary>
    /// Case-insensitive, so lookups accept any casing of a key.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Means, string Todo)> Builtin =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["pii"] = ("Personal data (PII)",
                "This text contains details that identify a real person, such as an email address, phone number, home address, date of birth or a Social Security / National Insurance number. Once pasted into a chatbot, website or message it can be stored, logged or used to train models, and it can be combined with other data for identity theft or targeted phishing.",
                "Only share personal data when the recipient genuinely needs it. Use \"Mask & send\" to replace it with a placeholder, or remove the details before sending. Never paste someone else's personal data without their consent."),
            ["financial"] = ("Financial data",
                "This text contains payment or banking details such as a card number, IBAN, account or routing number, sort code, tax ID or salary figures. Anyone who sees these can attempt fraud, unauthorised payments or social-engineering against you or your organisation.",
                "Do not send full card or bank numbers through chat or AI tools. Mask them (the last 4 digits are usually enough to identify an account) and use your organisation's approved payment channel for anything that moves money."),
            ["secret"] = ("API keys & tokens",
                "This text contains what looks like a live API key, access token, webhook URL or private key. Anyone holding it can act as you or your service: read data, run up cloud bills or push code. Automated scanners find leaked keys within minutes.",
                "Never paste secrets into chat, tickets or AI tools. If it has already been shared, revoke / rotate the key immediately in the provider's console, then store the new one in a secrets manager or environment variable."),
            ["credential"] = ("Passwords & credentials",
                "This text contains a password, PIN, database connection string with credentials, or a URL with a username and password embedded. Shared credentials let others sign in as you, and they are often reused across other systems.",
                "Remove the password before sending. Share access through a password manager or your identity system instead. If it was already sent, change the password now and anywhere else it is reused."),
            ["crypto"] = ("Crypto keys & wallets",
                "This text contains a cryptocurrency private key, extended key (xprv) or recovery seed phrase. Whoever has it controls the wallet — funds can be drained instantly and the transfer cannot be reversed.",
                "Never type or paste a seed phrase or private key anywhere except your wallet itself. No legitimate support agent, website or AI will ever ask for it. If it may have been exposed, move the funds to a new wallet right away."),
            ["network"] = ("Network & infrastructure",
                "This text reveals internal network details such as private IP addresses or internal hostnames. On its own it is low risk, but it helps an attacker map your organisation's systems.",
                "Mask internal addresses and hostnames when asking for help outside your organisation, especially in public forums or AI tools."),
            ["identity"] = ("Government & national IDs",
                "This text contains a government-issued identifier such as a passport number, national ID, tax file number, ITIN, SIN or Aadhaar number. These are permanent, hard to change and highly valuable for identity fraud.",
                "Do not share government ID numbers over chat or AI tools. Mask them, and if one is genuinely required, use the official secure channel the requesting organisation provides."),
            ["phi"] = ("Patient health data (PHI)",
                "This text contains protected health information: medical record numbers, health-plan or NHS / Medicare numbers, diagnosis codes or clinical notes. Sharing it outside approved systems can breach patient confidentiality and laws such as HIPAA or UK GDPR.",
                "Keep patient data inside approved clinical systems. De-identify (mask names, numbers and dates) before using any other tool, and report accidental disclosure to your privacy officer."),
            ["confidential"] = ("Contracts & confidential",
                "This text is marked confidential, legally privileged, or looks like contract wording or material non-public information. Disclosing it may break an NDA, waive legal privilege or breach securities rules.",
                "Check that the destination is approved for confidential material. Remove or summarise the sensitive parts, and ask your legal or compliance team if unsure."),
            ["classified"] = ("Classified & export-controlled",
                "This text carries a government or defence security marking (TOP SECRET, SECRET//NOFORN, CUI, NATO, OFFICIAL-SENSITIVE), is marked export-controlled (ITAR / EAR), or contains military grid coordinates. Such material is only allowed on approved, accredited systems.",
                "Do not send it to public AI tools or chat apps. Remove it, and report any accidental disclosure to your security officer straight away."),
            ["custom"] = ("Custom rules",
                "This text matched a rule your organisation added for its own sensitive data, such as project code names, customer IDs or internal reference numbers.",
                "Treat it as your organisation asks: mask it, or keep it within approved tools. Your IT or security team can explain what the rule protects."),
            ["malicious_command"] = ("Malicious command (paste-and-run / ClickFix)",
                "Your clipboard holds a command that downloads or runs code, e.g. a PowerShell, mshta or curl one-liner. Fake \"verify you are human\", CAPTCHA or \"fix this error\" pages copy such commands silently and then ask you to paste them into Run (Win+R) or a terminal. Running it can install malware or steal your passwords.",
                "Do not paste it into Run, PowerShell, Command Prompt or a terminal. Clear the clipboard, close the page that asked you to do this, and if you already ran it, disconnect from the network and contact your IT / security team."),
            ["risky_url"] = ("Risky or look-alike link (typosquat)",
                "Your clipboard holds a link whose address is suspicious: it imitates a well-known site with a slightly misspelled name (typosquat), uses punycode look-alike characters, a raw IP address, a URL shortener that hides the destination, or a high-risk top-level domain. These are common in phishing.",
                "Do not open it or enter any login or payment details there. Type the site's address yourself or use a bookmark. If it came in an email or message, report it as phishing."),
            ["bec"] = ("Payment-fraud wording (BEC)",
                "This text uses wording typical of business-email-compromise (BEC) fraud: urgent wire requests, \"updated bank details\" for an invoice, or secrecy and pressure to pay quickly. Criminals impersonate suppliers or executives to redirect payments.",
                "Do not pay or change bank details based on the message. Verify the request by phone using a number you already know — never one given in the message — and follow your organisation's payment-approval process."),
        };

    /// <summary>
    /// These are detector ids, not explanation keys. KeyForDetector maps each one to its card key.
    /// </summary>
    public const string ClipMaliciousId = "clipboard_malicious_command";
    public const string ClipUrlId = "clipboard_suspicious_url";
    public const string ClipBecId = "bec_payment_fraud";

    public static Explanation Generic => new(
        "generic", "Sensitive data",
        "BravoVel found text that matches one of its sensitive-data rules.",
        "Check what is highlighted and remove or mask it before sharing.", IsFallback: true);

    public static Explanation For(string key)
    {
        // The lookup is case-insensitive, but the returned Key and the localization ids use the
        // lower-cased key, so "PII" yields Key "pii".
        if (!string.IsNullOrWhiteSpace(key) && Builtin.TryGetValue(key, out var t))
        {
            // i18n-snippet-ok: keys are built as "explain.<known key>.title/.what/.todo".
            var k = key.ToLowerInvariant();
            // Localized text wins. The built-in English is used only when Loc.TryT returns null
            // for that id.
            return new Explanation(k,
                Loc.TryT("explain." + k + ".title") ?? t.Title,
                Loc.TryT("explain." + k + ".what") ?? t.Means,
                Loc.TryT("explain." + k + ".todo") ?? t.Todo);
        }
        // Generic builds a new instance on each read, so `with` below changes nothing shared.
        var g = Generic;
        // Unknown keys keep the caller's key and a localized category title over the generic
        // texts. A null or blank key returns the plain Generic with key "generic".
        return string.IsNullOrWhiteSpace(key) ? g : g with { Key = key, Title = Loc.Category(key) };
    }

    // Friendly explanation keyed by a category that has no rule id of its own.
    public static Explanation ForCategory(string category) => For(category);

    // Explanation key for a clipboard warning kind.
    public static string WarningKey(ClipThreatKind kind) => kind switch
    {
        ClipThreatKind.MaliciousCommand => "malicious_command",
        ClipThreatKind.BecFraud => "bec",
        ClipThreatKind.SuspiciousUrl => "risky_url",
        _ => "generic"
    };

    // Explanation for a clipboard warning kind.
    public static Explanation ForWarning(ClipThreatKind kind) => For(WarningKey(kind));

    // The category key an explanation belongs to, given a detector id. Pseudo-detectors (the clipboard
    // warnings above) map straight onto their category; real detectors defer to the caller's category.
    public static string KeyForDetector(string detectorId, string category)
    {
        // detectorId must not be null, because calling Equals on it would throw. The id tests run
        // before category so that these pseudo-detectors always reach their warning card.
        if (detectorId.Equals(ClipMaliciousId, StringComparison.OrdinalIgnoreCase)) return "malicious_command";
        if (detectorId.Equals(ClipUrlId, StringComparison.OrdinalIgnoreCase)) return "risky_url";
        // BEC wording is also carried by the `invoice_bank_change` rule; it maps to the BEC guidance,
        // not a generic "Sensitive data" card.
        if (detectorId.Equals(ClipBecId, StringComparison.OrdinalIgnoreCase)
            || detectorId.Equals("invoice_bank_change", StringComparison.OrdinalIgnoreCase)) return "bec";
        // A null or blank category becomes "generic", which For resolves to the fallback card.
        return !string.IsNullOrWhiteSpace(category) ? category : "generic";
    }

    // Explanation(s) for a history event, de-duplicated by key. Clipboard events with a dedicated threat
    // (malicious command / risky link / BEC) are explained only by that — not cross-contaminated with e.g. regex pii.
    public static List<Explanation> ForEvent(HistoryEvent e, RuleSet rules)
    {
        var keys = new List<string>();
        // Keeps the first spelling and insertion order. Duplicates differing only in case are
        // ignored.
        void add(string k)
        {
            if (!keys.Contains(k, StringComparer.OrdinalIgnoreCase)) keys.Add(k);
        }

        foreach (var d in e.DetectorIds)
        {
            // Only the three clipboard-warning keys are taken from detectors here. Every other
            // detector reaches the list through e.Categories below, so a non-clipboard event with
            // "invoice_bank_change" and category "financial" gives ["bec", "financial"].
            var k = KeyForDetector(d, CategoryOf(d, rules));
            if (k is "malicious_command" or "risky_url" or "bec") add(k);
        }
        foreach (var c in e.Categories)
            if (!(e.App == "clipboard" && keys.Count > 0)) add(c);

        // An event with no detectors or categories still gets one card.
        if (keys.Count == 0) add("generic");
        // Each key goes through For, so an unrecognised category still gets a generic card titled
        // by Loc.Category.
        return keys.Select(For).ToList();
    }

    // Human name for a detector: user rule name, else a friendly clipboard/label name, else the id.
    // Pseudo-detectors that have no rule behind them, surfaced by clipboard MIP-label / app-guard events.
    private static readonly Dictionary<string, string> PseudoDetectorNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ClipMaliciousId] = "Clipboard: paste-and-run command",
            [ClipUrlId] = "Clipboard: risky link",
            [ClipBecId] = "Clipboard: payment-fraud wording",
            ["mip_label"] = "Microsoft sensitivity label",
            ["print_app_blocked"] = "Printing from a blocked app",
        };

    /// <summary>
    /// Only these two pseudo-detectors have a category. The clipboard ids have none, so CategoryOf
    /// returns null for them and KeyForDetector maps them by id instead.
    /// </summary>
    private static readonly Dictionary<string, string> PseudoCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["mip_label"] = "confidential",
            ["print_app_blocked"] = "confidential",
        };

    public static string DetectorName(string detectorId, RuleSet rules)
    {
        // A non-blank rule name wins. A rule with a blank name falls back to the pseudo names and
        // then to the raw id.
        var d = rules.Detectors.FirstOrDefault(x => x.Id.Equals(detectorId, StringComparison.OrdinalIgnoreCase));
        var name = d != null && !string.IsNullOrWhiteSpace(d.Name) ? d.Name
            : PseudoDetectorNames.TryGetValue(detectorId, out var p) ? p : detectorId;
        // Passes the rule's own id spelling when the rule exists, otherwise the id as given.
        return RulesI18n.DetectorName(d?.Id ?? detectorId, name);
    }

    // Catalog category a detector falls under, covering pseudo-detectors (MIP / print) with no rule
    // behind them.
    public static string? CategoryOf(string detectorId, RuleSet rules)
        => rules.Detectors.FirstOrDefault(x => x.Id.Equals(detectorId, StringComparison.OrdinalIgnoreCase))?.Category
           ?? (PseudoCategories.TryGetValue(detectorId, out var c) ? c : null);

    // Explanation keys of the clipboard warnings.
    public static readonly string[] WarningKeys = { "malicious_command", "risky_url", "bec" };

    // Counts for the history popout: count the detectors listed in MaskedPreview ("id: ...") per category;
    // if absent (clipboard or pre-counts events), fall back to counting the detectors that ran in each
    // category rather than a bare "1".
    public static List<(string Category, int Count)> CategoryCounts(HistoryEvent e, RuleSet rules)
    {
        var byCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The preview is read as ", "-separated parts of the form "id: masked". Only the text
        // before the first colon is used as a detector id, and ids with no known category are not
        // counted. For example, "a: x, b: y, c: z" with a and b in "pii" gives pii = 2.
        foreach (var part in (e.MaskedPreview ?? "").Split(", "))
        {
            var c = part.IndexOf(':');
            // Skips parts with no colon, or with a colon in first position, because they carry no
            // detector id.
            if (c <= 0) continue;
            var cat = CategoryOf(part[..c].Trim(), rules);
            if (cat != null) byCat[cat] = byCat.GetValueOrDefault(cat) + 1;
        }

        var result = new List<(string, int)>();
        // Only categories listed on the event are reported, once each and in event order. Preview
        // counts for any other category are dropped.
        foreach (var cat in e.Categories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var n = byCat.GetValueOrDefault(cat);
            // Fallback when the preview names nothing in this category. It counts the detectors
            // that ran in it, with a minimum of 1. Two "secret" detectors give 2, and none gives
            // 1.
            if (n == 0) n = Math.Max(1, e.DetectorIds.Count(d =>
                string.Equals(CategoryOf(d, rules), cat, StringComparison.OrdinalIgnoreCase)));
            result.Add((cat, n));
        }
        return result;
    }

    // A plain-English description of a detector, using only its own metadata. This deliberately
    // reads nothing of the user's and never involves the matched value itself.
    public static string DescribeDetector(string detectorId, RuleSet rules)
    {
        var d = rules.Detectors.FirstOrDefault(x => x.Id.Equals(detectorId, StringComparison.OrdinalIgnoreCase));
        // An unknown detector has no metadata to describe, so it returns the display name followed
        // by the id in parentheses.
        if (d == null) return DetectorName(detectorId, rules) + " (" + detectorId + ")";

        var bits = new List<string>
        {
            "Looks for: " + d.Name, "rule id " + d.Id,
            "pack " + Loc.Pack(d.PackOrDefault,
                rules.Packs.TryGetValue(d.PackOrDefault, out var p) ? p.Label : null),
            "default severity " + d.Severity.Parse().Label()
        };
        // Validator and context parts are added only when the rule defines them.
        if (!string.IsNullOrWhiteSpace(d.Validator)) bits.Add("checked with the " + d.Validator + " validator");
        if (d.Context != null) bits.Add("severity lowered when no supporting context words are nearby");
        // Any mask value other than "partial", in any case, is described as full masking.
        bits.Add(d.Mask.Equals("partial", StringComparison.OrdinalIgnoreCase) ? "masked partially" : "masked fully");
        return string.Join(" · ", bits);
    }

    // Human label for an audit action; "edit" disambiguates masked-for-editing vs masked-and-sent.
    public static string ActionLabel(string action, string method)
        => action == "masked" && method == "edit" ? "Masked and put back for editing (not sent yet)" : ActionLabel(action);

    /// <summary>
    /// An unrecognised action is shown as its raw string.
    /// </summary>
    public static string ActionLabel(string action) => action switch
    {
        "masked" => "Masked, then sent",
        "cancelled" => "Cancelled — you went back to edit",
        "overridden" => "Sent anyway (unmasked)",
        "blocked-clipboard" => "Clipboard cleared",
        "dismissed-clipboard" => "Warning dismissed",
        "removed" => "File removed before pasting",
        "usb-monitored" => "Copied to a removable drive (logged)",
        "usb-warned" => "Copied to a removable drive (warned)",
        "usb-blocked" => "Removed from the removable drive",
        // Printing (print-spooler protection): what BravoVel did with each print job.
        "print-monitored" => "Printed (logged)",
        "print-warned" => "Printed (warned)",
        "print-blocked" => "Print job cancelled",
        _ => action
    };
}

// Decides whether the family-mode input hook may act on the focused app. The decision uses app state
// only (the family toggle, the focused/foreground processes and the browser heartbeats); it never
// reads the clipboard.
public static class FamilyScope
{
    /// <summary>Known terminal/shell apps by executable basename (case-insensitive).</summary>
    public static readonly string[] Consoles =
    {
        "WindowsTerminal", "OpenConsole", "conhost", "cmd",
        "powershell", "pwsh", "wsl", "wslhost",
        "mintty", "alacritty", "wezterm-gui", "putty", "kitty",
    };

    /// <summary>
    /// True when the executable name is a known terminal/shell app, case-insensitively after
    /// normalization. A null/empty name is false.
    /// </summary>
    public static bool IsConsole(string? p)
    {
        // Returns before Normalize is called, so a null or empty name never reaches it.
        if (string.IsNullOrEmpty(p)) return false;
        var normalized = BravoVel.Desktop.Services.MonitorPolicy.Normalize(p);
        // The normalized name must match a list entry exactly, ignoring case.
        return Consoles.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The normalized browser name of any of <paramref name="processes"/> that has at least one
    /// currently-linked heartbeat, where every such heartbeat reports its filter enabled; otherwise null.
    /// </summary>
    public static string? CoveredBrowser(
        IReadOnlyList<BravoVel.Desktop.Services.HeartbeatEntry> entries,
        IEnumerable<string?> processes,
        DateTimeOffset now)
    {
        // Non-browser processes normalize to null and are dropped. Distinct stops the foreground
        // process, which is prepended by Decide, from being checked twice. The first qualifying
        // browser in process order wins.
        foreach (var p in processes.Select(BravoVel.Desktop.Services.Heartbeat.NormalizeBrowser)
                 .Where(b => b != null).Distinct())
        {
            // Only heartbeats still linked at `now` count, and e.At is read as Unix milliseconds.
            // One disabled live heartbeat disqualifies the browser even if another live one is
            // enabled.
            var lives = entries.Where(e => e.Browser == p
                && BravoVel.Desktop.Services.Heartbeat.IsLinked(
                    System.DateTimeOffset.FromUnixTimeMilliseconds(e.At), now)).ToList();
            // Every (possibly several) heartbeat for this browser filters, and there is at least one.
            if (lives.Count > 0 && lives.All(e => e.Enabled)) return p;
        }
        return null;
    }

    /// <summary>
    /// Decides whether family input acts on the target. Off when the toggle is off, NoApp when no
    /// foreground/focused app is known, Self for our own app, Password for a password field, Console
    /// for a terminal, BrowserCovered when a linked, enabled browser heartbeat already covers the app;
    /// otherwise Apply.
    /// </summary>
    public static FamilyInput Decide(
        bool familyOn,
        BravoVel.Desktop.Services.MonitorContext ctx,
        bool password,
        IReadOnlyList<BravoVel.Desktop.Services.HeartbeatEntry> heartbeats,
        DateTimeOffset now)
    {
        // The toggle is checked first, so Off takes precedence over every other outcome.
        if (!familyOn) return FamilyInput.Off;
        // NoApp only when both are null. A known foreground or focused process alone is enough to
        // continue.
        if (ctx.ForegroundProcess == null && ctx.FocusProcess == null) return FamilyInput.NoApp;
        // Self also checks RootOwnerProcess, which plays no part in the NoApp test. It runs before
        // the password check, so a password box in our own window reports Self.
        if (BravoVel.Desktop.Services.MonitorPolicy.IsSelf(ctx.ForegroundProcess)
            || BravoVel.Desktop.Services.MonitorPolicy.IsSelf(ctx.FocusProcess)
            || BravoVel.Desktop.Services.MonitorPolicy.IsSelf(ctx.RootOwnerProcess))
            return FamilyInput.Self;
        // A password field ends the decision before the console and browser checks.
        if (password) return FamilyInput.Password;
        // A shell (terminal) is never acted on — wins even if a browser heartbeat looks live.
        if (IsConsole(ctx.FocusProcess) || IsConsole(ctx.ForegroundProcess)) return FamilyInput.Console;
        // A browser already covered by a live, enabled heartbeat is left to it.
        if (CoveredBrowser(heartbeats,
            Enumerable.Prepend(BravoVel.Desktop.Services.MonitorPolicy.Candidates(ctx), ctx.ForegroundProcess),
            now) != null)
            return FamilyInput.BrowserCovered;
        // Reached only when no earlier rule matched.
        return FamilyInput.Apply;
    }

    /// <summary>
    /// Whether Enter is held back: only in the <c>Apply</c> scope, when the box is blocked, was typed
    /// in since the last check, belongs to an AI app, or is unreadable in a Chromium browser.
    /// </summary>
    public static bool HoldEnter(
        FamilyInput scope,
        bool blockedHere,
        bool typedSinceCheck,
        bool unreadableHere,
        bool aiApp,
        bool chromium)
        => scope == FamilyInput.Apply
           && (blockedHere || typedSinceCheck || aiApp || (unreadableHere && chromium));
}
