namespace BravoVel.Desktop.Services;

/// <summary>
/// Everything we know about what the user is typing into at the moment, gathered from
/// several sources: the foreground process, the root owner of the window, the process
/// that holds keyboard focus, and the chain of hosting processes. A single source alone
/// is not enough for WebView2 apps (the New Outlook host is <c>olk</c>, never
/// <c>OUTLOOK</c>).
/// </summary>
public sealed record MonitorContext(
    string? ForegroundProcess,
    string? RootOwnerProcess,
    string? FocusProcess,
    IReadOnlyList<string> HostChain,
    string? FocusClass = null)
{
    /// <summary>
    /// The app the user actually believes they are in. The first chain entry that is not a
    /// bare WebView host wins. Falls back to the owner, then the foreground process, skipping
    /// WebView hosts, and finally to the foreground process itself.
    /// </summary>
    public string? EffectiveApp =>
        HostChain.FirstOrDefault(h => !MonitorPolicy.IsWebViewHost(h))
        ?? (MonitorPolicy.IsWebViewHost(RootOwnerProcess) ? null : RootOwnerProcess)
        ?? (MonitorPolicy.IsWebViewHost(ForegroundProcess) ? null : ForegroundProcess)
        ?? ForegroundProcess;

    /// <summary>
    /// With no processes at all, Candidates is empty, so Decide returns None for this context.
    /// </summary>
    public static readonly MonitorContext Empty = new(null, null, null, Array.Empty<string>());
}

/// <summary>How a window became the subject of protection.</summary>
public enum MonitorMatch
{
    None,
    /// <summary>Named in the monitored set (directly or via its owner chain).</summary>
    Listed,
    /// <summary>Protect-every-app fallback: heuristic, protect-but-don't-be-smart.</summary>
    EveryApp,
    /// <summary>A browser window whose Enter mode is decided by its title.</summary>
    BrowserFallback,
}

/// <summary>
/// How Enter behaves in the protected window. A chat composer sends on Enter; a document
/// (Word, Outlook's mail editor, the Notes pane) inserts a newline.
/// </summary>
public enum EnterMode
{
    Chat,
    Document,
}

/// <summary>
/// Pure policy for what counts as "one of mine" — no Win32, no UI, so it can be under test.
/// Process names are compared exactly after normalization (trimmed, without ".exe",
/// case-insensitive).
/// </summary>
public static class MonitorPolicy
{
    /// <summary>
    /// The version of the bundled defaults. A saved settings value below it receives the
    /// default monitored apps it is missing during the one-time migration.
    /// </summary>
    public const int DefaultsVersion = 2;

    /// <summary>
    /// Null becomes an empty string, so callers never need their own null check; "Code.exe " and
    /// "code" compare equal.
    /// </summary>
    public static string Normalize(string? p) =>
        (p ?? "").Trim().Replace(".exe", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>WebView2 host process names by exact normalized value.</summary>
    public static readonly string[] WebViewHosts = { "msedgewebview2" };

    /// <summary>Self-process names by exact normalized value.</summary>
    public static readonly string[] Self = { "BravoVel", "BravoVel.Desktop" };

    /// <summary>
    /// Apps whose Enter inserts a newline. A chat composer sends; these are treated as
    /// documents.
    /// </summary>
    public static readonly string[] DefaultDocumentApps = { "WINWORD", "EXCEL", "POWERPNT", "OUTLOOK", "olk", "ONENOTE", "notepad", "Notion", "Obsidian" };

    /// <summary>
    /// Apps whose whole UI is a WebView. A focus in a WebView host does not demote these
    /// from Document mode.
    /// </summary>
    public static readonly string[] WholeUiWebViewApps = { "olk" };

    /// <summary>
    /// Title words that mean "the focused page is an AI assistant's composer", not a
    /// document — desktop apps and the page titles of in-browser ones.
    /// </summary>
    public static readonly string[] AiChatTitleWords =
    {
        "ChatGPT", "Claude", "Gemini", "Copilot", "Perplexity", "DeepSeek", "Mistral",
        "Le Chat", "Grok", "Poe", "HuggingChat", "Meta AI", "Character.AI", "Pi.ai",
        "You.com", "Phind", "NotebookLM", "AI Studio", "Qwen", "Kimi",
    };

    /// <summary>
    /// The window classes a document app uses for its editing surface. A focus in any other
    /// window class of these apps is treated as a side pane.
    /// </summary>
    public static readonly Dictionary<string, string[]> OfficeCanvasClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WINWORD"] = new[] { "_WwG", "_WwF", "_WwB" },
        ["OUTLOOK"] = new[] { "_WwG", "_WwF", "_WwB", "RichEdit20WPT", "RICHEDIT60W", "SUPERGRID", "OutlookGrid" },
        ["POWERPNT"] = new[] { "mdiClass", "paneClassDC" },
        ["EXCEL"] = new[] { "EXCEL7", "EXCEL6", "EXCEL<", "EXCEL;", "EXCEL:", "EXCELE" },
    };

    /// <summary>The apps added to the monitored set by the defaults migration.</summary>
    public static readonly string[] DefaultMonitoredApps =
    {
        "claude", "ChatGPT", "Perplexity", "Copilot", "M365Copilot", "Code", "Cursor", "Windsurf",
        "WINWORD", "OUTLOOK", "olk", "EXCEL", "POWERPNT", "ONENOTE", "ms-teams", "Teams",
        "WhatsApp", "WhatsApp.Root", "Signal", "Telegram", "slack", "Discord", "Zoom", "Skype",
        "Messenger", "Notion", "Obsidian", "notepad",
    };

    /// <summary>Apps never protected by the protect-every-app fallback unless the user edits the list.</summary>
    public static readonly string[] DefaultExclusions =
    {
        "WindowsTerminal", "wt", "cmd", "powershell", "pwsh", "conhost", "OpenConsole", "devenv",
        "rider64", "idea64", "mstsc", "vmconnect", "KeePass", "KeePassXC", "1Password", "Bitwarden",
    };

    public static bool IsWebViewHost(string? p) =>
        !string.IsNullOrEmpty(p) && WebViewHosts.Contains(Normalize(p), StringComparer.OrdinalIgnoreCase);

    public static bool IsSelf(string? p) =>
        !string.IsNullOrEmpty(p) && Self.Contains(Normalize(p), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both sides are normalized, so list entries may be stored with or without ".exe".
    /// </summary>
    private static bool InList(string? p, IEnumerable<string> list)
    {
        var n = Normalize(p);
        // A blank name never matches, not even a blank entry in the list.
        return n.Length > 0 && list.Any(a => Normalize(a).Equals(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every distinct, normalized process name of the context that is not a WebView host.
    /// </summary>
    public static List<string> Candidates(MonitorContext c)
    {
        // Nulls are allowed here and dropped by the filter below, along with WebView hosts.
        var all = new List<string?> { c.ForegroundProcess, c.RootOwnerProcess, c.FocusProcess };
        all.AddRange(c.HostChain);
        return all
            .Where(p => !string.IsNullOrWhiteSpace(p) && !IsWebViewHost(p))
            .Select(p => Normalize(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Whether the context is protected: listed when any candidate is in the monitored set,
    /// every-app when the fallback is on and no candidate is us or excluded. Our own windows
    /// are never protected.
    /// </summary>
    public static MonitorMatch Decide(
        MonitorContext c, IEnumerable<string> monitored, bool protectEveryApp, IEnumerable<string> exclusions)
    {
        var candidates = Candidates(c);
        // Covers an empty context and one made only of WebView hosts, such as a bare
        // "msedgewebview2" foreground.
        if (candidates.Count == 0) return MonitorMatch.None;
        // This runs before the listed check, so our own foreground or owner window is never
        // protected, even if the user lists it.
        if (IsSelf(c.ForegroundProcess) || IsSelf(c.RootOwnerProcess)) return MonitorMatch.None;

        // Materialized once because InList walks the list again for every candidate.
        var mon = monitored.ToList();
        // Any one candidate is enough: a listed host in the chain protects a window whose
        // foreground is unlisted.
        if (candidates.Any(p => InList(p, mon))) return MonitorMatch.Listed;

        // A single excluded or self candidate anywhere in the context blocks the fallback for the
        // whole window.
        if (protectEveryApp && !candidates.Any(p => IsSelf(p) || InList(p, exclusions)))
        {
            return MonitorMatch.EveryApp;
        }
        return MonitorMatch.None;
    }

    /// <summary>
    /// Whether a window title names a known AI assistant (case-insensitive substring match).
    /// </summary>
    public static bool LooksLikeAiChat(string? title) =>
        !string.IsNullOrWhiteSpace(title)
        && AiChatTitleWords.Any(w => title.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the focus is inside a known Office app but not on one of its editing
    /// canvas classes. False when the focus class is unknown or the app has no canvas list.
    /// </summary>
    public static bool IsOfficeSidePane(string? app, string? focusClass) =>
        !string.IsNullOrEmpty(focusClass)
        && OfficeCanvasClasses.TryGetValue(Normalize(app), out var canvases)
        && !canvases.Contains(focusClass, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Document mode for the document apps and for the protect-every-app fallback; chat
    /// mode otherwise.
    /// </summary>
    public static EnterMode DefaultEnterMode(string? app, MonitorMatch match) =>
        DefaultDocumentApps.Contains(Normalize(app), StringComparer.OrdinalIgnoreCase) || match == MonitorMatch.EveryApp
            ? EnterMode.Document
            : EnterMode.Chat;

    /// <param name="title">
    /// The foreground window's title, consulted only for a browser fallback match: a title
    /// naming an AI assistant means chat mode, anything else document mode.
    /// </param>
    public static EnterMode EnterModeFor(
        MonitorContext c, MonitorMatch match, IReadOnlyDictionary<string, string>? overrides = null, string? title = null)
    {
        // The title alone decides here; user overrides and the focus checks below are never
        // consulted for a browser match.
        if (match == MonitorMatch.BrowserFallback)
        {
            return LooksLikeAiChat(title) ? EnterMode.Chat : EnterMode.Document;
        }

        // Normalized once, so the override keys and the lists below are compared against the same
        // form.
        var app = Normalize(c.EffectiveApp);
        var mode = DefaultEnterMode(app, match);
        // An explicit user choice for the app replaces the default.
        if (overrides != null)
        {
            // Every matching key is applied, so when two keys normalize to the same app, the last
            // one enumerated wins.
            foreach (var kv in overrides)
            {
                if (Normalize(kv.Key).Equals(app, StringComparison.OrdinalIgnoreCase))
                {
                    // Any value other than "document", in any case, means chat.
                    mode = string.Equals(kv.Value, "document", StringComparison.OrdinalIgnoreCase) ? EnterMode.Document : EnterMode.Chat;
                }
            }
        }

        // A focus in a WebView host embedded in an app that is not itself a WebView host
        // (and not a whole-UI WebView app) is treated as a chat composer.
        bool floatingHost = IsWebViewHost(c.FocusProcess)
            && !IsWebViewHost(app)
            && !WholeUiWebViewApps.Contains(app, StringComparer.OrdinalIgnoreCase);
        // The every-app fallback stays in Document mode; so does a Document override, unless the
        // focus is in a floating host.
        if (mode == EnterMode.Document && floatingHost && match != MonitorMatch.EveryApp)
        {
            mode = EnterMode.Chat;
        }

        // A focus in an Office side pane rather than the editing canvas is a chat composer.
        if (mode == EnterMode.Document && match != MonitorMatch.EveryApp
            && IsOfficeSidePane(app, c.FocusClass))
        {
            // A Document override can also be turned to Chat here; only a Chat mode is never
            // changed by these checks.
            mode = EnterMode.Chat;
        }

        return mode;
    }

    /// <summary>
    /// One-time migration of saved settings to the current defaults: adds the default
    /// monitored apps the user does not have yet, fills an empty exclusion list with the
    /// default exclusions, and records the defaults version. Returns the apps that were added.
    /// </summary>
    public static List<string> MigrateDefaults(AppSettings s)
    {
        var added = new List<string>();
        // A missing version counts as 0, so settings saved before versioning always migrate.
        if (s.MonitoredAppsDefaultsVersion.GetValueOrDefault() >= DefaultsVersion) return added;

        foreach (var app in DefaultMonitoredApps)
        {
            // Saved entries are normalized, so an existing "WINWORD.exe" keeps the default
            // "WINWORD" from being added twice.
            if (!s.MonitoredApps.Any(x => Normalize(x).Equals(app, StringComparison.OrdinalIgnoreCase)))
            {
                s.MonitoredApps.Add(app);
                added.Add(app);
            }
        }
        // Only an empty list is filled; a list with any entries is left exactly as the user has
        // it.
        if (s.ProtectEveryAppExclusions.Count == 0)
        {
            s.ProtectEveryAppExclusions.AddRange(DefaultExclusions);
        }
        // Recorded last, so a second call returns an empty list and changes nothing.
        s.MonitoredAppsDefaultsVersion = DefaultsVersion;
        return added;
    }
}
