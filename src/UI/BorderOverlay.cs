using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BravoVel.Desktop.Interop;
using WM = System.Windows.Media;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Click-through, topmost frame drawn around the shareable region while a call
/// is active.
/// </summary>
public sealed class BorderOverlay : Window
{
    private readonly Border _border;
    private WM.Color _lastColor;

    public BorderOverlay()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = WM.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        IsHitTestVisible = false;
        Focusable = false;

        _border = new Border { BorderThickness = new Thickness(3), CornerRadius = new System.Windows.CornerRadius(8), Background = WM.Brushes.Transparent };
        Content = _border;
        Visibility = Visibility.Hidden;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only once the source is initialized, so the native styles are
        // set here and not in the constructor.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The new flags are ORed onto the current style so WPF's own extended bits, such as
        // layered from AllowsTransparency, are kept.
        int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // TRANSPARENT with LAYERED lets mouse input reach the windows underneath, which
        // IsHitTestVisible alone does not do. NOACTIVATE keeps focus in the shared app, and
        // TOOLWINDOW keeps the frame out of Alt+Tab.
        ex |= NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, ex);
    }

    /// <summary>Scale from physical pixels to DIPs for the current monitor.</summary>
    private (double sx, double sy) Scale()
    {
        // The handle, and with it the presentation source, is made before the first Show, so the
        // first frame is scaled too.
        new WindowInteropHelper(this).EnsureHandle();
        var src = PresentationSource.FromVisual(this);
        if (src?.CompositionTarget != null)
        {
            // At 150% scaling M11 is 1/1.5, so 1500 physical pixels become 1000 DIPs.
            var m = src.CompositionTarget.TransformFromDevice;
            return (m.M11, m.M22);
        }
        // Before the window has a presentation source, pixels and DIPs are treated as 1:1.
        return (1, 1);
    }

    /// <summary>Position the frame around an inset physical rect (DIPs drawing offsets).</summary>
    internal void ShowAround(NativeMethods.RECT physical, WM.Color color)
    {
        var (sx, sy) = Scale();
        double left = physical.Left * sx;
        double top = physical.Top * sy;
        double width = (physical.Right - physical.Left) * sx;
        double height = (physical.Bottom - physical.Top) * sy;
        // An empty or inverted rect hides the frame instead of sizing it to zero or a negative
        // value.
        if (width <= 0 || height <= 0) { Hide(); return; }

        // Unchanged region/color: skip the move/brush churn.
        if (IsVisible && Visibility == Visibility.Visible && color == _lastColor &&
            left == Left && top == Top && width == Width && height == Height) return;

        Left = left; Top = top; Width = width; Height = height;
        if (color != _lastColor)
        {
            _border.BorderBrush = Theme.Freeze(color);
            _lastColor = color;
        }
        Visibility = Visibility.Visible;
        // Show runs only the first time. After that, toggling Visibility reuses the same window.
        if (!IsVisible) Show();
    }

    /// <summary>
    /// This hides the frame without closing it, so a later ShowAround can reuse it. A call made
    /// through a Window reference reaches the base Hide instead.
    /// </summary>
    public new void Hide() => Visibility = Visibility.Hidden;
}
