using System.Runtime.InteropServices;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Poll-based print interception. Once a second the watcher enumerates every
/// printer's queue (local and connected) and examines only jobs it has not
/// seen before. Jobs already sitting in the queues when watching starts are
/// recorded as seen and left alone.
///
/// Examining a job means: optionally pause it, ask <see cref="Decide"/> what
/// to do, cancel it when the answer is Block, and otherwise resume it if it
/// was paused.
/// </summary>
public sealed class PrintWatcher : IDisposable
{
    /// <summary>How often every printer's queue is enumerated.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Fires the first poll at once and then every PollInterval on thread-pool threads, so Poll
    /// guards itself against overlapping ticks.
    /// </summary>
    System.Threading.Timer? _timer;
    // Jobs already examined, by printer|spooler-id — a job is examined once.
    readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    // Skip the first poll: jobs already in the queue when watching starts are
    // only recorded as seen, not examined.
    bool _primed;
    // Guards against a poll starting while the previous one is still running.
    int _busy;

    /// <summary>Name of the app that owns the foreground window — for the event log.</summary>
    public Func<string> CurrentApp { get; set; } = () => "";

    /// <summary>Pause a job while its content is being checked?</summary>
    public Func<PrintJobInfo, bool> HoldWhileChecking { get; set; } = _ => false;

    public Func<PrintJobInfo, DeviceAction> Decide { get; set; } = _ => DeviceAction.None;
    /// <summary>Runs once per examined job, on the poller thread.</summary>
    public Action<PrintJobInfo, DeviceAction, bool>? Done { get; set; }

    public bool Running => _timer != null;

    public void Start()
    {
        if (_timer != null) return;
        _primed = false;
        // Started only once assigned, so the first tick never sees a null timer and quits.
        _timer = new System.Threading.Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
        _timer.Change(TimeSpan.Zero, PollInterval);
        OpsLog.Info("print.watch-started");
    }

    public void Stop()
    {
        var t = _timer; _timer = null;
        t?.Dispose();
        lock (_seen) _seen.Clear();
        if (t != null) OpsLog.Info("print.watch-stopped");
    }

    public void Dispose() => Stop();

    // ------------------------------------------------------------ poll

    void Poll()
    {
        // A tick already queued when Stop ran sees the null timer and does nothing. _busy drops a
        // tick that lands while the previous poll is still running instead of queueing it.
        if (_timer == null || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var user = Environment.UserName;
            var live = new List<PrintJobInfo>();
            foreach (var p in Printers())
                live.AddRange(Jobs(p).Where(j =>
                    string.IsNullOrEmpty(j.User) || j.User.Equals(user, StringComparison.OrdinalIgnoreCase)));

            List<PrintJobInfo> fresh;
            lock (_seen)
            {
                // Forget jobs that have left the queue; keep only ones not seen before.
                var liveKeys = live.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A key is forgotten once its job leaves the queue, so _seen only grows with the
                // live queue size.
                _seen.RemoveWhere(k => !liveKeys.Contains(k));
                fresh = live.Where(j => _seen.Add(Key(j))).ToList();
            }
            // The first pass has already added every current job to _seen, so jobs queued before
            // Start never become fresh later.
            if (!_primed) { _primed = true; return; }  // startup pass only records the queue
            if (fresh.Count == 0) return;

            var app = SafeApp();
            foreach (var j in fresh) Handle(j with { App = app });
        }
        catch (Exception ex) { OpsLog.Error("print.poll-failed", ex); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    string SafeApp() { try { return CurrentApp() ?? ""; } catch { return ""; } }

    /// <summary>
    /// Spooler job ids are numbered per printer, so the printer name is part of the key. For
    /// example, printer "P1" job 12 gives "P1|12".
    /// </summary>
    static string Key(PrintJobInfo j) => j.Printer + "|" + j.JobId;

    // ---------------------------------------------------------- decide

    void Handle(PrintJobInfo job)
    {
        // Paused while the content is checked, so a slow check can't race
        // the job to the printer.
        var held = false;
        var action = DeviceAction.None;
        var blocked = false;
        try
        {
            if (HoldWhileChecking(job))
                held = Control(job, JOB_CONTROL_PAUSE);
            action = Decide(job);
            if (action == DeviceAction.Block)
                blocked = Control(job, JOB_CONTROL_CANCEL);
        }
        catch (Exception ex) { OpsLog.Error("print.decide-failed", ex); }
        finally
        {
            // Resumes only a job this watcher paused and did not cancel. Being in finally, it also
            // runs when Decide or the cancel throws, so a failed check never leaves a job paused.
            if (held && !blocked) Control(job, JOB_CONTROL_RESUME);
        }
        // If Decide threw, action is still None here and the job was released.
        OpsLog.Info("print.job", new { action = action.ToString().ToLowerInvariant(), held, blocked, app = job.App });
        try { Done?.Invoke(job, action, blocked); } catch { }
    }

    // -------------------------------------------------------- win32

    const uint PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;
    /// <summary>
    /// SetJob command codes. With level 0 and a null job pointer, SetJobW applies only the command.
    /// </summary>
    const uint JOB_CONTROL_PAUSE = 1, JOB_CONTROL_RESUME = 2, JOB_CONTROL_CANCEL = 3;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_INFO_4 { public IntPtr pPrinterName, pServerName; public uint Attributes; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JOB_INFO_1
    {
        public uint JobId;
        public IntPtr pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public SYSTEMTIME Submitted;
    }
    [StructLayout(LayoutKind.Sequential)] struct SYSTEMTIME { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumPrintersW(uint flags, string? name, uint level, IntPtr buf, uint cbBuf, out uint needed, out uint returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinterW(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumJobsW(IntPtr handle, uint firstJob, uint noJobs, uint level, IntPtr buf, uint cbBuf, out uint needed, out uint returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetJobW(IntPtr handle, uint jobId, uint level, IntPtr job, uint command);

    static List<string> Printers()
    {
        var result = new List<string>();
        uint needed;
        // Size probe. With a zero-length buffer this call only reports the bytes needed, so its
        // false result is expected. If needed is 0, there are no printers.
        EnumPrintersW(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, IntPtr.Zero, 0, out needed, out _);
        if (needed == 0) return result;
        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrintersW(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, buf, needed, out _, out var n)) return result;
            // The entries sit back to back at the start of the buffer, and the strings they point
            // to live in the same buffer. That is why names are copied out before FreeHGlobal.
            int sz = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < n; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buf + i * sz);
                var name = Marshal.PtrToStringUni(info.pPrinterName);
                if (!string.IsNullOrEmpty(name)) result.Add(name!);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return result;
    }

    static List<PrintJobInfo> Jobs(string printer)
    {
        var result = new List<PrintJobInfo>();
        if (!OpenPrinterW(printer, out var h, IntPtr.Zero)) return result;
        try
        {
            // Asks for at most 256 jobs per printer, starting from the first. The first call only
            // measures the buffer, the same as in Printers.
            EnumJobsW(h, 0, 256, 1, IntPtr.Zero, 0, out var needed, out _);
            if (needed == 0) return result;
            var buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumJobsW(h, 0, 256, 1, buf, needed, out _, out var n)) return result;
                int sz = Marshal.SizeOf<JOB_INFO_1>();
                for (int i = 0; i < n; i++)
                {
                    var info = Marshal.PtrToStructure<JOB_INFO_1>(buf + i * sz);
                    // App is left empty here and filled in by Poll for fresh jobs only.
                    result.Add(new PrintJobInfo(printer, info.JobId,
                        Marshal.PtrToStringUni(info.pDocument) ?? "",
                        Marshal.PtrToStringUni(info.pUserName) ?? "", ""));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { ClosePrinter(h); }
        return result;
    }

    static bool Control(PrintJobInfo job, uint command)
    {
        if (!OpenPrinterW(job.Printer, out var h, IntPtr.Zero)) return false;
        try
        {
            var ok = SetJobW(h, job.JobId, 0, IntPtr.Zero, command);
            // GetLastWin32Error is meaningful only because the import sets SetLastError = true.
            if (!ok) OpsLog.Warn("print.setjob-failed", new { command, error = Marshal.GetLastWin32Error() });
            return ok;
        }
        finally { ClosePrinter(h); }
    }
}
