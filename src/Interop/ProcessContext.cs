using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BravoVel.Desktop.Interop;

/// <summary>Reads the <see cref="MonitorContext"/> of the window the user is in right now.</summary>
public static class ProcessContext
{
    public static MonitorContext Current()
    {
        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero) return MonitorContext.Empty;
        var focus = FocusWindow();
        var focusProcess = ProcessOf(focus);
        return new MonitorContext(ProcessOf(fg), ProcessOf(NativeMethods.GetAncestor(fg, NativeMethods.GA_ROOTOWNER)),
            focusProcess, HostChain(focus, focusProcess), ClassOf(focus));
    }

    /// <summary>
    /// The control with keyboard focus in the foreground window's thread; the foreground window
    /// itself when the thread names none.
    /// </summary>
    public static IntPtr FocusWindow()
    {
        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero) return IntPtr.Zero;
        var info = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        uint thread = NativeMethods.GetWindowThreadProcessId(fg, out _);
        return NativeMethods.GetGUIThreadInfo(thread, ref info) && info.hwndFocus != IntPtr.Zero ? info.hwndFocus : fg;
    }

    /// <summary>The name of the process owning a window, without ".exe"; null when it is gone or hidden from us.</summary>
    internal static string? ProcessOf(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return null;
        try { using var p = Process.GetProcessById((int)pid); return p.ProcessName; }
        catch { return null; }
    }

    private static string? ClassOf(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        var sb = new StringBuilder(256);
        return NativeMethods.GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// The processes hosting a WebView focus: the parents of the focus process, up to and with the
    /// first that is not a WebView host (msedgewebview2 → olk). Empty for any other focus.
    /// </summary>
    private static IReadOnlyList<string> HostChain(IntPtr focus, string? focusProcess)
    {
        var chain = new List<string>();
        if (!MonitorPolicy.IsWebViewHost(focusProcess)) return chain;
        NativeMethods.GetWindowThreadProcessId(focus, out uint pid);
        // Renderer → WebView browser process → host app needs at most a few steps.
        for (int depth = 0; depth < 4 && ParentOf(pid) is { } parent; depth++)
        {
            chain.Add(parent.Name);
            if (!MonitorPolicy.IsWebViewHost(parent.Name)) break;
            pid = parent.Id;
        }
        return chain;
    }

    internal static (uint Id, string Name)? ParentOf(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            var info = new NativeMethods.PROCESS_BASIC_INFORMATION();
            // Information class 0 is ProcessBasicInformation; a non-zero status is a failure.
            if (NativeMethods.NtQueryInformationProcess(p.Handle, 0, ref info, Marshal.SizeOf(info), out _) != 0) return null;
            uint parentId = (uint)info.InheritedFromUniqueProcessId;
            using var parent = Process.GetProcessById((int)parentId);
            return (parentId, parent.ProcessName);
        }
        catch { return null; }
    }
}
