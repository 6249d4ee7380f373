using System.Windows.Interop;
using BravoVel.Desktop.Interop;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Listens for clipboard changes via a message-only window. Unlike polling it
/// catches every change within milliseconds and costs nothing while idle.
/// </summary>
public sealed class ClipboardListener : IDisposable
{
    private readonly Action _onChange;
    private HwndSource? _src;

    public ClipboardListener(Action onChange) { _onChange = onChange; }

    public bool Start()
    {
        // The HWND_MESSAGE parent makes a message-only window. It is never shown and exists only
        // to receive WM_CLIPBOARDUPDATE.
        var p = new HwndSourceParameters("BravoVelClipboard")
        {
            WindowStyle = 0,
            ParentWindow = NativeMethods.HWND_MESSAGE
        };
        _src = new HwndSource(p);
        _src.AddHook(WndProc);
        // If registration fails this returns false, but the window stays created and Dispose still
        // releases it.
        return NativeMethods.AddClipboardFormatListener(_src.Handle);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            _onChange();
        }
        // The message is not marked handled, so default processing still runs.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Failures during teardown are swallowed. _src is cleared, so a second call does nothing.
        try
        {
            if (_src != null)
            {
                NativeMethods.RemoveClipboardFormatListener(_src.Handle);
                _src.RemoveHook(WndProc);
                _src.Dispose();
                _src = null;
            }
        }
        catch { }
    }
}
