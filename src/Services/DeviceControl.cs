using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services
{
    /// <summary>
    /// <b>Device Control</b> — verdicts for USB copies and print submissions. They answer to the
    /// content scan findings and to the Sensitivity Labels, which mean the same on every channel.
    ///
    /// Pure decisions: no device I/O, so every rule here is testable alone.
    /// </summary>
    public sealed record DeviceVerdict(
        DeviceAction Action,
        IReadOnlyList<Finding> Findings,
        IReadOnlyList<SensitivityLabel> Labels,
        bool AppBlocked = false)
    {
        /// <summary>The inert verdict — nothing to report.</summary>
        public static readonly DeviceVerdict None = new(DeviceAction.None, Array.Empty<Finding>(), Array.Empty<SensitivityLabel>());

        /// <summary>Something to report on — a finding, a Sensitivity Label, or a blocked application.</summary>
        public bool Flagged => Findings.Count > 0 || Labels.Count > 0 || AppBlocked;

        /// <summary>A label or a blocked application raises the severity to at least High.</summary>
        public Severity MaxSeverity => Labels.Count > 0 || AppBlocked
            ? (Findings.Count > 0 ? (Severity)Math.Max((int)Severity.High, (int)Findings.Max(f => f.Severity)) : Severity.High)
            : Findings.Count > 0 ? Findings.Max(f => f.Severity) : Severity.Low;
    }

    public static class DeviceControl
    {
        /// <summary>App name under which the USB channel is recorded.</summary>
        public const string UsbApp = "usb";

        /// <summary>History fingerprint for a submission from a blocked application.</summary>
        public const string PrintAppBlockedId = "print_app_blocked";

        /// <summary>
        /// Null, blank or unknown text maps to Off, so a misspelt mode switches the channel off;
        /// IsMode lets callers reject such text first.
        /// </summary>
        public static DeviceMode ParseMode(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "monitor" => DeviceMode.Monitor,
            "warn"    => DeviceMode.Warn,
            "block"   => DeviceMode.Block,
            _         => DeviceMode.Off,
        };

        public static bool IsMode(string s) => (s ?? "").Trim().ToLowerInvariant() is "off" or "monitor" or "warn" or "block";

        /// <summary>
        /// Produces the same lowercase words that ParseMode accepts, so a mode round-trips.
        /// </summary>
        public static string Name(this DeviceMode m) => m.ToString().ToLowerInvariant();

        // ── USB mass storage ────────────────────────────────────────────────────────────

        private static List<Finding> AtOrAbove(DetectionResult scan, Severity threshold)
            => scan?.Findings.Where(f => f.Severity >= threshold).ToList() ?? new List<Finding>();

        /// <summary>
        /// Is there anything to say about a USB copy? Mode.Off → inert; otherwise the scan keeps
        /// only findings at or above <paramref name="threshold"/>, and a match <i>or a Sensitivity
        /// Label</i> is all it takes. Monitor logs, Warn warns; Block blocks a
        /// <paramref name="newFile"/> and only warns otherwise.
        /// </summary>
        public static DeviceVerdict DecideUsb(
            DeviceMode mode, DetectionResult scan, IReadOnlyList<SensitivityLabel> protectedLabels,
            Severity threshold, bool newFile)
        {
            if (mode == DeviceMode.Off) return DeviceVerdict.None;
            var findings = AtOrAbove(scan, threshold);
            // A Sensitivity Label alone is enough to flag a copy; the label list must not be null,
            // while a null scan counts as no findings.
            if (findings.Count == 0 && protectedLabels.Count == 0) return DeviceVerdict.None;
            // In Block mode only a newly created file is blocked; a copy onto a file that already
            // existed is only warned about.
            var action = mode switch
            {
                DeviceMode.Monitor => DeviceAction.Log,
                DeviceMode.Warn    => DeviceAction.Warn,
                _                  => newFile ? DeviceAction.Block : DeviceAction.Warn,
            };
            return new DeviceVerdict(action, findings, protectedLabels);
        }

        // ── print ───────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Is there anything to say about a print submission? Once <paramref name="mode"/> isn't
        /// Off, any one of these suffices: <paramref name="app"/> is on the blocked list, or the
        /// document content (only when it was read) scans at or above <paramref name="threshold"/>,
        /// or carries a Sensitivity Label.
        /// </summary>
        public static DeviceVerdict DecidePrint(
            DeviceMode mode, string app, IEnumerable<string> blockedApps, bool documentRead,
            DetectionResult scan, IReadOnlyList<SensitivityLabel> protectedLabels, Severity threshold)
        {
            if (mode == DeviceMode.Off) return DeviceVerdict.None;
            string n = MonitorPolicy.Normalize(app);
            // An application name that normalizes to empty is never treated as blocked, whatever
            // the list holds.
            bool appBlocked = n.Length > 0
                && (blockedApps ?? Array.Empty<string>()).Any(a => MonitorPolicy.Normalize(a).Equals(n, StringComparison.OrdinalIgnoreCase));
            // An unread document contributes nothing, so the verdict can then rest only on the
            // application being blocked.
            var findings = documentRead ? AtOrAbove(scan, threshold) : new List<Finding>();
            var labels = documentRead ? protectedLabels : Array.Empty<SensitivityLabel>();
            bool contentBad = findings.Count > 0 || labels.Count > 0;
            if (!contentBad && !appBlocked) return DeviceVerdict.None;
            var action = mode switch
            {
                DeviceMode.Monitor => DeviceAction.Log,
                DeviceMode.Warn    => DeviceAction.Warn,
                _                  => appBlocked || (contentBad && documentRead) ? DeviceAction.Block : DeviceAction.Warn,
            };
            return new DeviceVerdict(action, findings, labels, appBlocked);
        }

        /// <summary>The action a verdict is recorded as in the history.</summary>
        public static string HistoryAction(string channel, DeviceAction a)
            => channel + "-" + (a switch { DeviceAction.Warn => "warned", DeviceAction.Block => "blocked", _ => "monitored" });

        // ── enforcement safety ──────────────────────────────────────────────────────────

        /// <summary>
        /// Guard for deleting a copied document off a USB drive: the path must be strictly under
        /// the drive root, name a file rather than a folder, and be among the files created since
        /// monitoring started — nothing outside what was observed gets deleted.
        /// </summary>
        public static bool MayDelete(string path, string driveRoot, IReadOnlySet<string> createdSinceWatched)
        {
            // Any failure while resolving the paths, such as illegal characters, means no
            // deletion.
            try
            {
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(driveRoot)) return false;
                // Resolving the full path first folds away ".." segments, so a path cannot climb
                // back out of the root before the prefix test.
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(driveRoot);
                // Without the trailing separator, a root of D:\data would also accept
                // D:\data2\file.txt.
                if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
                // Requiring a longer path keeps the drive root itself from ever qualifying; the
                // prefix test is case-insensitive, as drive paths are on Windows.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length) return false;
                if (Directory.Exists(full)) return false; // a folder copy: the files inside are their own creations
                // The set must hold paths in the same fully resolved form; whether the lookup
                // ignores case depends on the set's own comparer.
                return createdSinceWatched.Contains(full);
            }
            catch { return false; }
        }

        // ── print: document content ─────────────────────────────────────────────────────

        private static readonly Regex DocFile = new(
            @"([^\\/:*?""<>|]+\.(?:docx|docm|xlsx|xlsm|pptx|pptm|pdf|txt|csv|md|json|log|xml|ya?ml|ini|cfg|conf|env|sql|html?|rtf))\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Extract the document a print job's DocumentName names — a full path, or a name with a
        /// known office/text extension. When several are named, the last one is taken, and any
        /// text before a trailing " - " separator is dropped. Null when nothing in the name is a
        /// document.
        /// </summary>
        public static string CandidateFile(string documentName)
        {
            if (string.IsNullOrWhiteSpace(documentName)) return null;
            string name = documentName.Trim();
            // a full path naming a document is taken as it is
            if (Path.IsPathFullyQualified(name) && DocFile.IsMatch(Path.GetFileName(name))) return name;
            // The name class allows spaces and dashes, so "Microsoft Word - report.docx" matches
            // whole and the separator step below leaves "report.docx".
            var m = DocFile.Matches(name).Cast<Match>().LastOrDefault();
            if (m == null) return null;
            string cand = m.Groups[1].Value.Trim();
            int sep = cand.LastIndexOf(" - ", StringComparison.Ordinal);
            if (sep >= 0) cand = cand[(sep + 3)..].Trim();
            // A candidate that trims to nothing is treated as no document.
            return cand.Length > 0 ? cand : null;
        }

        /// <summary>
        /// The document a print job is printing. Full paths are taken when they exist; a bare
        /// name is resolved through <paramref name="resolveRecent"/> (by default the shell's
        /// Recent Items). Null when nothing can be resolved.
        /// </summary>
        public static string ResolvePrintedFile(string documentName, Func<string, string> resolveRecent = null)
        {
            string cand = CandidateFile(documentName);
            if (cand == null) return null;
            // A full path is only returned when the file still exists; it is never passed to the
            // resolver.
            if (Path.IsPathFullyQualified(cand)) return File.Exists(cand) ? cand : null;
            return (resolveRecent ?? FromRecent)(cand);
        }

        /// <summary>
        /// The full path the shell last recorded opening for a file name — the target of
        /// %APPDATA%\Microsoft\Windows\Recent\&lt;name&gt;.lnk, resolved through the WScript.Shell
        /// COM object by late binding. The target must still exist and carry the same file name.
        /// Null when there is nothing to resolve.
        /// </summary>
        public static string FromRecent(string fileName)
        {
            try
            {
                // The shell records each opened file as a shortcut named after it, for example
                // report.docx.lnk.
                string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Recent), fileName + ".lnk");
                if (!File.Exists(link)) return null;
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) return null;
                // The COM object is released in the finally block even when reading the shortcut
                // throws.
                dynamic shell = Activator.CreateInstance(type)!;
                try
                {
                    string target = shell.CreateShortcut(link).TargetPath;
                    // A shortcut whose target is gone or now carries another name yields null
                    // rather than a different file.
                    return !string.IsNullOrEmpty(target) && File.Exists(target) && Path.GetFileName(target).Equals(fileName, StringComparison.OrdinalIgnoreCase)
                        ? target : null;
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch { return null; }
        }
    }
}
