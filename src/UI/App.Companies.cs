using System.Windows;
using System.Windows.Threading;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Interop;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Device control (removable drives and printing), linking this PC to an
/// organisation's console, the family screen, and site pauses.
///
/// Enrolment: <see cref="StartEnrollment"/> watches the data folder for
/// the <c>enroll-request.json</c> that the enrollment handler leaves
/// behind, asks the user, and links the PC on a yes. A pending request is
/// also taken once at start-up.
///
/// Managed URL: <see cref="EnrollmentLink.ManagedCompany"/> names the
/// company set by the administrator's policy. It is checked at start-up
/// and every fifteen minutes, and a PC that is not linked to it is linked
/// silently. A failed attempt is retried at most once an hour.
/// </summary>
public sealed partial class App
{
    /// <summary>
    /// The reason gives the label names, then the finding count and at most three distinct finding
    /// names. It is empty when there are neither.
    /// </summary>
    private static string Reason(DeviceVerdict v)
    {
        var parts = new List<string>();
        if (v.Labels.Count > 0)
            parts.Add(Loc.T("device.labelled", string.Join(", ", v.Labels.Select(l => l.Display))));
        if (v.Findings.Count > 0)
            parts.Add(Loc.T("device.items", v.Findings.Count,
                string.Join(", ", v.Findings.Select(f => RulesI18n.Name(f, null)).Distinct().Take(3))));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Labels come first as findings, then the findings. A blocked print app adds one synthetic
    /// High finding with no position or preview.
    /// </summary>
    private DetectionResult VerdictResult(DeviceVerdict v) => new()
    {
        OriginalText = "",
        Findings = v.Labels.Select(SensitivityLabels.ToFinding)
            .Concat(v.Findings)
            .Concat(v.AppBlocked
                ? new[] { new Finding("print_app_blocked", "confidential", "Printing from a blocked app", Severity.High, 0, 0, "", "") }
                : Array.Empty<Finding>())
            .ToList(),
    };

    private void LogDevice(string app, string title, string action, DeviceVerdict v)
    {
        var result = VerdictResult(v);
        // Only the first four findings go into the preview text.
        _history.Add(NewEvent(app, title, action, SeverityExt.Label(v.MaxSeverity), result.Findings.Count,
            result.ByCategory().Select(g => g.Key).Distinct().ToList(),
            result.Findings.Select(f => f.DetectorId).Distinct().ToList(),
            string.Join(", ", result.Findings.Take(4).Select(f => f.DetectorId + ":" + f.MaskedPreview))));
    }

    private void Toast(string text, bool warning)
    {
        try
        {
            // The balloon stays for 9000 ms. A failure to show it is ignored, so a notice never
            // stops the device handling.
            _tray.ShowBalloonTip(9000, "BravoVel", text,
                warning ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
        }
        catch { }
    }

    private void OnRemovableFile(RemovableFileEvent e)
    {
        var mode = UsbMode;
        // A default mode means the feature is off.
        if (mode == default || !Protecting) return;

        var (_, result, labels) = CheckFile(e.Path, "usb");
        var v = DeviceControl.DecideUsb(mode, result, labels, _settings.Current.MinSeverityEnum, e.NewFile);
        if (v.Action == DeviceAction.None) return;

        var name = Path.GetFileName(e.Path);
        var drive = string.IsNullOrWhiteSpace(e.DriveLabel)
            ? e.DriveRoot.TrimEnd('\\')
            : e.DriveLabel + " (" + e.DriveRoot.TrimEnd('\\') + ")";

        // Only a file that appeared on the drive while it was watched is removed.
        var removed = false;
        // Deletion needs three things: a Block verdict, a live drive watcher, and MayDelete's
        // consent for this path against the files created since watching began. Any other blocked
        // file is only reported.
        if (v.Action == DeviceAction.Block && _usb != null &&
            DeviceControl.MayDelete(e.Path, e.DriveRoot, _usb.CreatedSinceWatched))
        {
            try
            {
                File.Delete(e.Path);
                // File.Delete does not throw when the file is already gone, so success is judged
                // by the file's absence afterwards, not by the call returning.
                removed = !File.Exists(e.Path);
            }
            catch (Exception ex) { OpsLog.Error("usb.remove-failed", ex); }
        }

        OpsLog.Info("usb.file", new
        {
            action = v.Action.ToString().ToLowerInvariant(),
            removed,
            newFile = e.NewFile,
            findings = v.Findings.Count,
            labels = v.Labels.Count,
        });

        // The reason is built here, before the rest is posted to the dispatcher.
        var reason = Reason(v);
        Dispatcher.BeginInvoke(() =>
        {
            // A block that could not remove the file is recorded as a warning, so the history
            // never shows a block that did not happen.
            var logged = v.Action == DeviceAction.Block && !removed ? DeviceAction.Warn : v.Action;
            LogDevice("usb", name, DeviceControl.HistoryAction("usb", logged), v);
            if (v.Action == DeviceAction.Block)
            {
                // There are three block messages: removed, a new file that could not be removed,
                // and a file that was already on the drive.
                Toast(removed ? Loc.T("usb.blocked", name, drive, reason)
                    : e.NewFile ? Loc.T("usb.notRemoved", name, drive, reason)
                    : Loc.T("usb.existing", name, drive, reason), true);
                return;
            }
            if (v.Action == DeviceAction.Warn)
                Toast(Loc.T("usb.flagged", name, drive, reason), true);
        });
    }

    private bool PrintAppWatched(string app)
    {
        if (string.IsNullOrEmpty(app) || MonitorPolicy.IsSelf(app)) return false;

        var settings = _settings.Current;
        var normalized = MonitorPolicy.Normalize(app);
        // An app on the print block list is always watched, whatever the monitoring settings say.
        if (PrintBlockedApps().Any(a => MonitorPolicy.Normalize(a).Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            return true;

        var policyApps = _policy.MonitoredApps;
        // A non-empty policy list replaces the user's own list of monitored apps.
        var apps = policyApps != null && policyApps.Length > 0 ? policyApps : settings.MonitoredApps.ToArray();
        // The app name fills all three context fields. Any decision other than the default counts
        // as watched.
        return MonitorPolicy.Decide(new MonitorContext(app, app, app, Array.Empty<string>(), null),
            apps, settings.ProtectEveryApp, settings.ProtectEveryAppExclusions) != default;
    }

    private DeviceAction DecidePrintJob(PrintJobInfo job)
    {
        var mode = PrintMode;
        if (mode == default || !Protecting || !PrintAppWatched(job.App)) return DeviceAction.None;

        var file = DeviceControl.ResolvePrintedFile(job.Document, null);
        DetectionResult? result = null;
        var labels = new List<SensitivityLabel>();
        var scanned = false;
        // Only a resolved file that is scannable or can carry a label is read. Otherwise scanned
        // stays false, so DecidePrint knows the content was not seen.
        if (file != null && (FileScanner.IsScannable(file) || SensitivityLabels.CanCarryLabel(file)))
        {
            (_, result, labels) = CheckFile(file, "print");
            scanned = true;
        }

        var verdict = DeviceControl.DecidePrint(mode, job.App, PrintBlockedApps(), scanned, result, labels,
            _settings.Current.MinSeverityEnum);
        // The verdict is parked under "printer|jobId" for OnPrintDone to claim. Both methods must
        // build the key the same way, and both go through the lock.
        lock (_printVerdicts)
            _printVerdicts[job.Printer + "|" + job.JobId] = verdict;
        return verdict.Action;
    }

    private void OnPrintDone(PrintJobInfo job, DeviceAction action, bool cancelled)
    {
        DeviceVerdict? verdict;
        // The entry is removed, so each job is reported once. A job never decided here has no
        // verdict and is ignored.
        lock (_printVerdicts)
            _printVerdicts.Remove(job.Printer + "|" + job.JobId, out verdict);
        if (verdict == null || action == DeviceAction.None) return;

        var document = Path.GetFileName(DeviceControl.CandidateFile(job.Document) ?? job.Document);
        // The document name is cut to 80 characters for the history and the notice.
        if (document.Length > 80) document = document.Substring(0, 80);

        // A job stopped only because its app is blocked has no findings or labels, so Reason would
        // be empty. The message names the app instead.
        var reason = verdict.AppBlocked && verdict.Findings.Count == 0 && verdict.Labels.Count == 0
            ? Loc.T("print.appBlocked", job.App)
            : Reason(verdict);
        // A block whose job was not cancelled is recorded as a warning, as with removable drives.
        var logged = action == DeviceAction.Block && !cancelled ? DeviceAction.Warn : action;
        var app = MonitorPolicy.Normalize(job.App);
        // An app name that normalises to empty is recorded as "print".
        LogDevice(app.Length > 0 ? app : "print", document, DeviceControl.HistoryAction("print", logged), verdict);

        if (action == DeviceAction.Block)
        {
            Toast(cancelled ? Loc.T("print.blocked", document, reason) : Loc.T("print.notCancelled", document, reason), true);
            return;
        }
        if (action == DeviceAction.Warn)
            Toast(Loc.T("print.flagged", document, reason), true);
    }

    private void StartEnrollment()
    {
        try
        {
            // If the watcher cannot start, the start-up check and the managed-company timer below
            // still run.
            Directory.CreateDirectory(SettingsStore.Dir);
            _enrollWatcher = new FileSystemWatcher(SettingsStore.Dir, "enroll-request.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };

            // Created, Changed and Renamed all funnel into the one claim.
            FileSystemEventHandler h = (_, _) => Dispatcher.BeginInvoke(
                TakeEnrollRequest, DispatcherPriority.Background);
            // One write can raise several events. Each queues a call, and those that arrive while
            // a request is being handled return at once on _enrollBusy.
            _enrollWatcher.Created += h;
            _enrollWatcher.Changed += h;
            // Renamed uses RenamedEventHandler, a different delegate type, so it cannot share the
            // handler above.
            _enrollWatcher.Renamed += (_, _) => Dispatcher.BeginInvoke(
                TakeEnrollRequest, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            OpsLog.Error("enroll.watchFailed", ex);
        }

        // And once at start-up for a request left behind by the installer,
        // deferred until the app is idle.
        Dispatcher.BeginInvoke(TakeEnrollRequest, DispatcherPriority.ApplicationIdle);
        // The managed company is applied once now, then every 15 minutes.
        ApplyManagedCompany();
        _managedLinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _managedLinkTimer.Tick += (_, _) => ApplyManagedCompany();
        _managedLinkTimer.Start();
    }

    /// <summary>
    /// Link to the company the administrator's policy names, if any.
    /// Does nothing unless the policy is present, no other link is in
    /// progress, and this PC is not already linked to that company.
    /// </summary>
    private async void ApplyManagedCompany()
    {
        var (requestedId, serverUrl) = EnrollmentLink.ManagedCompany();
        // _enrollBusy is shared with TakeEnrollRequest. Both run on the dispatcher thread, so the
        // flag alone keeps two links from overlapping.
        if (requestedId is null || _enrollBusy) return;

        if (_company.IsLinked && string.Equals(_company.State.Id, requestedId, StringComparison.Ordinal))
            return;

        // A failed attempt (console not reachable yet) is retried at most
        // once an hour, not hammered.
        if (DateTime.UtcNow - _managedLinkTriedAt < TimeSpan.FromHours(1)) return;
        // The time is stamped before the attempt, so a failure waits an hour. With the 15-minute
        // timer, the ticks 15, 30 and 45 minutes after a failure return here.
        _managedLinkTriedAt = DateTime.UtcNow;

        _enrollBusy = true;
        // This is async void, so every exception must be caught here; one that escaped would reach
        // the dispatcher.
        try
        {
            var link = await _company.LinkAsync(requestedId, serverUrl);
            if (link.Ok)
                OpsLog.Info("company.policyLinked", new { company = requestedId });
            else
                OpsLog.Warn("company.policyLinkFailed", new { company = requestedId, link.Error });
        }
        catch (Exception ex)
        {
            OpsLog.Error("company.policyLinkError", ex);
        }
        finally { _enrollBusy = false; }
    }

    private async void TakeEnrollRequest()
    {
        // The busy check comes before TakePending, so this call does not take a request while a
        // link is in progress.
        if (_enrollBusy) return;

        var req = EnrollmentLink.TakePending();
        if (req is null) return;

        _enrollBusy = true;
        try { await HandleEnrollRequest(req); }
        catch (Exception ex) { OpsLog.Error("enroll.failed", ex); }
        finally { _enrollBusy = false; }
    }

    private async Task HandleEnrollRequest(EnrollRequest req)
    {
        OpsLog.Info("enroll.requested",
            new { company = req.CompanyId, host = req.ServerHost });

        // An expired link is refused locally and never sent to the console.
        if (req.IsExpired(DateTimeOffset.UtcNow))
        {
            MessageBox.Show(
                "This enrollment link has expired. Ask your IT team for a new link.",
                "BravoVel — link to your organisation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A company set by policy outranks the link.
        var pinned = EnrollmentLink.ManagedCompany().CompanyId;
        // The policy company is compared exactly, so a link to any other ID is refused.
        if (pinned is not null && pinned != req.CompanyId)
        {
            MessageBox.Show(
                $"Your organisation's policy links this PC to company {pinned}, so this link cannot be used here.",
                "BravoVel — link to your organisation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Already linked to this company: say so rather than re-confirming.
        if (_company.IsLinked && _company.State.Id == req.CompanyId)
        {
            MessageBox.Show(
                $"This PC is already linked to {_company.State.Name ?? req.CompanyId}. Nothing to do.",
                "BravoVel — link to your organisation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_company.IsLinked && _company.IsLocked(DateTime.UtcNow))
        {
            MessageBox.Show(
                $"This PC is managed by {_company.State.Name ?? _company.State.Id}." +
                " To move it to another company, unlink it first in Settings → Company" +
                " (that needs the override password from your administrator).",
                "BravoVel — link to your organisation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var prompt =
            "Link this PC to your organisation's BravoVel console?\n\n" +
            $"Company ID: {req.CompanyId}\n" +
            $"Console: {req.ServerHost}\n" +
            $"Link valid until: {req.ExpiresAt.ToLocalTime():g}" +
            (_company.IsLinked ? $"\n\nIt replaces the current link to {_company.State.Name ?? _company.State.Id}." : "") +
            "\n\n" +
            "Your organisation will set BravoVel's protection on this PC and receive " +
            "its name and daily detection counts. What you type, paste or upload is never sent.";

        // No is the default button, so pressing Enter does not link the PC.
        var answer = MessageBox.Show(prompt, "BravoVel — link to your organisation",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

        if (answer != MessageBoxResult.Yes)
        {
            OpsLog.Info("enroll.declined", new { company = req.CompanyId });
            return;
        }

        // Only this path passes the invitation token; the policy path links without one.
        var result = await _company.LinkAsync(req.CompanyId, req.Server, token: req.Token);

        if (result.Ok)
        {
            OpsLog.Info("enroll.linked", new { company = req.CompanyId });
            MessageBox.Show(
                $"This PC is now linked to {_company.State.Name ?? req.CompanyId}. " +
                "Your organisation's BravoVel settings apply from now on.",
                "BravoVel — link to your organisation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Known error codes get fixed wording; any other code shows the console's own message.
        var message = result.Error switch
        {
            "enrollment_expired" => "This enrollment link has expired. Ask your IT team for a new link.",
            "enrollment_revoked" => "Your IT team has replaced this enrollment link. Ask them for the current link.",
            "invalid_enrollment" => "This enrollment link is not valid. Ask your IT team for a new link.",
            _ => result.Message,
        };
        OpsLog.Warn("enroll.linkFailed", new { company = req.CompanyId, result.Error });
        MessageBox.Show($"BravoVel could not link this PC.\n\n{message}",
            "BravoVel — link to your organisation",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void InitFamily()
    {
        _family.Load();
        _family.PolicyBand = FamilyPolicyBand;
        try
        {
            // If loading fails, _age stays null, which keeps FamilyOn false. The monitor below is
            // still created.
            _age = AgeGuard.LoadDefault();
            var eff = _family.Effective();
            OpsLog.Info("family.loaded", new { version = _age.Version, on = eff.On, band = eff.Band, source = eff.Source });
        }
        catch (Exception ex)
        {
            OpsLog.Error("family.loadFailed", ex);
        }

        _familyMon = new FamilyMonitor(FamilyState, ProcessContext.Current, Heartbeat.Cached,
            new FamilyFieldReader { Keys = new AppFamilyKeys(this) }, true, null)
        {
            Blocked = OnFamilyBlocked,
            ShowBlock = ShowFamilyBlock,
            ShowNote = ShowFamilyNote,
        };
    }

    private bool FamilyOn(out FamilyEffective eff)
    {
        eff = _family.Effective();
        return _age != null && eff.On;
    }

    private bool IsAiInput(MonitorContext ctx) =>
        _age != null && (_age.IsAiApp(ctx.EffectiveApp) ||
                         _age.IsAiApp(ctx.ForegroundProcess) ||
                         _age.IsAiApp(ctx.FocusProcess));

    /// <summary>Should the Enter-decider run at all? (No process read unless unsure.)</summary>
    private bool FamilyWantsEnter(ref MonitorContext ctx)
    {
        if (_familyMon == null || !FamilyOn(out var eff)) return false;
        // Once Enter interception is known to be broken, the family screen does not try to decide
        // Enter.
        if (_injectBroken.Contains(InterceptKind.EnterPrompt)) return false;
        // The context is read from the process only when the caller's is empty or names no app.
        // Through ref, the caller gets the context that was read.
        if (ReferenceEquals(ctx, MonitorContext.Empty) || ctx.EffectiveApp == null)
            ctx = ProcessContext.Current();
        return _familyMon.WantsEnter(ctx, ProcessContext.FocusWindow(), IsAiInput(ctx));
    }

    /// <summary>Does the family account screen the focused box right now?</summary>
    private bool FamilyApplies(MonitorContext ctx, FocusSnapshot snap) =>
        _familyMon != null && FamilyOn(out _) && _familyMon.Scope(ctx, snap.FocusHwnd) == FamilyInput.Apply;

    /// <summary>
    /// The age screen on the typed text. A check that fails lets the text
    /// through; a pass with support offers the resources as a note.
    /// </summary>
    private bool FamilyBlocks(string text, MonitorContext ctx, FocusSnapshot snap)
    {
        if (!FamilyOn(out var eff) || !FamilyApplies(ctx, snap)) return false;

        AgeResult r;
        // A failing check lets the text through rather than blocking it.
        try { r = _age!.Check(text, eff.Band, eff.Unlocked); }
        catch (Exception ex)
        {
            OpsLog.Error("family.check-error", ex);
            return false;
        }
        if (!r.Blocked)
        {
            // The support note is queued at Background priority instead of opening inside the send
            // handling, and only when NoteAtSend allows it.
            if (r.Support && _familyMon!.NoteAtSend())
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    () => ShowFamily(r, support: true));
            return false;
        }
        FamilyBlockAtSend(r);
        return true;
    }

    /// <summary>
    /// Has the family monitor already blocked the focused box? Then the
    /// block is shown again, with the last result if there is one.
    /// </summary>
    private bool FamilyHeldBlocked(FocusSnapshot snap)
    {
        if (_familyMon == null || !FamilyOn(out _) || !_familyMon.BlockedAt(snap.FocusHwnd)) return false;
        // Without a stored result, a bare blocked result stands in, so the block window still
        // opens.
        FamilyBlockAtSend(_familyMon.LastBlock ?? new AgeResult(true, null, null, false, false, false));
        return true;
    }

    /// <summary>
    /// The message is removed from the focused box, then the block window
    /// goes up and the focus is restored when it closes.
    /// </summary>
    private void FamilyBlockAtSend(AgeResult r)
    {
        NoteFamilyBlock(r, "enter");
        // The block is logged before removal. A failed removal is logged, and the block window
        // still appears.
        try { _familyMon!.RemoveAtSend(r); }
        catch (Exception ex) { OpsLog.Error("family.remove-error", ex); }
        // Focus is captured after the text is removed. ShowFamily blocks on a modal dialog, so
        // Restore runs once the dialog has closed.
        var snap = FocusSnapshot.Capture();
        ShowFamily(r, support: false);
        snap.Restore();
    }

    /// <summary>One log line + one history row per intervention.</summary>
    private void NoteFamilyBlock(AgeResult r, string via)
    {
        OpsLog.Info("family.blocked", new { category = r.Category, via });
        // Each intervention is recorded with severity "high", one item, the category "family" and
        // the detector "age_" plus the result's category.
        _history.Add(NewEvent(Loc.T("family.title"), "", "age_block", "high", 1,
            new() { "family" }, new() { "age_" + r.Category }, ""));
    }

    /// <summary>
    /// The family window, on the UI thread. A block is a modal dialog, one
    /// at a time; the support note opens non-modal and without focus.
    /// </summary>
    private void ShowFamily(AgeResult r, bool support)
    {
        try
        {
            if (support)
            {
                // The note never opens over a block or beside another note.
                if (_familyWindowOpen || _familyNote != null) return;
                var w = new FamilyWindow(_age!, r, _family, support: true) { ShowActivated = false };
                w.Closed += (_, _) => _familyNote = null;
                _familyNote = w;
                w.Show();
                return;
            }
            // One block at a time: a second one cannot appear over the first.
            if (_familyWindowOpen) return;
            _familyNote?.Close();                       // the note goes away with the block
            // The flag is set before ShowDialog, because its nested message loop can bring a
            // second block here. The finally clears the flag even if the window throws.
            _familyWindowOpen = true;
            try
            {
                _ = new FamilyWindow(_age!, r, _family, support: false).ShowDialog();
            }
            finally { _familyWindowOpen = false; }
        }
        catch (Exception ex) { OpsLog.Error("family.window-error", ex); }
    }

    /// <summary>
    /// What the pause switch actually uses: the company's pause policy with
    /// this machine's overrides applied, read at the moment of use.
    /// </summary>
    private SitePausePolicy PausePolicyNow =>
        SitePausePolicy.WithOverrides(_company?.PausePolicy(ForceRedaction) ?? SitePausePolicy.Default,
            ForceRedaction, _policy.DisableOverride);

    private void InitSitePauses()
    {
        // Read whatever the browsers wrote while BravoVel was not running.
        MergeSharedPauses();

        _pauseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _pauseTimer.Tick += (_, _) => PauseTick();
        _pauseTimer.Start();
    }

    /// <summary>
    /// Expire elapsed pauses. A pause that has run out must stop being a pause
    /// even if nobody reads the timestamps again.
    /// </summary>
    private void PauseTick()
    {
        try
        {
            MergeSharedPauses();            // a browser may have paused us meanwhile
            // The settings are copied, pruned, and replaced with a clone, never changed in place.
            // They are written only when Prune removed something.
            var paused = new Dictionary<string, SitePauseEntry>(_settings.Current.PausedTargets, StringComparer.Ordinal);
            if (SitePauses.Prune(paused, SharedIo.NowMs(), SitePauses.CurrentBootAt()) > 0)
            {
                var next = _settings.Current.Clone();
                next.PausedTargets = paused;
                _settings.Replace(next);
                OpsLog.Info("sitePause.expired", new { remaining = paused.Count });
            }

            // The indicator must follow the pause; nothing else refreshes it
            // between clicks.
            if (CurrentTargetPaused() != _pauseShownPaused)
                UpdateIndicators();
        }
        catch (Exception ex) { OpsLog.Error("sitePause.tickFailed", ex); }
    }

    /// <summary>
    /// Pull site pause entries the browsers wrote into our settings. Runs
    /// at start and on every pause tick.
    /// </summary>
    private void MergeSharedPauses()
    {
        try
        {
            var shared = SharedSitePauses.Read();
            // An empty shared set writes nothing.
            if (shared.Count == 0) return;

            var paused = new Dictionary<string, SitePauseEntry>(_settings.Current.PausedTargets, StringComparer.Ordinal);
            var changed = SitePauses.Merge(paused, shared, true);
            if (changed.Count == 0) return;

            var next = _settings.Current.Clone();
            next.PausedTargets = paused;
            _settings.Replace(next);
            OpsLog.Info("sitePause.fromBrowser", new { keys = changed });

            // At start-up, the merge runs before the tray exists.
            if (_tray is not null)              // not before the tray exists
            {
                RebuildTrayMenu();              // the Pause submenu checkmark
                UpdateIndicators();
            }
        }
        catch (Exception ex) { OpsLog.Error("sitePause.mergeFailed", ex); }
    }
}
