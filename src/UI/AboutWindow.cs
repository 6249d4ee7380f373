using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// About dialog showing app, rules and runtime versions plus heartbeat status. Update checks run
/// only when the Check button is clicked.
/// </summary>
public sealed class AboutWindow : Window
{
    /// <summary>
    /// At most one tracked instance; it is cleared on Closed so the next ShowSingle builds a new
    /// window.
    /// </summary>
    private static AboutWindow? _open;
    private readonly TextBlock _updateStatus;
    private readonly System.Windows.Controls.Button _check, _download;

    public static void ShowSingle(string rulesVersion, System.Windows.Window? owner = null)
    {
        // An already visible window is brought to the front instead of opening a second one.
        if (_open is { IsVisible: true }) { _open.Activate(); return; }
        _open = new AboutWindow(rulesVersion);
        // The owner is used only when visible; otherwise the window keeps the screen-centred
        // position set in the constructor.
        if (owner is not null && owner.IsVisible) { _open.Owner = owner; _open.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    public AboutWindow(string rulesVersion)
    {
        Title = Loc.T("about.title");
        // Fixed width with height from content, so longer localized text grows the window
        // downward.
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        Background = Theme.BgBrush; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.InitWindow(this);

        var stack = new StackPanel { Margin = new Thickness(22, 20, 22, 18) };

        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(new System.Windows.Controls.Image { Source = ShieldImage(), Width = 48, Height = 48, Margin = new Thickness(0, 0, 14, 0) });
        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(new TextBlock { Text = "BravoVel", Foreground = Theme.TextBrush, FontSize = 22, FontWeight = FontWeights.Bold });
        head.Children.Add(new TextBlock { Text = Loc.T("about.by"), Foreground = Theme.MutedBrush, FontSize = 12 });
        top.Children.Add(head);
        stack.Children.Add(top);

        var card = new StackPanel();
        card.Children.Add(Line(Loc.T("about.version", AppInfo.Version)));
        // A null or empty rules version is shown as "?".
        card.Children.Add(Line(Loc.T("about.rules", string.IsNullOrEmpty(rulesVersion) ? "?" : rulesVersion)));
        card.Children.Add(Line(Loc.T("about.runtime", RuntimeInformation.FrameworkDescription)));
        // Computed once from the current UTC time; it is not refreshed while the window stays
        // open.
        card.Children.Add(Line(Heartbeat.StatusText(DateTimeOffset.UtcNow)));
        stack.Children.Add(Theme.Card(card));

        var links = new StackPanel { Margin = new Thickness(2, 10, 0, 6) };
        links.Children.Add(Link(Loc.T("about.website"), "https://bravovel.example/"));
        links.Children.Add(Link(Loc.T("about.source"), "https://github.com/example-owner/bravovel-releases"));
        links.Children.Add(Link(Loc.T("about.support"), "https://buymeacoffee.com/example-author"));
        links.Children.Add(Link(Loc.T("about.terms"), "https://bravovel.example/terms"));
        links.Children.Add(Link(Loc.T("about.privacy"), "https://bravovel.example/privacy"));
        links.Children.Add(new TextBlock
        {
            Foreground = Theme.MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Text = Loc.T("about.disclaimer")
        });
        stack.Children.Add(links);

        _updateStatus = new TextBlock { Foreground = Theme.MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 6), Text = Loc.T("about.noAuto") };
        stack.Children.Add(_updateStatus);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        _check = Theme.MakeButton(Loc.T("about.check"), primary: true); _check.Click += async (_, _) => await CheckForUpdates();
        // Hidden until a check reports an available update.
        _download = Theme.MakeButton(Loc.T("about.download")); _download.Visibility = Visibility.Collapsed; _download.Margin = new Thickness(6, 0, 0, 0);
        _download.Click += (_, _) => OpenUrl("https://github.com/example-owner/bravovel-releases/releases/latest/download/BravoVel-Setup.exe");
        // IsCancel lets Escape close the window.
        var close = Theme.MakeButton(Loc.T("about.close")); close.Margin = new Thickness(6, 0, 0, 0); close.IsCancel = true;
        close.Click += (_, _) => Close();
        row.Children.Add(_check); row.Children.Add(_download); row.Children.Add(close);
        stack.Children.Add(row);

        Content = stack;
    }

    private async Task CheckForUpdates()
    {
        // In offline mode the user must confirm, and the flag tells the checker this one request
        // is allowed.
        bool allowDespiteOffline = false;
        if (NetworkGuard.OfflineMode)
        {
            // The default is No, so pressing Enter does not leave offline mode.
            if (System.Windows.MessageBox.Show(this, Loc.T("about.offlineAsk"), Loc.T("about.title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            { OpsLog.Info("update.declinedOffline"); _updateStatus.Text = Loc.T("about.cancelledOffline"); return; }
            allowDespiteOffline = true;
        }
        // Disabled while the request is in flight so repeated clicks do not start overlapping
        // checks.
        _check.IsEnabled = false;
        _updateStatus.Text = Loc.T("about.checking");
        _updateStatus.Foreground = Theme.MutedBrush;
        var r = await UpdateChecker.CheckAsync(allowDespiteOffline);
        _check.IsEnabled = true;
        // The checker itself refused the request, so the message is the same as when the user
        // declined.
        if (r.Blocked) { _updateStatus.Text = Loc.T("about.cancelledOffline"); return; }
        if (!r.Ok)
        { _updateStatus.Text = Loc.T("about.failed", r.Error ?? "?"); _updateStatus.Foreground = Theme.AmberBrush; }
        else if (r.UpdateAvailable)
        { _updateStatus.Text = Loc.T("about.available", r.LatestVersion ?? "?"); _updateStatus.Foreground = Theme.AmberBrush; _download.Visibility = Visibility.Visible; }
        else
        { _updateStatus.Text = Loc.T("about.upToDate", AppInfo.Version); _updateStatus.Foreground = Theme.Freeze(Theme.Green); _download.Visibility = Visibility.Collapsed; }
    }

    private static TextBlock Line(string s) => new() { Text = s, Foreground = Theme.TextBrush, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };

    private static TextBlock Link(string text, string url)
    {
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { NavigateUri = new Uri(url) };
        link.Foreground = Theme.AccentBrush;
        link.ToolTip = url;
        // WPF Hyperlink outside a navigation host does not open anything itself; this hands the
        // URL to the shell and marks the event handled.
        link.RequestNavigate += (_, e) =>
        {
            OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        };
        return new TextBlock(link) { FontSize = 13, Margin = new Thickness(0, 2, 0, 2) };
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute is required on .NET to open a URL in the default browser. Failures are
        // logged, not thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { OpsLog.Error("openUrl.failed", ex); }
    }

    private static ImageSource ShieldImage()
    {
        using var icon = ShieldIcon.Create(active: true, size: 64);
        var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Frozen so the bitmap is read-only and usable from any thread.
        src.Freeze();
        return src;
    }
}
