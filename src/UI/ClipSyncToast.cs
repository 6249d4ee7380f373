using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoVel.Desktop.Services;
using WM = System.Windows.Media;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Bottom-right notice shown when a sync upload was held because the clipboard
/// carried sensitive data. Auto-dismisses after ~20 s.
/// </summary>
public sealed class ClipSyncToast : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public ClipSyncToast(string what, string previews, Action? onSendAnyway)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = WM.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The toast appears without taking focus from the app the user is typing in.
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        Width = 380;
        FontFamily = Theme.UiFont;
        Theme.AddStyles(Resources);

        var wa = SystemParameters.WorkArea;
        Left = wa.Right - Width - 16;
        // The top edge sits a fixed 170 above the work-area bottom, so a bottom of 1040 gives Top
        // = 870. The height comes from the content.
        Top = wa.Bottom - 170;
        var accent = Theme.Amber;

        var panel = new StackPanel();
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
        root.Child = panel;

        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        header.Children.Add(new TextBlock
        {
            Text = "🛡", FontSize = 16, Foreground = Theme.Freeze(accent),
            Margin = new Thickness(0, 0, 8, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("clipsync.held"), Foreground = Theme.TextBrush,
            FontWeight = FontWeights.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("clipsync.heldBody", what), Foreground = Theme.MutedBrush,
            FontSize = 12, TextWrapping = TextWrapping.Wrap
        });

        // previews must not be null. An empty string leaves out the preview block.
        if (previews.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = previews, Foreground = Theme.TextBrush,
                FontFamily = new WM.FontFamily("Consolas"), FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // Without a send-anyway callback, only the OK button is offered.
        if (onSendAnyway != null)
        {
            var send = Theme.MakeButton(Loc.T("clipsync.sendAnyway"));
            // The upload callback runs before the toast closes.
            send.Click += (_, _) => { onSendAnyway(); Close(); };
            send.Margin = new Thickness(0, 0, 6, 0);
            buttons.Children.Add(send);
        }
        var ok = Theme.MakeButton(Loc.T("clipsync.ok"), primary: true);
        ok.Click += (_, _) => Close();
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = root;

        // After 20 s the notice closes on its own, whatever the user has done.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The timer stops inside Tick so it fires only once.
        _timer.Tick += (_, _) => { _timer.Stop(); Close(); };
        _timer.Start();
    }
}
