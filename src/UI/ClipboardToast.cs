using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BravoVel.Desktop.Services;
using WM = System.Windows.Media;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Bottom-right warning toast shown when the clipboard holds risky content.
/// "Clear" wipes the clipboard; X dismisses. Auto-dismisses after ~12 s.
/// </summary>
public sealed class ClipboardToast : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// <paramref name="onDetails"/> opens the details for this item (chosen by the
    /// caller); the toast click and the Details button both route through it.
    /// </summary>
    public ClipboardToast(ClipThreat threat, Action onClear, Action? onDetails = null)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = WM.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Height;
        Width = 380;
        FontFamily = Theme.UiFont;
        Theme.AddStyles(Resources);

        // Payment-fraud alerts use amber and stay 20 s. Every other kind uses red and stays 12 s.
        bool bec = threat.Kind == ClipThreatKind.BecFraud;
        var accent = bec ? Theme.Amber : Theme.Red;
        var wa = SystemParameters.WorkArea;
        // The toast is 380 wide with a 16 px margin, so a work area whose right edge is 1920 gives
        // Left = 1524.
        Left = wa.Right - Width - 16;
        Top = wa.Bottom - 190;

        // The whole card is the "show details" click target; its buttons sit on
        // top and keep handling their own clicks (see IsInsideButton).
        var root = new Border
        {
            Background = Theme.SurfaceBrush,
            BorderBrush = Theme.Freeze(accent),
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new Thickness(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5, Color = System.Windows.Media.Colors.Black }
        };
        var panel = new StackPanel();
        root.Child = panel;

        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        header.Children.Add(new TextBlock
        {
            Text = "⚠", FontSize = 18, Foreground = Theme.Freeze(accent),
            Margin = new Thickness(0, 0, 8, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = Loc.T(bec ? "clip.becTitle" : "clip.title"),
            Foreground = Theme.TextBrush, FontWeight = FontWeights.Bold, FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        // Any kind other than the two named here uses the suspicious-URL text.
        string detail = threat.Kind switch
        {
            ClipThreatKind.MaliciousCommand => Loc.T("clip.malicious"),
            ClipThreatKind.BecFraud => Loc.T("clip.bec", threat.Detail),
            _ => Loc.T("clip.suspiciousUrl", threat.Detail)
        };
        panel.Children.Add(new TextBlock
        {
            Text = detail, Foreground = Theme.MutedBrush, FontSize = 12,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        });

        // Show the exact suspicious command inline so the alert is actionable
        // (what exactly is on the clipboard?).
        if (threat.Kind == ClipThreatKind.MaliciousCommand && !string.IsNullOrEmpty(threat.Detail))
        {
            panel.Children.Add(new Border
            {
                Background = Theme.Surface2Brush, CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new Thickness(8), Margin = new Thickness(0, 2, 0, 2),
                Child = new TextBlock
                {
                    Text = threat.Detail,
                    Foreground = Theme.DangerTextBrush,
                    FontFamily = new WM.FontFamily("Consolas"), FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        if (onDetails != null)
        {
            var details = Theme.MakeButton(Loc.T("clip.details"));
            details.Click += (_, _) => OpenDetails(onDetails);
            buttons.Children.Add(details);
        }
        var dismiss = Theme.MakeButton(Loc.T("clip.dismiss"));
        dismiss.Click += (_, _) => Close();
        var clear = Theme.MakeButton(Loc.T("clip.clear"), false, true);
        // onClear runs before the toast closes.
        clear.Click += (_, _) => { onClear(); Close(); };
        buttons.Children.Add(dismiss);
        buttons.Children.Add(clear);
        panel.Children.Add(buttons);
        Content = root;

        // Make the card clickable (not just its "Details" button). The action
        // buttons keep their own clicks.
        if (onDetails != null)
        {
            root.Cursor = System.Windows.Input.Cursors.Hand;
            root.ToolTip = Loc.T("clip.clickHint");
            root.MouseLeftButtonUp += (_, e) =>
            {
                // A release over a button, or over any element inside one, is left to that button
                // so it does not also open details.
                if (IsInsideButton(e.OriginalSource as System.Windows.DependencyObject)) return;
                e.Handled = true;
                OpenDetails(onDetails);
            };
        }

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(bec ? 20 : 12) };
        _timer.Tick += (_, _) => { _timer.Stop(); Close(); };
        _timer.Start();
    }

    private void OpenDetails(Action onDetails)
    {
        // The timer stops first so a later Tick cannot close the toast again. The toast closes
        // before onDetails runs, so the details appear with the toast already gone.
        _timer.Stop();
        Close();
        onDetails();
    }

    /// <summary>
    /// Visuals are walked by their visual parent and everything else by its logical parent, because
    /// content such as a Run is not a Visual and VisualTreeHelper.GetParent accepts only visuals.
    /// </summary>
    private static bool IsInsideButton(System.Windows.DependencyObject? d)
    {
        while (d != null)
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
            d = d is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }
}
