using System.Diagnostics;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Per-user install (HKCU only, no admin prompt): copies this build into
/// <c>%LOCALAPPDATA%\Programs\BravoVel</c>, registers the <c>bravovel:</c> link handler and the
/// browser native host for the installed copy, sets up the Outlook add-in when asked, then starts
/// the installed copy so an enrollment link handed over before the install is taken.
/// Uninstall reverses each step.
/// </summary>
public static class Installer
{
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BravoVel");

    public static string InstalledExe => Path.Combine(InstallDir, "BravoVel.exe");

    /// <summary>True for <c>--install</c>, and for the downloaded setup file opened as it is.</summary>
    public static bool ShouldInstall(string[] args) =>
        args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase))
        || Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").Equals("BravoVel-Setup", StringComparison.OrdinalIgnoreCase);

    /// <summary>Installs for the current user; 0 on success. <paramref name="silent"/> shows no message.</summary>
    public static int Install(bool silent, bool wantOutlook = false)
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The running program's path is unknown.");
            // Run from the installed copy itself (a repair), there is nothing to copy.
            if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
                CopyBuild(exe);
            EnrollmentLink.RegisterProtocol(InstalledExe);
            NativeHostRegistration.RegisterLogged(InstalledExe);
            if (wantOutlook)
            {
                // The add-in is optional: a failed download or registration does not fail the install.
                var r = new OutlookAddin().InstallAsync("installer", AdminPolicy.Read().OfflineMode == true).GetAwaiter().GetResult();
                if (!r.Ok && !silent) Tell(r.Message, MessageBoxImage.Warning);
            }
            OpsLog.Info("installer.installed", new { dir = InstallDir, outlook = wantOutlook });
            // A second instance exits at once, and the running one takes the pending link itself.
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
            return 0;
        }
        catch (Exception ex)
        {
            OpsLog.Error("installer.failed", ex);
            if (!silent) Tell("BravoVel could not be installed: " + ex.Message + "\n\nClose BravoVel if it is running, then try again.", MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>A single-file build is the whole program; otherwise the files beside it are copied too.</summary>
    private static void CopyBuild(string exe)
    {
        Directory.CreateDirectory(InstallDir);
        File.Copy(exe, InstalledExe, overwrite: true);
        if (string.IsNullOrEmpty(typeof(Installer).Assembly.Location)) return;
        var from = Path.GetDirectoryName(exe)!;
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(f, exe, StringComparison.OrdinalIgnoreCase)) continue;
            var to = Path.Combine(InstallDir, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to, overwrite: true);
        }
    }

    /// <summary>Removes autostart, the link handler, the native host, the Outlook add-in, the git
    /// hook and the installed copy; 0 on success, 1 when the user said no. The settings folder stays.</summary>
    public static int Uninstall(bool silent)
    {
        if (!silent && MessageBox.Show("Remove BravoVel from this PC?", "BravoVel",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return 1;
        AutoStart.Set(false);
        EnrollmentLink.UnregisterProtocol();
        NativeHostRegistration.Unregister();
        new OutlookAddin().Remove("uninstall");
        CommitScanner.Disable();
        OpsLog.Info("installer.uninstalled", new { dir = InstallDir });
        if (!silent) Tell("BravoVel has been removed.", MessageBoxImage.Information);
        // The tray copy started by the install holds the folder open, so it is ended first.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledExe)))
            try
            {
                if (p.Id != Environment.ProcessId &&
                    string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase))
                    p.Kill();
            }
            catch { /* gone already, or not ours to end */ }
        // The installed copy may be the one running: a shell removes the folder after it has exited.
        if (Directory.Exists(InstallDir))
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
        return 0;
    }

    private static void Tell(string text, MessageBoxImage image) =>
        MessageBox.Show(text, "BravoVel", MessageBoxButton.OK, image);
}
