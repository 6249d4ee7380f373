using System.Text;

namespace BravoVel.Desktop.Interop;

/// <summary>The window in front and the process that owns it.</summary>
public static class Foreground
{
    public static IntPtr Window() => NativeMethods.GetForegroundWindow();

    /// <summary>The foreground window's title, cut at <paramref name="maxChars"/>; null when it has none.</summary>
    public static string? WindowTitle(int maxChars)
    {
        var sb = new StringBuilder(maxChars + 1);
        return NativeMethods.GetWindowText(Window(), sb, sb.Capacity) > 0 ? sb.ToString() : null;
    }

    /// <summary>The foreground process name without ".exe"; null when it cannot be read.</summary>
    public static string? ProcessName() => ProcessContext.ProcessOf(Window());
}
