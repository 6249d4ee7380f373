using System.IO;
using System.Runtime.InteropServices;
using BravoVel.Desktop.Services;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.UI;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace BravoVel.Desktop;

/// <summary>
/// Entry point. Headless modes are checked in this order before the single-instance check and UI
/// start, and the first mode that matches returns its exit code.
/// </summary>
public static class Program
{
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    /// <summary>
    /// -1 is the Win32 ATTACH_PARENT_PROCESS value, meaning the console of the process that
    /// launched this one.
    /// </summary>
    private const int ATTACH_PARENT_PROCESS = -1;

    [STAThread]
    public static int Main(string[] args)
    {
        // native host invocation: handled before any single-instance / UI setup.
        if (NativeHost.IsHostInvocation(args)) return NativeHost.Run(args);

        if (args.Any(a => a.Equals("--scan-staged", StringComparison.OrdinalIgnoreCase)))
        {
            // Attaching lets Console output reach the launching shell. When attaching fails,
            // output is lost, and the console is freed only if the attach worked.
            bool haveConsole = AttachConsole(ATTACH_PARENT_PROCESS);
            try { return CommitScanner.RunStaged(); }
            finally { if (haveConsole) FreeConsole(); }
        }

        int redactIdx = Array.FindIndex(args, a => a.Equals("--redact", StringComparison.OrdinalIgnoreCase));
        // --redact needs a following path; a trailing --redact with nothing after it falls through
        // to the later modes.
        if (redactIdx >= 0 && redactIdx + 1 < args.Length)
        {
            bool haveConsole = AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                var settings = new SettingsStore().Load();
                var detector = Detector.LoadDefault();
                // Applies the saved detector settings so command-line redaction uses the same
                // configuration as the stored settings.
                detector.Configure(settings.DisabledDetectors, settings.Allowlist, settings.CustomRules, settings.ConfidentialTerms);
                var r = DocumentRedactor.Redact(args[redactIdx + 1], t => detector.Scan(t, null), detector);
                Console.WriteLine(r.Count + " item(s) redacted -> " + r.OutputPath);
                return 0;
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            finally { if (haveConsole) FreeConsole(); }
        }

        if (args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            // probes may invoke Settings.Save etc. — keep them out of the real ops log
            OpsLog.Enabled = false;
            return RunSelfTest();
        }

        int serverArg = Array.FindIndex(args, a => a.Equals("--clipsync-test-server", StringComparison.OrdinalIgnoreCase));
        if (serverArg >= 0 && serverArg + 1 < args.Length)
        {
            OpsLog.Enabled = false;
            bool have = AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                // The optional third argument is seconds; when it is missing or not a number, 120
                // is used.
                int secs = serverArg + 2 < args.Length && int.TryParse(args[serverArg + 2], out var s) ? s : 120;
                return ClipSyncTestServer.Run(args[serverArg + 1], secs);
            }
            finally { if (have) FreeConsole(); }
        }

        int shotsArg = Array.FindIndex(args, a => a.Equals("--render-screenshots", StringComparison.OrdinalIgnoreCase));
        if (shotsArg >= 0)
        {
            bool have = AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                // Resolved to an absolute path against the current directory, which defaults to a
                // "screenshots" folder there.
                var dir = Path.GetFullPath(shotsArg + 1 < args.Length ? args[shotsArg + 1] : Path.Combine(Environment.CurrentDirectory, "screenshots"));
                return ScreenshotRenderer.Run(dir);
            }
            finally { if (have) FreeConsole(); }
        }

        int uxArg = Array.FindIndex(args, a => a.Equals("--render-ux", StringComparison.OrdinalIgnoreCase));
        if (uxArg >= 0)
        {
            bool have = AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                var dir = Path.GetFullPath(uxArg + 1 < args.Length ? args[uxArg + 1] : Path.Combine(Environment.CurrentDirectory, "ux"));
                // "*" means no key filter (null), so a language can still be given as the fourth
                // argument; the language defaults to "en".
                string? keys = uxArg + 2 < args.Length && args[uxArg + 2] != "*" ? args[uxArg + 2] : null;
                return ScreenshotRenderer.RunUx(dir, keys, uxArg + 3 < args.Length ? args[uxArg + 3] : "en");
            }
            finally { if (have) FreeConsole(); }
        }

        // headless Outlook add-in commands
        if (!args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase)))
        {
            bool have = false;
            try
            {
                // A console is attached only for arguments ending in "outlook-addin" or for the
                // status query. This whole block is skipped when --install is present, so the
                // installer handles --outlook-addin then.
                if (args.Any(a => a.EndsWith("outlook-addin", StringComparison.OrdinalIgnoreCase)
                                 || a.Equals("--outlook-addin-status", StringComparison.OrdinalIgnoreCase)))
                    have = AttachConsole(ATTACH_PARENT_PROCESS);
                // A null result means no add-in command was recognised, so startup continues.
                if (OutlookAddin.RunCommandLine(args) is { } rc) return rc;
            }
            finally { if (have) FreeConsole(); }
        }

        // enrollment deep link: remember it, then continue startup normally
        int enrArg = Array.FindIndex(args, a => a.Equals("--enroll", StringComparison.OrdinalIgnoreCase));
        // An explicit --enroll value wins; otherwise the first argument that IsUriArg accepts is
        // used.
        string? enrolUri = enrArg >= 0 && enrArg + 1 < args.Length ? args[enrArg + 1]
                          : args.FirstOrDefault(EnrollmentLink.IsUriArg);
        if (enrolUri is not null)
        {
            var req = EnrollmentLink.Parse(enrolUri);
            if (req is null)
            {
                MessageBox.Show("This BravoVel enrollment link is not valid. Ask your IT team for a new link.", "BravoVel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
            // Written before the single-instance check, so the link is saved even if this process
            // then exits because another instance is running.
            EnrollmentLink.WritePending(req, null);
        }

        bool silent = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));
        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
            return Installer.Uninstall(silent);

        // Checked after uninstall, so --uninstall wins when both are given.
        if (Installer.ShouldInstall(args))
            return Installer.Install(silent, wantOutlook: args.Any(a => a.Equals("--outlook-addin", StringComparison.OrdinalIgnoreCase)));

        bool created;
        // Held for the whole of app.Run and released on dispose at return.
        using var mutex = new Mutex(true, "BravoVel.Desktop.SingleInstance", out created);
        // A second launch exits with 0, not an error code.
        if (!created) return 0;          // already running

        var app = new App();
        app.Run();
        return 0;
    }

    private static int RunSelfTest()
    {
        string runDir = Path.Combine(Path.GetTempPath(), "bravovel-selftest-run-" + Guid.NewGuid().ToString("N")[..10]);
        // Falls back to a new console window so output is visible when there is no parent console.
        if (!AttachConsole(ATTACH_PARENT_PROCESS)) AllocConsole();
        try
        {
            Console.WriteLine("BravoVel self-test");
            Console.WriteLine("===================");
            SettingsStore.DirOverride = runDir;          // probes never touch the real config
            return Core.SelfTest.Run();
        }
        finally
        {
            // The override is cleared before deleting; delete failures are ignored so they cannot
            // change the test exit code.
            SettingsStore.DirOverride = null;
            try { Directory.Delete(runDir, true); } catch { }
            FreeConsole();
        }
    }
}
