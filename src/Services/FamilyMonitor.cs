namespace BravoVel.Desktop.Services;

/// <summary>
/// Family protection while typing. While a band is on, a timer reads the focused field (never a
/// password box) and age-checks what it holds: a block is reported through <see cref="Blocked"/>,
/// the field is cleared and <see cref="ShowBlock"/> shows the block window; support talk shows
/// <see cref="ShowNote"/>, at most once per <see cref="NoteEvery"/>. The callbacks arrive on a
/// timer thread. At send the App asks <see cref="WantsEnter"/>, <see cref="Scope"/> and
/// <see cref="BlockedAt"/>, and removes a blocked text with <see cref="RemoveAtSend"/>.
/// </summary>
public sealed class FamilyMonitor : IDisposable
{
    /// <summary>How often the focused field is read.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    /// <summary>The support note shows at most once in this time, while typing and at send together.</summary>
    public static readonly TimeSpan NoteEvery = TimeSpan.FromMinutes(10);

    private readonly Func<(AgeGuard? Guard, FamilyEffective Effective)> _state;
    private readonly Func<MonitorContext> _context;
    private readonly Func<IReadOnlyList<HeartbeatEntry>> _heartbeats;
    private readonly FamilyFieldReader _reader;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Timer? _timer;
    private readonly object _gate = new();
    private int _polling;

    // The field last read: its window, what it was, the text last checked there (null while
    // unchecked) and when it was read.
    private IntPtr _at;
    private bool _readable, _password;
    private string? _checked;
    private DateTimeOffset _seenAt;
    private IntPtr _blockedAt;
    private DateTimeOffset _noteAt = DateTimeOffset.MinValue;

    /// <summary>A block while typing, for the log and the history.</summary>
    public Action<AgeResult>? Blocked { get; init; }
    /// <summary>Show the block window for a block while typing.</summary>
    public Action<AgeResult>? ShowBlock { get; init; }
    /// <summary>Show the support note.</summary>
    public Action<AgeResult>? ShowNote { get; init; }

    /// <summary>The last block, while typing or at send.</summary>
    public AgeResult? LastBlock { get; private set; }

    /// <param name="state">The age rules (null when they failed to load) and the band in effect.</param>
    /// <param name="live">Read the focused field on a timer.</param>
    /// <param name="clock">The time now; UTC by default.</param>
    public FamilyMonitor(Func<(AgeGuard? Guard, FamilyEffective Effective)> state, Func<MonitorContext> context,
        Func<IReadOnlyList<HeartbeatEntry>> heartbeats, FamilyFieldReader reader, bool live, Func<DateTimeOffset>? clock)
    {
        _state = state;
        _context = context;
        _heartbeats = heartbeats;
        _reader = reader;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        if (live) _timer = new Timer(_ => Poll(), null, PollEvery, PollEvery);
    }

    /// <summary>One look at the focused field; the timer calls it. A look still running is not
    /// overlapped, and a failure is logged.</summary>
    public void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try { Look(); }
        catch (Exception ex) { OpsLog.Error("family.monitor-error", ex); }
        finally { Volatile.Write(ref _polling, 0); }
    }

    private void Look()
    {
        var (guard, eff) = _state();
        if (guard == null || !eff.On) return;
        var h = _reader.Focus?.Invoke() ?? IntPtr.Zero;
        if (h == IntPtr.Zero) return;
        var field = ReadAt(h);
        if (FamilyScope.Decide(true, _context(), field.Password, _heartbeats(), _clock()) != FamilyInput.Apply) return;

        var text = field.Text ?? "";
        lock (_gate)
        {
            // An emptied box is no longer blocked.
            if (field.Readable && string.IsNullOrWhiteSpace(text) && _blockedAt == h) _blockedAt = IntPtr.Zero;
            // The same text is checked once.
            if (!field.Readable || text == _checked) return;
            _checked = text;
        }

        var r = guard.Check(text, eff.Band, eff.Unlocked);
        if (r.Blocked)
        {
            Blocked?.Invoke(r);
            try { _reader.Clear(); }
            catch (Exception ex) { OpsLog.Error("family.remove-error", ex); }
            lock (_gate) { _blockedAt = h; LastBlock = r; }
            ShowBlock?.Invoke(r);
            return;
        }
        lock (_gate) if (_blockedAt == h) _blockedAt = IntPtr.Zero;
        if (r.Support && NoteAtSend()) ShowNote?.Invoke(r);
    }

    /// <summary>Read the field at <paramref name="h"/> and remember it. A new window starts
    /// unchecked.</summary>
    private (string? Text, bool Readable, bool Password) ReadAt(IntPtr h)
    {
        var now = _clock();
        var field = _reader.Read?.Invoke(h) ?? (null, false, false);
        lock (_gate)
        {
            if (h != _at) _checked = null;
            _at = h;
            _readable = field.Readable;
            _password = field.Password;
            _seenAt = now;
        }
        return field;
    }

    /// <summary>May family act on the focused box? A box the timer has not read yet is read now,
    /// to know whether it is a password box.</summary>
    public FamilyInput Scope(MonitorContext ctx, IntPtr focusHwnd)
    {
        var (guard, eff) = _state();
        var on = guard != null && eff.On;
        bool known, password;
        lock (_gate) { known = focusHwnd == _at; password = _password; }
        if (on && !known) password = ReadAt(focusHwnd).Password;
        return FamilyScope.Decide(on, ctx, password, _heartbeats(), _clock());
    }

    /// <summary>Must Enter wait for an age check at send? See <see cref="FamilyScope.HoldEnter"/>.</summary>
    public bool WantsEnter(MonitorContext ctx, IntPtr focusHwnd, bool aiApp)
    {
        var scope = Scope(ctx, focusHwnd);
        bool typed, unreadable;
        lock (_gate)
        {
            var here = focusHwnd == _at;
            // Text that can be read was typed since its check when it was never checked, or when
            // a key came after the last read. Without keys that can't be known, so it counts as
            // typed.
            typed = here && _readable && (_checked == null || (_reader.Keys?.LastTyped ?? DateTimeOffset.MaxValue) > _seenAt);
            unreadable = here && !_readable && !_password;
        }
        var chromium = MonitorPolicy.Candidates(ctx).Any(p => Heartbeat.NormalizeBrowser(p) is { } b && b != "firefox");
        return FamilyScope.HoldEnter(scope, BlockedAt(focusHwnd), typed, unreadable, aiApp, chromium);
    }

    /// <summary>Has the timer blocked this box and not yet seen it emptied or passed?</summary>
    public bool BlockedAt(IntPtr focusHwnd)
    {
        lock (_gate) return focusHwnd != IntPtr.Zero && focusHwnd == _blockedAt;
    }

    /// <summary>Remove a text blocked at send from the focused box. Throws when the box cannot be
    /// cleared.</summary>
    public void RemoveAtSend(AgeResult r)
    {
        var h = _reader.Focus?.Invoke() ?? IntPtr.Zero;
        lock (_gate) { _blockedAt = h; LastBlock = r; }
        _reader.Clear();
    }

    /// <summary>May the support note show now? A yes uses up the allowance for
    /// <see cref="NoteEvery"/>.</summary>
    public bool NoteAtSend()
    {
        lock (_gate)
        {
            var now = _clock();
            if (now - _noteAt < NoteEvery) return false;
            _noteAt = now;
            return true;
        }
    }

    public void Dispose() => _timer?.Dispose();
}
