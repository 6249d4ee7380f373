/*
 * Builds a borderless, topmost, centred card that explains an AgeGuard block result to a child or
 * shows a calm support screen. The constructor picks one of three layouts: support when the flag
 * is set, self-harm when the result says so, and an ordinary block otherwise. The support and
 * self-harm layouts also list helpline rows from guard.Resources. When a FamilyStore has a local
 * effective policy with a PIN, and the screen is neither support nor an Always result, an
 * expandable PIN panel calls store.Unlock and records success in Unlocked; Line supplies the
 * shared paragraph style.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Child-readable explanation shown when the scanner blocks something,
/// and the self-harm helpline / support screen. A help screen is not a
/// bypass — the override panel is hidden for it.
/// </summary>
public sealed class FamilyWindow : Window
{
    /// <summary>
    /// This becomes true only after a successful unlock, and it stays true even if the window is then
    /// closed with OK.
    /// </summary>
    public bool Unlocked { get; private set; }

    // Families in the middle of a recovery get a calm
    // support screen instead of the block screen.
    public FamilyWindow(AgeGuard guard, AgeResult result, FamilyStore? store = null, bool support = false)
    {
        var lang = Loc.Current;
        // T reads the language once, so every string in this window uses the language current at
        // construction; vars fill placeholders such as category or time.
        string T(string key, IDictionary<string, string>? vars = null) => guard.Message(key, lang, vars);

        Title = "BravoVel";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF throws unless WindowStyle is None when AllowsTransparency is true, so these two
        // settings must stay paired; with the transparent background only the rounded card is
        // visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The card has a fixed width of 460, so the window takes that width and grows in height to
        // fit the content.
        SizeToContent = SizeToContent.WidthAndHeight;
        Theme.InitWindow(this);

        var panel = new StackPanel();
        var card = new Border
        {
            Background = Theme.BgBrush, BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(22), Width = 460,
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.5, Color = Colors.Black },
        };
        Content = card;

        // help is true for both support and self-harm, and it selects the heart icon and the
        // helpline list; if both are set, the support title and body win.
        var help = support || result.SelfHarm;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new TextBlock { Text = help ? "\U0001F499" : "\U0001F6E1",
            FontSize = 22, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock {
            Text = support ? T("supportTitle") : result.SelfHarm ? T("selfHarmTitle") : T("title"),
            Foreground = Theme.TextBrush, FontSize = 17, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 380, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(header);

        if (support)
        {
            panel.Children.Add(Line(T("supportBody")));
        }
        else if (result.SelfHarm)
        {
            panel.Children.Add(Line(T("selfHarmBody")));
        }
        else
        {
            panel.Children.Add(Line(T("body")));
            // A category line appears only for ordinary blocks, shown as a muted label from
            // guard.CategoryLabel.
            if (result.Category is not null)
                panel.Children.Add(Line(T("category",
                    new Dictionary<string, string> { ["category"] = guard.CategoryLabel(result.Category) }),
                    12, false, Theme.MutedBrush));
        }

        if (help)
        {
            // List the regional helplines from the guard's resources.
            foreach (var linkRow in guard.Resources)
            {
                var row = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.TextBrush,
                    FontSize = 13, Margin = new Thickness(0, 0, 0, 6) };
                row.Inlines.Add(new Run(linkRow.Name) { FontWeight = FontWeights.SemiBold });
                row.Inlines.Add(new Run(" (" + linkRow.Region + "): " + linkRow.Detail + " "));
                // Link only an https URL; never open arbitrary strings.
                if (Uri.TryCreate(linkRow.Url, UriKind.Absolute, out var linkUri)
                    && linkUri.Scheme == Uri.UriSchemeHttps)
                {
                    // The link text shows only the host, while NavigateUri keeps the full checked
                    // URI.
                    var link = new Hyperlink(new Run(linkUri.Host)) { NavigateUri = linkUri, Foreground = Theme.AccentBrush };
                    // The handler starts the URI through the shell's default handler, using
                    // AbsoluteUri from the event.
                    link.RequestNavigate += (_, e) => {
                        try { System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                        catch { /* no browser available — ignore */ }
                    };
                    row.Inlines.Add(link);
                }
                panel.Children.Add(row);
            }
            // The trusted-adult line follows the helplines on both help screens, in bold.
            panel.Children.Add(Line(T("trustedAdult"), 13, true));
        }

        // Always results get a muted note, and the condition below also keeps the override panel
        // away from them.
        if (result.Always)
            panel.Children.Add(Line(T("always"), 11.5, false, Theme.MutedBrush));

        // Parent override, in-card and dialog-free. Hidden for the
        // support screen: a trusted adult shouldn't be a passcode away
        // from the crisis line.
        var eff = store?.Effective();
        // For example, a store whose effective policy has Source "remote", or HasPin false, gets
        // no override panel even on an ordinary block.
        if (!support && store is not null && !result.Always && eff is not null
            && eff.Source == "local" && eff.HasPin)
        {
            var unlockPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
            var pin = new PasswordBox
            {
                Width = 140, Background = Theme.Surface2Brush, Foreground = Theme.TextBrush,
                BorderBrush = Theme.BorderBrush, Padding = new Thickness(6, 4, 6, 4),
                MaxLength = 12, HorizontalAlignment = HorizontalAlignment.Left,
            };
            var msg = new TextBlock { Foreground = Theme.MutedBrush, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

            unlockPanel.Children.Add(new TextBlock { Text = T("pinLabel"), Foreground = Theme.MutedBrush,
                FontSize = 12, Margin = new Thickness(0, 0, 0, 3) });
            unlockPanel.Children.Add(pin);
            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each button passes a fixed mode string, "15m" or "1h", to store.Unlock, and its
            // label comes from unlock15 or unlock60.
            foreach (var (mode, key) in new[] { ("15m", "unlock15"), ("1h", "unlock60") })
            {
                var b = Theme.MakeButton(T(key), false, false);
                b.Margin = new Thickness(0, 0, 6, 0);
                b.Click += (_, _) =>
                {
                    // store is non-null here because the enclosing condition checked it before the
                    // lambda was created.
                    var change = store.Unlock(pin.Password, mode);
                    // The PIN is cleared after every attempt, successful or not, so a retry needs
                    // the PIN typed again.
                    pin.Clear();
                    if (change == FamilyChange.Ok)
                    {
                        // Later failed attempts never set this back to false.
                        Unlocked = true;
                        // UnlockUntil is Unix milliseconds; it is converted to local time and
                        // formatted as short time ("t") for the message.
                        var until = DateTimeOffset.FromUnixTimeMilliseconds(store.Current.UnlockUntil).LocalDateTime;
                        msg.Text = T("unlocked", new Dictionary<string, string> { ["time"] = until.ToString("t") });
                    }
                    else
                    {
                        // Any result other than Ok or LockedOut is reported as a wrong PIN.
                        msg.Text = change == FamilyChange.LockedOut ? T("lockedOut") : T("wrongPin");
                    }
                };
                buttons.Children.Add(b);
            }
            unlockPanel.Children.Add(buttons);
            unlockPanel.Children.Add(msg);

            // This underlined text acts as a disclosure. Clicking it hides the text, reveals the
            // collapsed PIN panel and moves focus into the PasswordBox.
            var parentLink = new TextBlock { Text = T("parentUnlock"), Foreground = Theme.MutedBrush,
                FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = TextDecorations.Underline, Margin = new Thickness(0, 6, 0, 0) };
            parentLink.MouseLeftButtonUp += (_, _) =>
            {
                unlockPanel.Visibility = Visibility.Visible;
                parentLink.Visibility = Visibility.Collapsed;
                pin.Focus();
            };

            panel.Children.Add(parentLink);
            panel.Children.Add(unlockPanel);
        }

        // OK is both the default and the cancel button, so Enter and Esc close the window as well
        // as a click.
        var ok = Theme.MakeButton(T("ok"), true, false);
        ok.IsDefault = true;
        ok.IsCancel = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 12, 0, 0);
        // Closing the window does not reset Unlocked, so callers can read it after the window
        // closes.
        ok.Click += (_, _) => Close();
        panel.Children.Add(ok);

        Loaded += (_, _) =>
        {
            // Only non-support windows activate and move focus to OK when loaded.
            if (!support) { Activate(); ok.Focus(); }
        };
    }

    /// <summary>
    /// Line is the shared paragraph builder: 13pt normal-weight text in the text brush, wrapped,
    /// with an 8px bottom margin. bold gives SemiBold, and a null brush falls back to
    /// Theme.TextBrush.
    /// </summary>
    internal static TextBlock Line(string text, double size = 13, bool bold = false, Brush? brush = null)
        => new()
        {
            Text = text, Foreground = brush ?? Theme.TextBrush, FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        };
}
