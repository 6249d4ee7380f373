using System.Collections.Concurrent;
using System.IO;

namespace BravoVel.Desktop.Services;

/// <summary>
/// One file seen arriving on a removable drive: where it is, which drive it
/// is on, and whether it showed up as a brand-new file.
/// </summary>
public sealed record RemovableFileEvent(
    string Path,
    string DriveRoot,
    string DriveLabel,
    bool NewFile);

/// <summary>
/// Watches every removable volume for files being written to it, and reports
/// each one once it has finished arriving.
///
/// A poll finds removable drives as they come and go; a FileSystemWatcher on
/// each drive reports writes, and a file is reported once it has been left
/// alone for <see cref="QuietTime"/> and can be opened.
/// </summary>
public sealed class RemovableDriveWatcher : IDisposable
{
    /// <summary>
    /// A drive is only watched from the first refresh after it mounts, up to 3 s later. Files
    /// written before then raise no events.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long a file must be left untouched before it is judged. Shorter
    /// judges a file that is still being written to.
    /// </summary>
    public static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(1500);

    sealed class Watched
    {
        public required string Root;
        public required string Label;
        public required FileSystemWatcher Watcher;
    }

    readonly ConcurrentDictionary<string, Watched> _drives =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files changed but not yet past the quiet window, keyed by path.</summary>
    readonly ConcurrentDictionary<string, DateTime> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Paths that showed up as brand-new files rather than edits.</summary>
    readonly ConcurrentDictionary<string, byte> _created =
        new(StringComparer.OrdinalIgnoreCase);

    readonly object _gate = new();
    System.Threading.Timer? _poll;
    /// <summary>
    /// Ticks every 500 ms. With QuietTime at 1500 ms, a file is normally reported 1.5–2 s after its
    /// last write, once it can be opened.
    /// </summary>
    System.Threading.Timer? _settle;
    bool _running;
    int _settling;

    /// <summary>Called once per settled file on a removable drive.</summary>
    public Action<RemovableFileEvent>? FileReady { get; set; }
    /// <summary>Called when a removable drive appears.</summary>
    public Action<string, string>? DriveArrived { get; set; }
    /// <summary>Decides whether a path is worth reporting at all.</summary>
    public Func<string, bool> IsSupported { get; set; } = _ => true;

    /// <summary>
    /// A copy, so callers can enumerate it while drives come and go.
    /// </summary>
    public IReadOnlyCollection<string> WatchedRoots => _drives.Keys.ToList();
    public IReadOnlySet<string> CreatedSinceWatched =>
        new HashSet<string>(_created.Keys, StringComparer.OrdinalIgnoreCase);

    // ------------------------------------------------------------ run

    public void Start()
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
            _poll = new System.Threading.Timer(_ => Refresh(), null,
                TimeSpan.Zero, PollInterval);
            _settle = new System.Threading.Timer(_ => Settle(), null,
                TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        }
        OpsLog.Info("usb.watch-started");
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            _poll?.Dispose(); _poll = null;
            _settle?.Dispose(); _settle = null;
        }
        foreach (var root in _drives.Keys.ToList()) Unwatch(root);
        _pending.Clear();
        _created.Clear();
        OpsLog.Info("usb.watch-stopped");
    }

    public void Dispose() => Stop();

    // ------------------------------------------------------------ scan

    /// <summary>
    /// Every removable volume currently mounted. Unlike a query over *all*
    /// drives this never includes C: or a network share.
    /// </summary>
    public static List<DriveInfo> RemovableDrives()
    {
        var result = new List<DriveInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType == DriveType.Removable && d.IsReady)
                        result.Add(d);
                }
                catch { /* a drive vanishing mid-scan isn't an error */ }
            }
        }
        catch { }
        return result;
    }

    void Refresh()
    {
        if (!_running) return;
        try
        {
            var present = RemovableDrives();
            // DriveInfo roots end in a separator, such as "E:\". This keeps the StartsWith prefix
            // checks in Unwatch and SettleOnce from matching a longer sibling name.
            var roots = present.Select(d => d.RootDirectory.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Drives that have gone away.
            foreach (var gone in _drives.Keys.Where(k => !roots.Contains(k)).ToList())
            {
                Unwatch(gone);
                OpsLog.Info("usb.drive-removed", new { root = gone });
            }

            foreach (var d in present)
            {
                var root = d.RootDirectory.FullName;
                if (_drives.ContainsKey(root)) continue;
                var label = "";
                // Reading the label can throw if the drive vanishes or is unreadable. An empty
                // label is used then.
                try { label = d.VolumeLabel; } catch { }
                if (Watch(root, label))
                    OpsLog.Info("usb.drive-watched", new { root, format = SafeFormat(d) });
            }
        }
        catch (Exception ex) { OpsLog.Error("usb.refresh-failed", ex); }
    }

    bool Watch(string root, string label)
    {
        try
        {
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                             | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            watcher.Created += (_, e) => OnWrite(e.FullPath, created: true);
            watcher.Changed += (_, e) => OnWrite(e.FullPath, created: false);
            watcher.Renamed += (_, e) => OnRenamed(e.OldFullPath, e.FullPath);
            watcher.Error += (_, e) =>
                OpsLog.Warn("usb.watch-error", new { root, error = e.GetException()?.GetType().Name });

            watcher.EnableRaisingEvents = true;
            _drives[root] = new Watched { Root = root, Label = label, Watcher = watcher };
            // Runs on the poll timer thread.
            DriveArrived?.Invoke(root, label);
            return true;
        }
        catch (Exception ex)
        {
            OpsLog.Error("usb.watch-failed", ex, new { root });
            return false;
        }
    }

    /// <summary>
    /// Test hook: pretend <paramref name="folder"/> is a removable volume, so
    /// the rest of the pipeline can be driven without attaching a real drive.
    /// </summary>
    internal void StartForFolder(string folder)
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
            _settle = new System.Threading.Timer(_ => Settle(), null,
                TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(250));
        }
        var root = Path.GetFullPath(folder);
        // Matches the trailing separator that real drive roots have, so prefix matching behaves
        // the same in tests.
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        Watch(root, "TEST");
    }

    static string SafeFormat(DriveInfo d) { try { return d.DriveFormat; } catch { return ""; } }

    void Unwatch(string root)
    {
        if (!_drives.TryRemove(root, out var w)) return;
        try { w.Watcher.EnableRaisingEvents = false; w.Watcher.Dispose(); }
        catch { }
        // Drops pending and created entries under the removed root, so a file on a pulled drive is
        // never reported later.
        foreach (var k in _pending.Keys.Where(k => k.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList())
            _pending.TryRemove(k, out _);
        foreach (var k in _created.Keys.Where(k => k.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList())
            _created.TryRemove(k, out _);
    }

    // ------------------------------------------------------ file events

    void OnWrite(string path, bool created)
    {
        // Recorded before the IsSupported check, so a file created under an unsupported name and
        // then renamed to a supported one still counts as new.
        if (created) _created[path] = 1;
        if (!IsSupported(path)) return;
        _pending[path] = DateTime.UtcNow;
    }

    void OnRenamed(string oldPath, string newPath)
    {
        // Carries the brand-new flag across a rename. The old path's pending entry is discarded
        // and the new path starts a fresh quiet window.
        if (_created.TryRemove(oldPath, out _)) _created[newPath] = 1;
        _pending.TryRemove(oldPath, out _);
        if (IsSupported(newPath)) _pending[newPath] = DateTime.UtcNow;
    }

    static bool CanOpen(string path)
    {
        try
        {
            // FileShare.Read makes the open fail while any other handle still has the file open
            // for writing.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch { return false; }                        // still locked by the writer
    }

    void Settle()
    {
        if (!_running) return;
        // A tick can arrive while the previous one is still inside FileReady
        // (a slow content check). Running two at once double-reports files.
        if (Interlocked.Exchange(ref _settling, 1) == 1) return;
        try { SettleOnce(); }
        finally { Interlocked.Exchange(ref _settling, 0); }
    }

    void SettleOnce()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _pending.ToArray())
        {
            var path = kv.Key;
            var seen = kv.Value;
            if (now - seen < QuietTime) continue;

            // The file was deleted or moved away before settling, so there is nothing to report.
            if (!File.Exists(path)) { _pending.TryRemove(path, out _); continue; }
            if (!CanOpen(path))
            {
                // Held open by whatever wrote it — give it longer, but not forever.
                if (now - seen > TimeSpan.FromMinutes(5)) _pending.TryRemove(path, out _);
                continue;
            }

            // If the file changed again while we waited, the changed handler has
            // already replaced this timestamp and we simply check again next pass.
            if (!_pending.TryRemove(path, out var stamp) || stamp != seen)
            {
                // When TryRemove found nothing, stamp is default and nothing is put back. TryAdd
                // never overwrites a newer timestamp that a handler has written meanwhile.
                if (stamp != default) _pending.TryAdd(path, stamp);
                continue;
            }

            var drive = _drives.Values.FirstOrDefault(d =>
                path.StartsWith(d.Root, StringComparison.OrdinalIgnoreCase));
            // The drive was unwatched after this snapshot was taken, so the file is skipped and
            // already out of _pending.
            if (drive is null) continue;

            try
            {
                // _created keeps the path after reporting, so later edits to the same file still
                // report NewFile = true until the drive is unwatched.
                FileReady?.Invoke(new RemovableFileEvent(
                    path, drive.Root, drive.Label, NewFile: _created.ContainsKey(path)));
            }
            catch (Exception ex)
            {
                OpsLog.Error("usb.check-failed", ex);
            }
        }
    }
}
