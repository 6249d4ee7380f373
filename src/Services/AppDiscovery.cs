using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Desktop apps we directly recognise. An app is
/// LIVE when its process is running OR an install fingerprint exists on disk /
/// a registered MSIX package is present — so apps can be marked [LIVE] before ever
/// launching.
/// </summary>
public static class AppDiscovery
{
    /// <summary>
    /// Any of the three arrays may be empty and then adds no evidence. An app with all three empty
    /// is found only while its process runs.
    /// </summary>
    public sealed record KnownApp(
        string Process,            // friendly process name (no .exe), as MonitorPolicy matches it
        string Name,               // display name
        string Kind,               // ai | chat | office
        string[] Paths,            // install-path fingerprints (%ENV% expanded)
        string[] Packages,         // MSIX package-folder prefixes
        string[] ExeNames);        // exe names to probe via the App Paths registry key

    /// <summary>
    /// Process must equal what MonitorPolicy.Normalize yields for the running process (case is
    /// ignored), or the app is found only through disk, package or registry evidence. Package
    /// entries are case-insensitive prefixes of package folder names. Ending a prefix at the
    /// underscore keeps a longer name with the same start from matching. ExeNames are exact file
    /// names including ".exe".
    /// </summary>
    public static readonly KnownApp[] Catalog = new[]
    {
        // ── AI / LLM assistants ──
        new KnownApp("claude", "Claude", "ai",
            new[] { @"%LOCALAPPDATA%\AnthropicClaude\claude.exe", @"%LOCALAPPDATA%\Programs\Claude\Claude.exe" },
            new[] { "Claude_", "AnthropicPBC.Claude_" }, new[] { "claude.exe" }),
        new KnownApp("ChatGPT", "ChatGPT", "ai",
            new[] { @"%LOCALAPPDATA%\Programs\ChatGPT\ChatGPT.exe" }, new[] { "OpenAI.ChatGPT-Desktop_" }, new[] { "ChatGPT.exe" }),
        new KnownApp("Copilot", "Microsoft Copilot", "ai",
            System.Array.Empty<string>(), new[] { "Microsoft.Copilot_" }, new[] { "Copilot.exe" }),
        new KnownApp("M365Copilot", "Microsoft 365 Copilot", "ai",
            System.Array.Empty<string>(), new[] { "Microsoft.MicrosoftOfficeHub_" }, System.Array.Empty<string>()),
        new KnownApp("Perplexity", "Perplexity", "ai",
            new[] { @"%LOCALAPPDATA%\Programs\Perplexity\Perplexity.exe" },
            new[] { "AI.Perplexity.Perplexity_", "Perplexity_" }, new[] { "Perplexity.exe" }),

        // ── Code assistants ──
        new KnownApp("Code", "Visual Studio Code", "ai",
            new[] { @"%LOCALAPPDATA%\Programs\Microsoft VS Code\Code.exe", @"%PROGRAMFILES%\Microsoft VS Code\Code.exe" },
            System.Array.Empty<string>(), new[] { "Code.exe" }),
        new KnownApp("Cursor", "Cursor", "ai",
            new[] { @"%LOCALAPPDATA%\Programs\cursor\Cursor.exe", @"%LOCALAPPDATA%\Programs\Cursor\Cursor.exe" },
            System.Array.Empty<string>(), new[] { "Cursor.exe" }),
        new KnownApp("Windsurf", "Windsurf", "ai",
            new[] { @"%LOCALAPPDATA%\Programs\Windsurf\Windsurf.exe" }, System.Array.Empty<string>(), new[] { "Windsurf.exe" }),

        // ── Chat / messaging ──
        new KnownApp("ms-teams", "Microsoft Teams", "chat",
            new[] { @"%LOCALAPPDATA%\Microsoft\Teams\current\Teams.exe" }, new[] { "MSTeams_" }, new[] { "ms-teams.exe" }),

        // ── Microsoft Office (classic Win32 shell) ──
        new KnownApp("OUTLOOK", "Outlook (classic)", "office",
            new[] { @"%PROGRAMFILES%\Microsoft Office\root\Office16\OUTLOOK.EXE", @"%PROGRAMFILES(X86)%\Microsoft Office\root\Office16\OUTLOOK.EXE" },
            System.Array.Empty<string>(), new[] { "OUTLOOK.EXE" }),
        // New Outlook is the UWP package, not Win32 — by its process (olk.exe) and package folder.
        new KnownApp("olk", "Outlook (new)", "office",
            System.Array.Empty<string>(), new[] { "Microsoft.OutlookForWindows_" }, new[] { "olk.exe" }),
        new KnownApp("WINWORD", "Word", "office",
            new[] { @"%PROGRAMFILES%\Microsoft Office\root\Office16\WINWORD.EXE", @"%PROGRAMFILES(X86)%\Microsoft Office\root\Office16\WINWORD.EXE" },
            System.Array.Empty<string>(), new[] { "WINWORD.EXE" }),
        new KnownApp("EXCEL", "Excel", "office",
            new[] { @"%PROGRAMFILES%\Microsoft Office\root\Office16\EXCEL.EXE", @"%PROGRAMFILES(X86)%\Microsoft Office\root\Office16\EXCEL.EXE" },
            System.Array.Empty<string>(), new[] { "EXCEL.EXE" }),
        new KnownApp("POWERPNT", "PowerPoint", "office",
            new[] { @"%PROGRAMFILES%\Microsoft Office\root\Office16\POWERPNT.EXE", @"%PROGRAMFILES(X86)%\Microsoft Office\root\Office16\POWERPNT.EXE" },
            System.Array.Empty<string>(), new[] { "POWERPNT.EXE" }),

        // ── More chat / messaging ──
        new KnownApp("slack", "Slack", "chat",
            new[] { @"%LOCALAPPDATA%\slack\slack.exe" }, new[] { "91750D7E.Slack_" }, new[] { "slack.exe" }),
        new KnownApp("Discord", "Discord", "chat",
            new[] { @"%LOCALAPPDATA%\Discord\Update.exe" }, System.Array.Empty<string>(), System.Array.Empty<string>()),
        new KnownApp("Zoom", "Zoom", "chat",
            new[] { @"%APPDATA%\Zoom\bin\Zoom.exe", @"%PROGRAMFILES%\Zoom\bin\Zoom.exe" }, System.Array.Empty<string>(), new[] { "Zoom.exe" }),
        new KnownApp("WhatsApp", "WhatsApp", "chat",
            System.Array.Empty<string>(), new[] { "5319275A.WhatsAppDesktop_" }, System.Array.Empty<string>()),
        new KnownApp("Telegram", "Telegram", "chat",
            new[] { @"%APPDATA%\Telegram Desktop\Telegram.exe" }, new[] { "TelegramMessengerLLP.TelegramDesktop_" }, new[] { "Telegram.exe" }),
        new KnownApp("Signal", "Signal", "chat",
            new[] { @"%LOCALAPPDATA%\Programs\signal-desktop\Signal.exe" }, System.Array.Empty<string>(), System.Array.Empty<string>()),
        new KnownApp("Notion", "Notion", "chat",
            new[] { @"%LOCALAPPDATA%\Programs\Notion\Notion.exe" }, System.Array.Empty<string>(), new[] { "Notion.exe" }),
        new KnownApp("Obsidian", "Obsidian", "chat",
            new[] { @"%LOCALAPPDATA%\Programs\Obsidian\Obsidian.exe", @"%LOCALAPPDATA%\Obsidian\Obsidian.exe" },
            System.Array.Empty<string>(), new[] { "Obsidian.exe" }),
    };

    /// <summary>Pure core (unit-testable). An app is LIVE when its process is running,
    /// OR its install path exists, OR its MSIX package is installed, OR an App Paths exe resolves.
    /// exe NAMES are never resolved from PATH (a bare exe name like "claude" is ambiguous with
    /// unrelated tools) — only explicit app/package evidence counts.</summary>
    public static List<KnownApp> Detect(Func<string, bool> fileExists, Func<string, bool> packageExists,
                                        Func<string, bool> appPathExists, IEnumerable<string> running)
    {
        // Running names are normalised the same way as Process before lookup. The set ignores
        // case, so "outlook" matches "OUTLOOK", and duplicate process names collapse.
        var run = new HashSet<string>(running.Select(MonitorPolicy.Normalize), StringComparer.OrdinalIgnoreCase);
        // The checks short-circuit in this order, cheapest first: process set, files, packages,
        // registry. Where keeps Catalog order. An empty running list still yields every installed
        // app.
        return Catalog.Where(a =>
            run.Contains(a.Process)
            || a.Paths.Any(fileExists)
            || a.Packages.Any(packageExists)
            || a.ExeNames.Any(appPathExists)).ToList();
    }

    /// Real-system detection: processes + env-expanded paths + AppData\Local\Packages + App Paths registry.
    public static List<KnownApp> DetectInstalled()
    {
        // The Packages folder is listed once and reused for every prefix. If it is missing or
        // unreadable, package evidence is empty and detection goes on with the other sources.
        string[] packages;
        try
        {
            var pkgRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            // Path.GetFileName gives each package folder's own name, which is what the prefixes
            // are matched against. Nulls are dropped so the array holds only strings.
            packages = Directory.Exists(pkgRoot) ? Directory.GetDirectories(pkgRoot).Select(Path.GetFileName).Where(n => n != null).Cast<string>().ToArray() : System.Array.Empty<string>();
        }
        catch { packages = System.Array.Empty<string>(); }
        string[] running;
        // Reading ProcessName can throw, for example when a process exits mid-enumeration. The
        // inner catch turns that one entry into "" so the rest of the list survives.
        try { running = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } }).ToArray(); }
        catch { running = System.Array.Empty<string>(); }
        // Paths are env-expanded at probe time. Any File.Exists failure counts as not installed.
        return Detect(
            p => { try { return File.Exists(Environment.ExpandEnvironmentVariables(p)); } catch { return false; } },
            prefix => packages.Any(d => d.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
            AppPathExists,
            running);
    }

    /// Windows "App Paths" registry — resolves a bare exe name to its real install path.
    private static bool AppPathExists(string exe)
    {
        // Per-user registrations are checked before machine-wide ones, and either is enough. A
        // missing key or a hive that throws falls through to the next hive.
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                using var k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                // The default value is the full exe path, sometimes wrapped in quotes. It is
                // unquoted and expanded, and the file must still exist, so a registration left
                // behind after uninstall does not count.
                if (k?.GetValue(null) is string p && File.Exists(Environment.ExpandEnvironmentVariables(p.Trim('"'))))
                    return true;
            }
            catch { /* next hive */ }
        }
        return false;
    }

    /// Installed browsers (Edge/Chrome/Firefox/Brave) — candidates for the extension deploy.
    public static List<string> InstalledBrowsers(Func<string, bool>? fileExists = null)
        => new (string id, string[] paths)[]
        {
            ("msedge",  new[] { @"%PROGRAMFILES(X86)%\Microsoft\Edge\Application\msedge.exe", @"%PROGRAMFILES%\Microsoft\Edge\Application\msedge.exe" }),
            ("chrome",  new[] { @"%PROGRAMFILES%\Google\Chrome\Application\chrome.exe", @"%PROGRAMFILES(X86)%\Google\Chrome\Application\chrome.exe", @"%LOCALAPPDATA%\Google\Chrome\Application\chrome.exe" }),
            ("firefox", new[] { @"%PROGRAMFILES%\Mozilla Firefox\firefox.exe", @"%PROGRAMFILES(X86)%\Mozilla Firefox\firefox.exe" }),
            ("brave",   new[] { @"%PROGRAMFILES%\BraveSoftware\Brave-Browser\Application\brave.exe", @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\Application\brave.exe" }),
        }
        .Where(b => b.paths.Any(fileExists ?? (p => { try { return File.Exists(Environment.ExpandEnvironmentVariables(p)); } catch { return false; } })))
        .Select(b => b.id).ToList();

    /// The per-browser store page where the extension lives.
    public static string ExtensionPage(string browser) => browser switch
    {
        "msedge"  => "https://microsoftedge.microsoft.com/addons/detail/bravovel-%E2%80%94-ai-search-l/EDGE_EXTENSION_ID",
        "firefox" => "https://addons.mozilla.org/en-US/firefox/addon/bravovel-ai-search-leak-guard/",
        _         => "https://extension.example/",
    };
}
