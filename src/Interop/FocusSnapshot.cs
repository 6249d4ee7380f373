namespace BravoVel.Desktop.Interop;

/// <summary>
/// Where the user was typing: the foreground window and its focused control, taken before one of
/// our windows takes the focus, so that the focus can go back when it closes.
/// </summary>
public sealed class FocusSnapshot
{
    private readonly IntPtr _foreground;

    /// <summary>The control that had keyboard focus.</summary>
    public IntPtr FocusHwnd { get; }

    private FocusSnapshot(IntPtr foreground, IntPtr focus) { _foreground = foreground; FocusHwnd = focus; }

    public static FocusSnapshot Capture() => new(NativeMethods.GetForegroundWindow(), ProcessContext.FocusWindow());

    /// <summary>
    /// Brings the window back to the front and the focus back into its control. False when the
    /// window is gone or Windows kept another window in front.
    /// </summary>
    public bool Restore()
    {
        if (_foreground == IntPtr.Zero || !NativeMethods.IsWindow(_foreground)) return false;
        NativeMethods.SetForegroundWindow(_foreground);
        if (FocusHwnd != IntPtr.Zero && NativeMethods.IsWindow(FocusHwnd))
        {
            // SetFocus reaches a control of another thread only while that thread's input is
            // attached to ours.
            uint target = NativeMethods.GetWindowThreadProcessId(FocusHwnd, out _);
            uint self = NativeMethods.GetCurrentThreadId();
            bool attached = target != self && NativeMethods.AttachThreadInput(self, target, true);
            NativeMethods.SetFocus(FocusHwnd);
            if (attached) NativeMethods.AttachThreadInput(self, target, false);
        }
        return NativeMethods.GetForegroundWindow() == _foreground;
    }
}
