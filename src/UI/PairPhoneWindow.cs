/*
 * Runs the phone-pairing flow for clipboard sync in one window. Start asks the host for a server
 * and subscribes to its Changed event, and NewCode opens a five-minute pairing session and shows
 * its payload as a QR image. A one-second timer calls Tick, which counts down and ends the session
 * when it expires. Session Changed events go to ShowState on the UI thread, which moves the window
 * through the confirm, paired, failed and expired views. Server Changed events rebuild the
 * paired-phone list, and the static ShowSingle keeps at most one visible instance.
 */
using QRCoder;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BravoVel.Desktop.Services;
using BravoVel.Desktop.Services.ClipSync;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Pair a phone for clipboard sync: QR (token + address list + pin)
/// → six-digit code → explicit "Pair?" confirmation against the countdown.
/// The QR is never captured to disk; the window renders on demand only.
/// While open it uses the host's ClipSyncServer; on close the host decides
/// whether the service keeps running.
/// </summary>
public sealed class PairPhoneWindow : Window
{
    /// <summary>
    /// Holds the single shown instance; the Closed handler clears it, so the next ShowSingle call
    /// builds a fresh window.
    /// </summary>
    private static PairPhoneWindow? _open;
    public static void ShowSingle(IClipSyncHost host)
    {
        // An already visible window is brought forward instead of opening a second window and a
        // second pairing session.
        if (_open is { IsVisible: true }) { _open.Activate(); return; }
        _open = new PairPhoneWindow(host);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    /// <summary>True while the single instance is open and visible.</summary>
    public static bool IsOpen => _open is { IsVisible: true };

    /// <summary>
    /// Calls Start directly because Loaded, which also starts the countdown timer, fires only once
    /// a window is shown.
    /// </summary>
    internal static PairPhoneWindow Preview(IClipSyncHost host)
    {
        var window = new PairPhoneWindow(host);
        window.Start();
        return window;
    }

    /// <summary>
    /// Lifetime passed to BeginPairing; Tick counts down against the session's own ExpiresUtc
    /// rather than this value.
    /// </summary>
    private static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);
    private readonly IClipSyncHost _host;
    private readonly Image _qr;
    private readonly TextBlock _status, _code;
    private readonly StackPanel _confirmButtons;
    private readonly Button _newCode;
    private readonly StackPanel _phones;
    private readonly CheckBox _enable;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Tick can update controls without marshaling.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null while sync is off, policy-blocked, or the host could not supply a server; every use is
    /// null-guarded.
    /// </summary>
    private ClipSyncServer? _server;
    /// <summary>
    /// The live session; ShowState drops events from any session that is no longer referenced here.
    /// </summary>
    private ClipSyncServer.PairingSession? _session;

    private PairPhoneWindow(IClipSyncHost host)
    {
        _host = host;
        Title = Loc.T("clipsync.title");
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        Background = Theme.BgBrush; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Theme.InitWindow(this);

        var root = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        root.Children.Add(new TextBlock { Text = Loc.T("clipsync.title"), Foreground = Theme.TextBrush, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        root.Children.Add(Muted(Loc.T("clipsync.intro")));

        var qrPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        _qr = new Image { Width = 260, Height = 260, Margin = new Thickness(0, 6, 0, 6) };
        var qrBg = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = _qr, Margin = new Thickness(0, 10, 0, 4) };
        qrPanel.Children.Add(qrBg);
        _status = new TextBlock { Foreground = Theme.MutedBrush, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        qrPanel.Children.Add(_status);
        _code = new TextBlock { Foreground = Theme.Freeze(Theme.Green), FontSize = 34, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        qrPanel.Children.Add(_code);
        _confirmButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 6) };
        // Both buttons only pass the decision to the server; the resulting state change comes back
        // through the session's Changed event into ShowState.
        var yes = Theme.MakeButton(Loc.T("clipsync.pair"), true); yes.Click += (_, _) => _server?.ConfirmPairing(true);
        var no = Theme.MakeButton(Loc.T("clipsync.cancel")); no.Margin = new Thickness(8, 0, 0, 0); no.Click += (_, _) => _server?.ConfirmPairing(false);
        _confirmButtons.Children.Add(yes); _confirmButtons.Children.Add(no);
        qrPanel.Children.Add(_confirmButtons);
        _newCode = Theme.MakeButton(Loc.T("clipsync.newCode"));
        _newCode.HorizontalAlignment = HorizontalAlignment.Center; _newCode.Visibility = Visibility.Collapsed;
        _newCode.Click += (_, _) => NewCode();
        qrPanel.Children.Add(_newCode);
        root.Children.Add(Theme.Card(qrPanel));

        _enable = new CheckBox { Content = Loc.T("clipsync.enable"), Foreground = Theme.TextBrush, Margin = new Thickness(2, 12, 0, 4) };
        // Handles Click rather than Checked, so RefreshPhones setting IsChecked in code does not
        // re-enter this handler.
        _enable.Click += (_, _) =>
        {
            bool on = _enable.IsChecked == true;
            _host.ClipSyncUserEnabled = on;
            if (on) Start();
            else
            {
                // Turning off detaches the window from the server and hides all pairing controls;
                // the host flag set above is what the host reads for the service itself.
                if (_server != null) _server.Changed -= OnServerChanged;
                _server = null; _session = null;
                _qr.Visibility = _code.Visibility = _confirmButtons.Visibility = _newCode.Visibility = Visibility.Collapsed;
                _status.Text = Loc.T("clipsync.off");
                RefreshPhones();
            }
        };
        root.Children.Add(_enable);
        root.Children.Add(new TextBlock { Text = Loc.T("clipsync.phones"), Foreground = Theme.TextBrush, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 8, 0, 4) });
        _phones = new StackPanel();
        root.Children.Add(Theme.Card(_phones));
        root.Children.Add(Muted(Loc.T("clipsync.privacy"), 10));
        root.Children.Add(Muted(Loc.T("clipsync.firewall"), 4));
        var close = Theme.MakeButton(Loc.T("clipsync.close"));
        close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 10, 0, 0);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;

        _timer.Tick += (_, _) => Tick();
        // Pairing starts and the countdown begins only once the window is on screen.
        Loaded += (_, _) => { Start(); _timer.Start(); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_server != null) _server.Changed -= OnServerChanged;
            _server?.EndPairing();           // an un-confirmed session must not linger
            // The host is told last, after the window has detached and ended pairing, so it
            // decides about the server with no session left open.
            _host.ClipSyncWindowClosed();
        };
    }

    private static TextBlock Muted(string s, double top = 0) => new()
    {
        Text = s, Foreground = Theme.MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, top, 0, 2)
    };

    /// <summary>
    /// Policy-off wins over everything and also locks the checkbox; otherwise opening the window
    /// counts as opting in.
    /// </summary>
    private void Start()
    {
        if (_host.ClipSyncPolicyOff)
        {
            _qr.Visibility = Visibility.Collapsed;
            _status.Text = Loc.T("clipsync.policyOff");
            _enable.IsEnabled = false;
            RefreshPhones();
            return;
        }
        if (!_host.ClipSyncUserEnabled) _host.ClipSyncUserEnabled = true;
        // Detaching from any earlier server before replacing it keeps a repeated Start, for
        // example from the checkbox, from adding duplicate Changed handlers.
        if (_server != null) _server.Changed -= OnServerChanged;
        _server = _host.ClipSyncServerForPairing();
        _status.Foreground = Theme.MutedBrush;
        if (_server == null)
        {
            // The placeholder gets "?" because the host returns no failure reason, only null.
            _status.Text = Loc.T("clipsync.startFailed", "?");
            RefreshPhones();
            return;
        }
        _server.Changed += OnServerChanged;
        NewCode();
        RefreshPhones();
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the refresh is queued onto the dispatcher.
    /// </summary>
    private void OnServerChanged() => Dispatcher.BeginInvoke(RefreshPhones);

    private void NewCode()
    {
        if (_server == null) return;
        // Each call opens a new session; events from the previous one stop matching _session and
        // are ignored by ShowState.
        _session = _server.BeginPairing(Validity);
        _session.Changed += s => Dispatcher.BeginInvoke(() => ShowState(s));
        _code.Visibility = _confirmButtons.Visibility = _newCode.Visibility = Visibility.Collapsed;
        // With no address in the payload the phone would have nothing to connect to, so no QR is
        // shown and the user retries with New code.
        if (_session.Payload.Addresses.Count == 0)
        {
            _qr.Visibility = Visibility.Collapsed;
            _status.Text = Loc.T("clipsync.noNetwork");
            _newCode.Visibility = Visibility.Visible;   // retry once a network appears
            // The session ends here, so no countdown replaces the message.
            _server.EndPairing();
            _session = null;
            return;                                     // never emit a dead QR
        }
        // Shown only after the address check, then Tick fills the countdown text at once instead
        // of waiting a second.
        _qr.Source = QrImage(_session.Payload.Encode());
        _qr.Visibility = Visibility.Visible;
        Tick();
    }

    private void Tick()
    {
        var s = _session;
        // Counts down only while awaiting the phone; from Confirming onwards ShowState owns the
        // status text.
        if (s == null || s.State != ClipSyncServer.PairState.AwaitingPhone) return;
        var left = s.ExpiresUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            // Expiry is enforced locally too, ending the server session and offering a new code.
            _server?.EndPairing();
            _qr.Visibility = Visibility.Collapsed;
            _status.Text = Loc.T("clipsync.expired");
            _newCode.Visibility = Visibility.Visible;
            _session = null;
            return;
        }
        // Minutes and zero-padded seconds, e.g. 272 seconds left gives TotalMinutes 4.53, shown as
        // "4:32".
        _status.Text = Loc.T("clipsync.waiting", $"{(int)left.TotalMinutes}:{left.Seconds:00}");
    }

    private void ShowState(ClipSyncServer.PairingSession s)
    {
        // Late events from a replaced or ended session, for example after expiry set _session to
        // null, must not overwrite the current view.
        if (!ReferenceEquals(s, _session)) return;
        switch (s.State)
        {
            case ClipSyncServer.PairState.Confirming:
                _qr.Visibility = Visibility.Collapsed;
                _status.Text = Loc.T("clipsync.confirm", s.PhoneName ?? "?");
                _code.Text = s.Code;
                _code.Visibility = Visibility.Visible;
                _confirmButtons.Visibility = Visibility.Visible;
                Activate();  // surface the "Pair?" foreground even if the user switched apps
                break;
            case ClipSyncServer.PairState.Paired:
                // The QR is already hidden from Confirming; the list is rebuilt so the new phone
                // appears.
                _code.Visibility = _confirmButtons.Visibility = Visibility.Collapsed;
                _status.Text = Loc.T("clipsync.paired", s.PhoneName ?? "?");
                _status.Foreground = Theme.Freeze(Theme.Green);
                _newCode.Visibility = Visibility.Visible;
                RefreshPhones();
                break;
            case ClipSyncServer.PairState.Failed:
            case ClipSyncServer.PairState.Expired:
                _qr.Visibility = _code.Visibility = _confirmButtons.Visibility = Visibility.Collapsed;
                _status.Text = s.State == ClipSyncServer.PairState.Expired ? Loc.T("clipsync.expired") : Loc.T("clipsync.failed", s.FailReason ?? "?");
                _newCode.Visibility = Visibility.Visible;
                break;
        }
    }

    private void RefreshPhones()
    {
        // The checkbox shows the combined host state, so a policy block reads as unchecked even if
        // the user enabled sync.
        _enable.IsChecked = _host.ClipSyncUserEnabled && !_host.ClipSyncPolicyOff;
        _phones.Children.Clear();
        // Without a server the list is empty and only the no-phones message shows.
        var list = _server?.Phones ?? Array.Empty<PairedPhone>();
        if (list.Count == 0) { _phones.Children.Add(Muted(Loc.T("clipsync.noPhones"))); return; }
        foreach (var p in list)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var unpair = Theme.MakeButton(Loc.T("clipsync.unpair"), false, true);
            // Copied to a local so each button's handler captures its own phone's id.
            var id = p.Id;
            // The button is disabled while the unpair awaits to stop repeat clicks; the rebuild
            // afterwards replaces it anyway.
            unpair.Click += async (_, _) => { unpair.IsEnabled = false; if (_server != null) await _server.UnpairAsync(id); RefreshPhones(); };
            DockPanel.SetDock(unpair, Dock.Right);
            line.Children.Add(unpair);
            line.Children.Add(new TextBlock
            {
                Text = Loc.T("clipsync.phoneLine", p.Name, p.PairedUtc.ToLocalTime().ToString("d"), (_server?.IsConnected(p.Id) == true) ? Loc.T("clipsync.connected") : ""),
                Foreground = Theme.TextBrush, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            _phones.Children.Add(line);
        }
    }

    /// <summary>Render the QR on demand (never cached to disk).</summary>
    public static BitmapSource QrImage(string text)
    {
        using var gen = new QRCodeGenerator();
        // Error-correction level M, about 15% of the code recoverable.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Renders the code as PNG bytes at 8 pixels per module.
        var png = new PngByteQRCode(data).GetGraphic(8);
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(png))
        {
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // right after.
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
        }
        // Freezing makes the bitmap immutable and usable from any thread.
        bmp.Freeze();
        return bmp;
    }
}
