using System.Windows;
using System.Windows.Interop;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Interop;
using BravoVel.Desktop.Services;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using F = System.Windows.Forms;

namespace BravoVel.Desktop.UI;

public sealed partial class App : WpfApplication, IClipSyncHost
{
    /// "Not sensitive" — just that one time. Beyond it: snooze, or add the values to the allowlist.
    private AlertResult ResolveNotSensitive(AlertResult choice, DetectionResult result, string appName, bool maskEdit = false)
    {
        choice = ApplyAlertPause(choice, appName);
        if (choice == AlertResult.Snoozed)
        {
            var updated = _settings.Current.Clone();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Drop expired snoozes before adding new ones. A value of -1 never expires, so those
            // entries stay.
            foreach (var key in updated.Snoozes.Where(kv => kv.Value != -1 && kv.Value < now).Select(kv => kv.Key).ToList()) updated.Snoozes.Remove(key);
            // Keys take the form "det:{detector}@{normalized app}". A snooze of N minutes stores
            // an absolute expiry in Unix milliseconds, so 15 minutes becomes now + 900000. A value
            // of -1 keeps the snooze until removed.
            foreach (var (detectorId, forMinutes) in _lastSnoozes)
                updated.Snoozes[$"det:{detectorId}@{MonitorPolicy.Normalize(appName)}"] = forMinutes == -1 ? -1 : now + (long)forMinutes * 60_000L;
            _settings.Replace(updated);
            OpsLog.Info("snooze", new { app = appName, detectors = _lastSnoozes.Select(s => s.Detector).ToArray() });
            // Re-asking can name a new finding — resolve it like a fresh alert.
            var rest = result.WithoutSnoozed(updated, appName);
            // Every remaining finding is snoozed, so the text goes out without a further prompt.
            if (!rest.HasFindings) return AlertResult.SendAnyway;
            // Recurses until no findings remain or the user picks something other than snooze.
            // Each round snoozes more detectors, so the finding set only shrinks.
            return ResolveNotSensitive(ShowAlert(rest, appName, maskEdit), rest, appName, maskEdit);
        }
        // Anything but NotSensitive, including the result of the pause check, passes through
        // unchanged.
        if (choice != AlertResult.NotSensitive) return choice;

        // The length is clamped to the end of the text so a finding that overruns it cannot throw.
        // Values are trimmed, empty ones are dropped, and each is capped at 500 characters.
        var values = result.Findings
            .Select(f => result.OriginalText.Substring(f.Start, Math.Min(f.Length, result.OriginalText.Length - f.Start)).Trim())
            .Where(v => v.Length > 0).Select(v => v.Length > 500 ? v[..500] : v).ToList();
        var s = _settings.Current.Clone();
        // Existing entries come first and duplicates are compared ignoring case, so re-adding
        // "ABC" when "abc" is listed changes nothing.
        s.Allowlist = s.Allowlist.Concat(values).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _settings.Replace(s);
        // Runs after Replace so the detector is rebuilt from settings that already hold the new
        // allowlist entries.
        ConfigureDetector();
        OpsLog.Info("allowlist.add", new { app = appName, severity = "warning", values = values.Count });  // count, not values
        Log(appName, "allowlisted", result);
        return AlertResult.SendAnyway;
    }

    /// Redact a document the user picks; the result goes to a new file.
    private void RedactDocument()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("redact.pick"),
            Filter = DocumentRedactor.FileFilter,
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true) return;
        var path = dlg.FileName;
        // Categories and packs are read on the UI thread before the background scan, so the scan
        // works on this snapshot.
        var cats = EnabledCategories();
        var packs = EnabledPacks();
        _tray.ShowBalloonTip(3000, "BravoVel", Loc.T("redact.working", Path.GetFileName(path)),
            F.ToolTipIcon.Info);

        Task.Run(() =>
        {
            try
            {
                // Redaction scans down to Severity.Low whatever the user's minimum severity is.
                var report = DocumentRedactor.Redact(path,
                    t => _detector.Scan(t, cats, Severity.Low, packs), _detector);
                // The result is shown through the dispatcher because the scan runs off the UI
                // thread.
                Dispatcher.BeginInvoke(() =>
                {
                    // Lists the four detectors with the most hits, for example "email ×12, phone
                    // ×3".
                    var summary = string.Join(", ",
                        report.ByDetector.OrderByDescending(kv => kv.Value).Take(4)
                            .Select(kv => $"{kv.Key} ×{kv.Value}"));
                    var msg = report.Count == 0
                        ? Loc.T("redact.none", Path.GetFileName(report.OutputPath))
                        : Loc.T("redact.done", report.Count, Path.GetFileName(report.OutputPath))
                          + (summary.Length > 0 ? $"\n{summary}" : "");
                    if (report.Note != null) msg += $"\n{report.Note}";
                    if (MessageBox.Show($"{msg}\n\n{Loc.T("redact.openFolder")}", "BravoVel",
                            MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // "/select," opens Explorer with the new file highlighted. The quotes keep
                        // paths with spaces intact.
                        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{report.OutputPath}\""); }
                        catch { /* best effort */ }
                    }
                });
            }
            catch (Exception ex)
            {
                // What the user needs to hear: plain language, never a stack trace.
                var why = ex is InvalidOperationException ? ex.Message : Loc.T("redact.failed");
                // An InvalidOperationException carries a message meant for the user. Only other
                // exceptions reach the ops log.
                if (ex is not InvalidOperationException) OpsLog.Error("document.redact-error", ex);
                Dispatcher.BeginInvoke(() =>
                    MessageBox.Show(why, "BravoVel",
                        MessageBoxButton.OK, MessageBoxImage.Warning));
            }
        });
    }

    AlertResult ShowAlert(DetectionResult result, string appName, bool maskEdit = false)
    {
        // Masking is forced by policy or by AlwaysMask. alwaysMaskByUser is set only when AlwaysMask is
        // a local preference that policy does not enforce.
        var window = new AlertWindow(result, _rules, appName, ForceRedaction || _policy.DisableOverride || _settings.Current.AlwaysMask, _currentTitle, _policy,
            offerMaskEdit: maskEdit, alwaysMaskByUser: _settings.Current.AlwaysMask && !ForceRedaction && !_policy.DisableOverride)
        {
            RequireReason = _company.RequireOverrideReason,
            PauseModes = AlertPauseModes(),
            ReasonScrubber = t =>
            {
                // The override reason is scanned down to Severity.Low and masked before it is
                // stored.
                var rr = _detector.Scan(t, EnabledCategories(), Severity.Low, EnabledPacks());
                return rr.HasFindings ? _detector.Mask(rr) : t;
            },
        };
        window.ShowDialog();
        // These fields are read after the dialog closes. ResolveNotSensitive uses _lastSnoozes,
        // and Log uses _lastReason.
        _lastSnoozes = window.Snoozes.ToList();
        _lastPauseMode = window.PauseMode;
        _lastPauseSecurity = window.PauseSecurity;
        _lastReason = window.Result == AlertResult.SendAnyway ? window.OverrideReason : null;
        return window.Result;
    }

    void Log(string app, string action, DetectionResult result, string? method = null)
    {
        var e = NewEvent(app, _currentTitle, action, result.MaxSeverity.Label(), result.Findings.Count,
            result.ByCategory().Select(g => g.Key).Distinct().ToList(),
            result.Findings.Select(f => f.DetectorId).Distinct().ToList(),
            string.Join(", ", result.Findings.Take(4).Select(f => $"{f.DetectorId}:{f.MaskedPreview}")));
        // A reason is recorded only on "overridden" events.
        if (action == "overridden" && !string.IsNullOrEmpty(_lastReason)) e.OverrideReason = _lastReason;
        if (method is not null) e.Method = method;
        // Cleared on every Log so one override's reason can never attach to a later event.
        _lastReason = null;
        _history.Add(e);
    }

    /// Policy fields are snapshotted from the policy in force.
    HistoryEvent NewEvent(string app, string? title, string action, string severity, int count,
        List<string> categories, List<string> detectorIds, string maskedPreview) => new()
    {
        App = app,
        WindowTitle = title,
        Action = action,
        Severity = severity,
        Count = count,
        Categories = categories,
        DetectorIds = detectorIds,
        MaskedPreview = maskedPreview,
        PolicyForceRedaction = _policy.ForceRedaction,
        PolicyDisableOverride = _policy.DisableOverride,
        AppVersion = AppInfo.Version,
        RulesVersion = _rules.Version,
    };

    // MARK: clipboard

    void OnClipboardChanged()
    {
        // Runs before the guard checks, so it sees every clipboard change even with the guard off.
        ClipSyncOnClipboardChanged();
        if (!_settings.Current.ClipboardGuard) return;
        if (!Protecting) return;
        // Ours (tokens / sanitized copy / cache restore) — clipboard watchers re-read it.
        if (DateTime.UtcNow < _ignoreClipboardUntil) return;
        try
        {
            if (!WpfClipboard.ContainsText()) return;
            var text = WpfClipboard.GetText();
            // Repeat notifications for the same text are skipped. String hashes are only stable
            // within this process, which is enough for an in-memory comparison.
            var hash = text.GetHashCode().ToString();
            if (hash == _lastClipboardHash) return;
            _lastClipboardHash = hash;
            var finance = EnabledPacks().Contains("finance");
            var threat = _clipAnalyzer.Analyze(text, finance);
            if (threat.Kind == ClipThreatKind.None) return;
            // The evidence carries secret text that was never meant to be pasted
            // anywhere — least of all into the audit trail (MaskedPreview's contract).
            threat = threat with { Detail = MaskSecrets(threat.Detail) };
            // Any other threat kind is reported as a suspicious URL.
            var (cat, detId) = threat.Kind switch
            {
                ClipThreatKind.MaliciousCommand => ("secret", "clipboard_malicious_command"),
                ClipThreatKind.BecFraud => ("financial", "bec_payment_fraud"),
                _ => ("network", "clipboard_suspicious_url"),
            };
            var title = Foreground.WindowTitle(HistoryStore.MaxTitle);
            var source = Foreground.ProcessName() ?? "clipboard";
            if (IsPausedFor(source, true))
                return;
            // When heartbeats show the source is already being handled, only an ops log line is
            // written and no toast is shown.
            if (Heartbeat.ShouldSkipClipboardToast(Heartbeat.ReadAll(), DateTimeOffset.UtcNow, source))
            {
                OpsLog.Info("clipboard-skipped-extension-active", new { source, kind = threat.Kind.ToString() });
                return;
            }

            // Shared by the toast and the details window. It logs a high-severity
            // "blocked-clipboard" event with the already-masked detail.
            void ClearAndLog()
            {
                // A failed Clear still writes the event.
                try { WpfClipboard.Clear(); } catch { }
                _history.Add(NewEvent(source, title, "blocked-clipboard", "high", 1, [cat], [detId], threat.Detail));
            }

            var toast = new ClipboardToast(threat,
                ClearAndLog,
                () => ShowClipDetails(threat, source, title, ClearAndLog));
            toast.Show();
        }
        catch { /* no clipboard access (e.g. another process holds it) */ }
    }

    /// Sensitive text must never survive into the audit trail.
    string MaskSecrets(string text)
    {
        try
        {
            var r = _detector.Scan(text);
            return r.HasFindings ? _detector.Mask(r) : text;
        }
        catch { return text; }
    }

    /// What was on the clipboard and where it came from. The record is already masked.
    void ShowClipDetails(ClipThreat threat, string source, string? title, Action clearAndLog)
        => EventDetailWindow.Open(EventDetail.FromClipThreat(threat, threat.Detail, source, title, _rules, _policy, clearAndLog));

    void OnForegroundOrMove(IntPtr hwnd)
    {
        // One foreground change fires several events in a burst — each of them would
        // rebuild the border. Coalesce the burst: one refresh on the next dispatcher
        // turn, reading the CURRENT foreground — queued callers simply skip a refresh
        // that is already on its way.
        if (Interlocked.Exchange(ref _borderRefreshQueued, 1) == 1) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Reset before the refresh, so a change arriving during it queues another refresh.
            Interlocked.Exchange(ref _borderRefreshQueued, 0);
            // Reads the foreground now; the hwnd that triggered the call may already be stale.
            RefreshForeground(Foreground.Window());
        });
    }

    void RefreshForeground(IntPtr hwnd)
    {
        try
        {
            // EffectiveApp, not the raw owning process — a Chrome Web App would
            // otherwise show as "chrome".
            var p = ProcessContext.Current().EffectiveApp;
            if (!string.IsNullOrEmpty(p) && !MonitorPolicy.IsSelf(p)
                && !MonitorPolicy.IsWebViewHost(p) && !p.Equals("explorer", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase))
            {
                // The AI check runs only when the app changes. Returning to the same AI app within
                // 30 minutes is not noted again.
                if (!p.Equals(_lastForegroundApp, StringComparison.OrdinalIgnoreCase))
                {
                    // Check-in, not "AI was used": at most once per 30 minutes per AI app.
                    if (CompanyLink.AiAppOf(p) is { } aiApp
                        && (!_aiVisitAt.TryGetValue(aiApp, out var seen) || DateTime.UtcNow - seen > TimeSpan.FromMinutes(30)))
                    {
                        _aiVisitAt[aiApp] = DateTime.UtcNow;
                        _company.NoteAiUse(p, prompt: false);
                    }
                }
                // Updated only for real apps. A switch to BravoVel, Explorer or the shell and
                // back does not count as a new visit.
                _lastForegroundApp = p;
            }
        }
        catch { /* process exited, no rights */ }
        // Runs even when the process lookup failed.
        CheckPauseIndicator();
        RefreshBorder(hwnd);
    }

    void RefreshBorder(IntPtr hwnd)
    {
        if (_overlay is null) return;
        var mode = _settings.Current.BorderMode;
        if (mode == BorderMode.Off) { _overlay.Hide(); return; }
        var fg = Foreground.Window();
        if (fg == IntPtr.Zero) { _overlay.Hide(); return; }

        var match = CurrentMatch(out var ctx);
        // Only listed apps and the browser fallback get a border.
        if (match is not (MonitorMatch.Listed or MonitorMatch.BrowserFallback))
        { _overlay.Hide(); return; }   // not on the list — no border, no judgement, nothing drawn

        // A covering browser window owns that spot on screen.
        if (CoveredBrowserFor(ctx) != null) { _overlay.Hide(); return; }

        // A paused target reads amber: protection is on its way back.
        var color = (Protecting && CurrentTargetPaused())
            ? Theme.Hex("#f59e0b")
            : Protecting ? Theme.Hex(_settings.Current.BorderColorProtecting)
            : Theme.Hex(_settings.Current.BorderColorUnprotected);
        NativeMethods.RECT r;
        // WholeScreen outlines the monitor holding the window. Otherwise the DWM frame bounds are
        // used, falling back to GetWindowRect. If both fail the overlay is hidden.
        if (mode == BorderMode.WholeScreen)
        {
            var b = System.Windows.Forms.Screen.FromHandle(fg).Bounds;
            r = new NativeMethods.RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
        }
        else if (NativeMethods.DwmGetWindowAttribute(fg, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
            out r, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>()) != 0
            && !NativeMethods.GetWindowRect(fg, out r)) { _overlay.Hide(); return; }
        _overlay.ShowAround(r, color);
    }

    List<string> ProtectedLabels()
        => SensitivityLabels.Effective(_policy.ProtectedLabels, _settings.Current.ProtectedLabels);

    /// The admin policy wins; the local choice applies only while it says nothing.
    DeviceMode UsbMode => DeviceControl.ParseMode(_policy.UsbMode ?? _settings.Current.UsbMode);
    DeviceMode PrintMode => DeviceControl.ParseMode(_policy.PrintMode ?? _settings.Current.PrintMode);
    /// <summary>
    /// Unlike the modes, the policy and local lists are combined rather than one overriding the
    /// other.
    /// </summary>
    IEnumerable<string> PrintBlockedApps() => (_policy.PrintBlockedApps ?? []).Concat(_settings.Current.PrintBlockedApps);

    /// A finding set synthesised from sensitivity labels, not scanned from content.
    internal static DetectionResult LabelResult(IEnumerable<(string file, List<SensitivityLabel> labels)> files) => new()
    {
        OriginalText = "",  // a label names a category, never the document
        Findings = files.SelectMany(f => f.labels).GroupBy(l => l.Id).Select(g => SensitivityLabels.ToFinding(g.First())).ToList(),
    };

    /// Labelled files on a paste are held for the user's decision.
    bool PasteLabelGate(ref List<string> files, string appName, FocusSnapshot snap)
    {
        var protectedNames = ProtectedLabels();
        // With no protected labels configured, or no files, the paste goes ahead unchecked.
        if (protectedNames.Count == 0 || files.Count == 0) return true;
        var marked = files
            .Select(f => (file: f, labels: SensitivityLabels.Protected(SensitivityLabels.FromFile(f), protectedNames)))
            .Where(x => x.labels.Count > 0).ToList();
        if (marked.Count == 0) return true;
        var result = LabelResult(marked);
        OpsLog.Info("paste.label", new { app = appName, files = files.Count, labelled = marked.Count });

        var window = new AlertWindow(result, _rules, appName, ForceRedaction || _policy.DisableOverride || _settings.Current.AlwaysMask, _currentTitle, _policy, labelMode: true,
            offerMaskEdit: false, alwaysMaskByUser: _settings.Current.AlwaysMask && !ForceRedaction && !_policy.DisableOverride);
        window.ShowDialog();

        switch (window.Result)
        {
            case AlertResult.SendAnyway:
                Log(appName, "overridden", result);
                break;
            case AlertResult.RemoveFile:
            {
                // Paths are compared ignoring case, as Windows paths are.
                var skip = marked.Select(h => h.file).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Log(appName, "removed", result);
                var allowed = files.Where(f => !skip.Contains(f)).ToList();
                // Every file is labelled, so nothing is left to paste.
                if (allowed.Count == 0)
                {
                    snap.Restore();
                    Balloon(Loc.T("label.removedAll"));
                    return false;
                }
                // The user's clipboard is saved so AfterPastePipeline can put it back once the
                // reduced list has been pasted.
                var before = SaveClipboard();
                var list = new System.Collections.Specialized.StringCollection();
                list.AddRange(allowed.ToArray());
                // Keeps the clipboard guard from treating our own file list as a new copy.
                _ignoreClipboardUntil = DateTime.UtcNow.AddSeconds(4);
                try { WpfClipboard.SetFileDropList(list); }
                catch { snap.Restore(); return false; }
                // Set only after the clipboard was replaced; on failure there is nothing to
                // restore.
                _pasteClipboardRestore = before;
                // Through ref, the caller pastes only the remaining files.
                files = allowed;
                Balloon(Loc.T("label.removedOne"));
                break;
            }
            default:
                Log(appName, "cancelled", result);
                snap.Restore();
                return false;
        }
        if (RestoreFocus(snap, appName, "paste.label")) return true;
        // Focus could not be restored, so this paste is blocked. The user's next paste within 60
        // seconds goes through without a new prompt.
        _allowOnce[InterceptKind.PasteClipboard] = DateTime.UtcNow.AddSeconds(60);
        Balloon(Loc.T("tray.focusLostPaste", appName));
        return false;
    }

    /// Put the user's clipboard back once the paste has consumed the sanitized one — but not
    /// when "paste anyway" is pending (_allowOnce).
    void AfterPastePipeline()
    {
        var saved = _pasteClipboardRestore;
        _pasteClipboardRestore = null;
        if (saved is null || _allowOnce.ContainsKey(InterceptKind.PasteClipboard)) return;
        _ignoreClipboardUntil = DateTime.UtcNow.AddSeconds(4);
        // 2.5 s gives the target app time to read the sanitized clipboard. The 4 s ignore window
        // outlasts it, so the restore itself is not scanned.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // With copy set to true the data stays on the clipboard after this process exits.
            try { WpfClipboard.SetDataObject(saved, true); } catch { }
        };
        t.Start();
    }

    // MARK: device control — removable media and the print spool

    /// Start or stop device enforcement to match the effective mode and the pause.
    void ApplyDeviceControl()
    {
        try
        {
            var on = Protecting;
            // Only on/off is handled here. A running watcher is not restarted when the mode
            // changes between non-Off values.
            if (on && UsbMode != DeviceMode.Off)
            {
                if (_usb == null)
                {
                    _usb = new RemovableDriveWatcher
                    {
                        IsSupported = p => FileScanner.IsScannable(p) || SensitivityLabels.CanCarryLabel(p),
                        FileReady = OnRemovableFile,
                    };
                    _usb.Start();
                    OpsLog.Info("usb.mode", new { mode = DeviceControl.Name(UsbMode) });
                }
            }
            else if (_usb != null)
            {
                _usb.Dispose();
                _usb = null;
            }
            if (on && PrintMode != DeviceMode.Off)
            {
                if (_print == null)
                {
                    _print = new PrintWatcher
                    {
                        CurrentApp = () => _lastForegroundApp ?? "",
                        HoldWhileChecking = job => PrintMode == DeviceMode.Block && PrintAppWatched(job.App),
                        Decide = DecidePrintJob,
                        Done = (job, action, cancelled) => Dispatcher.BeginInvoke(() => OnPrintDone(job, action, cancelled)),
                    };
                    _print.Start();
                    OpsLog.Info("print.mode", new { mode = DeviceControl.Name(PrintMode) });
                }
            }
            else if (_print != null)
            {
                _print.Dispose();
                _print = null;
            }
        }
        catch (Exception e) { OpsLog.Error("device.apply-failed", e); }
    }

    void StopDeviceControl()
    {
        try
        {
            _usb?.Dispose();
            _usb = null;
            _print?.Dispose();
            _print = null;
        }
        catch { }
    }

    /// Scan one file once; `where` names the caller for the diagnostic only, never for behaviour.
    (ScannedFile scan, DetectionResult result, List<SensitivityLabel> labels) CheckFile(string path, string where)
    {
        var f = FileScanner.Scan(path);
        // A file with no extracted text is not scanned. Unlike redaction, this scan uses the
        // user's minimum severity.
        var r = f.Text.Length > 0 ? _detector.Scan(f.Text, EnabledCategories(), _settings.Current.MinSeverityEnum, EnabledPacks()) : new DetectionResult();
        var labels = SensitivityLabels.Protected(f.Labels, ProtectedLabels());
        // The outcome FACT, never the contents: what was read, how big, what it holds.
        OpsLog.Info(where + ".file-checked", new
        {
            ext = Path.GetExtension(path).ToLowerInvariant(),
            chars = f.Text.Length,
            findings = r.Findings.Count,
            labels = f.Labels.Count,
            protectedLabels = labels.Count,
        });
        return (f, r, labels);
    }
}
