using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Scans what is about to be committed — and nothing else — for secrets.
///
/// The extension and clipboard watcher catch code the moment it is copied. This is the last stop: a
/// key pasted into a config that *was* already staged, or one that slipped in among many changed
/// lines. A git hook runs it before `git commit`, sees only the staged diff, and refuses the commit
/// if anything sensitive is there.
///
/// Two properties make it usable as a gate rather than an annoyance:
/// <list type="bullet">
/// <item><description>It runs entirely on this machine; nothing is sent anywhere.</description></item>
/// <item><description>Every failure turns into "allow the commit". Security tooling that
/// breaks a developer's git is removed; one that always allows is unnoticed. Failing open is the
/// only option that keeps it installed.</description></item>
/// </list>
/// The hook itself is a small shell script in the app's settings folder; it is simply not installed
/// unless the user opts in, and removing it is one switch.
/// </summary>
public static class CommitScanner
{
    public static string HooksDir => Path.Combine(SettingsStore.Dir, "git-hooks");

    // "@@ -12,7 +13,9 @@" → new-file line number for the text that follows.
    private static readonly Regex Hunk = new(@"^@@ -\d+(?:,\d+)? \+(\d+)(?:,\d+)? @@", RegexOptions.Compiled);

    /// <summary>The added lines of a unified diff, each with the file and line it will appear on.</summary>
    public static IEnumerable<(string File, int Line, string Text)> AddedLines(string diff)
    {
        var file = "";
        var line = 0;
        var header = true;   // before a file's first hunk, where "+++ " names the file
        foreach (var raw in diff.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            if (l.StartsWith("diff ", StringComparison.Ordinal)) header = true;
            // File headers are consumed here. Otherwise "+++ b/path" would be returned as an added
            // line; inside a hunk, "+++ " is an added line that begins with "++ ".
            if (header && l.StartsWith("+++ ", StringComparison.Ordinal))
            {
                // "+++ b/src/a.cs" gives "src/a.cs". Any other form keeps everything after "+++ ".
                file = l.StartsWith("+++ b/", StringComparison.Ordinal) ? l[6..] : l[4..];
                continue;
            }
            if (l.StartsWith("--- ", StringComparison.Ordinal)) continue;
            var h = Hunk.Match(l);
            // The diff is made with -U0 and has no context lines, so only '+' lines advance the
            // counter. "@@ -12,7 +13,9 @@" makes the next added line 13.
            if (h.Success) { line = int.Parse(h.Groups[1].Value); header = false; continue; }
            if (l.StartsWith('+'))
            {
                yield return (file, line, l[1..]);
                line++;
            }
        }
    }

    public sealed record StagedFinding(string File, int Line, string Name, Severity Severity, string Preview);

    public static List<StagedFinding> Scan(string diff, Detector detector)
    {
        var found = new List<StagedFinding>();
        foreach (var (file, line, text) in AddedLines(diff))
        {
            // Empty lines and lines over 20,000 characters are never scanned, so they can never
            // block a commit.
            if (text.Length == 0 || text.Length > 20_000) continue;
            // Strict (High and above), like the clipboard: this gates a commit, and a false positive
            // here stops someone from committing real code.
            foreach (var f in detector.Scan(text, null, Severity.High, null).Findings)
                found.Add(new StagedFinding(file, line, f.DetectorName, f.Severity, f.MaskedPreview));
        }
        return found;
    }

    /// <summary>
    /// Exit code for the hidden <c>--scan-staged</c> mode: non-zero blocks the commit.
    /// Every failure path returns 0 — see the class comment.
    /// </summary>
    public static int RunStaged()
    {
        try
        {
            // The flags mean: staged changes only, no context lines, no color codes in the parsed
            // text, no external diff tool, and only added, copied, modified or renamed files.
            // Deleted files are skipped.
            var diff = Git("diff --cached -U0 --no-color --no-ext-diff --diff-filter=ACMR");
            if (diff is null) return 0;   // not a repo, no git, timed out

            var settings = new SettingsStore().Load();
            var det = Detector.LoadDefault();
            det.Configure(settings.DisabledDetectors, settings.Allowlist, settings.CustomRules, settings.ConfidentialTerms);
            var hits = Scan(diff, det);

            // Only the count is logged, never the findings or their previews.
            OpsLog.Info("git.precommit", new { hits = hits.Count });
            if (hits.Count == 0) return 0;

            var msg = new StringBuilder();
            msg.AppendLine($"BravoVel stopped this commit: {hits.Count} sensitive item(s) in the staged changes.");
            foreach (var h in hits.Take(20))
                msg.AppendLine($"  {h.File}:{h.Line}  {h.Name} ({h.Severity})  {h.Preview}");
            if (hits.Count > 20) msg.AppendLine($"  …and {hits.Count - 20} more");
            msg.AppendLine("Remove them (use environment variables or a secrets manager), then commit again.");
            msg.AppendLine("If they are not secrets: mark them \"Not sensitive\" in BravoVel, or commit with --no-verify.");
            Console.Error.Write(msg);
            // The hook script maps this non-zero exit to "exit 1", which aborts the commit.
            return 1;
        }
        catch (Exception ex)
        {
            // Ambiguous → allow. "Fail closed" would mean a scanning bug stops the whole user-base.
            OpsLog.Error("git.precommit-error", ex);
            return 0;
        }
    }

    private static string? Git(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("git", args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Stderr is drained in the background and stdout is read to the end before waiting, so
            // a full output pipe cannot stall git. If git is still running after 15 seconds,
            // reading ExitCode throws and the catch returns null.
            p.BeginErrorReadLine();
            var outText = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15_000);
            return p.ExitCode == 0 ? outText : null;
        }
        catch { return null; }
    }

    // --- install / remove -------------------------------------------------

    /// <summary>The value git has configured, or empty when the key is unset.</summary>
    public static string GlobalHooksPath() => (Git("config --global --get core.hooksPath") ?? "").Trim();

    /// <summary>
    /// GetFullPath normalizes the forward slashes that Enable writes, so git's stored value still
    /// matches HooksDir. The comparison ignores case.
    /// </summary>
    public static bool IsEnabled() =>
        // Our own folder. A repo-level `core.hooksPath` in a project is not ours to manage.
        string.Equals(Path.GetFullPath(GlobalHooksPath().Length > 0 ? GlobalHooksPath() : "\\none"),
                      Path.GetFullPath(HooksDir), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Install the hook. Refuses rather than overwrites when git already points somewhere else:
    /// another security tool may own that path, and "we installed" must not become "we deleted yours".
    /// </summary>
    public static string? Enable(string exePath)
    {
        if (Git("--version") is null) return "Git is not installed or not on PATH.";
        var existing = GlobalHooksPath();
        // When the configured path is already this folder, installing again is allowed and
        // rewrites the script.
        if (existing.Length > 0 && !IsEnabled()) return $"Git already uses another global hooks folder ({existing}); BravoVel did not change it.";

        Directory.CreateDirectory(HooksDir);
        var exe = exePath.Replace('\\', '/');
        // POSIX single quoting: each ' becomes '\'' so C:/it's/a.exe becomes 'C:/it'\''s/a.exe'.
        var quotedExe = "'" + exe.Replace("'", "'\\''") + "'";
        // A global core.hooksPath makes git skip the repository's .git/hooks, so the script runs
        // that hook itself. exec makes its exit code decide the commit.
        var script =
            "#!/bin/sh\n" +
            "# BravoVel: check staged changes for secrets before each commit (runs locally).\n" +
            $"{quotedExe} --scan-staged || exit 1\n" +
            "# Then run the repository's own pre-commit hook, if it has one.\n" +
            "hook=\"$(git rev-parse --git-dir)/hooks/pre-commit\"\n" +
            "if [ -x \"$hook\" ]; then exec \"$hook\" \"$@\"; fi\n" +
            "exit 0\n";
        // LF endings and no byte-order mark, so sh reads the shebang and every line correctly.
        File.WriteAllText(Path.Combine(HooksDir, "pre-commit"), script.Replace("\r\n", "\n"), new UTF8Encoding(false));
        // forward slashes: this is consumed by git regardless of host OS
        if (Git($"config --global core.hooksPath \"{HooksDir.Replace('\\', '/')}\"") is null)
            return "Could not update git's global settings.";

        OpsLog.Info("git.hook-enabled", new { dir = HooksDir });
        return null;
    }

    public static void Disable()
    {
        // hooksPath is unset only when it points at this folder. A path owned by another tool is
        // left alone.
        if (IsEnabled()) Git("config --global --unset core.hooksPath");
        OpsLog.Info("git.hook-disabled", new { });
    }
}
