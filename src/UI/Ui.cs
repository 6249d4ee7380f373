/*
 * Builds the app's WPF elements from plain values: text styles, buttons, inputs, setting rows,
 * grouped cards, navigation tiles, option cards, severity strips, pills, icon tiles and an
 * entrance animation. Each builder makes new elements, takes fonts, brushes and named styles from
 * Theme, and wires a plain Action or Action<bool> into the element's Click or Checked events, so
 * callers never handle event arguments. Row, ListCard, NavRow, Choice and Point reuse the smaller
 * builders (Glyph, Caption, Badge, IconTile) inside grids with a glyph column, a stretching text
 * column and, where present, an auto-sized trailing column. Several builders copy the visible
 * title into the automation name and the description into help text, so screen readers announce
 * the same label the user sees. The named styles such as "VG.Toggle" and "VG.Choice" must exist in
 * Theme.Styles for these elements to get their intended look.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// Builders for the Fluent-style surface. Every one returns a freeze-safe, theme-bound WPF element.
public static partial class Ui
{
    // MARK: MDL2 glyphs used across the UI (name → code point)
    public static class Icons
    {
        /// <summary>
        /// Work and Briefcase share one code point, so either name renders the same glyph.
        /// </summary>
        public const string Home = "\uE80F", Shield = "\uEA18", Apps = "\uE71D", Rules = "\uE9D5", Bell = "\uEA8F",
            Clipboard = "\uE77F", Usb = "\uE88E", Print = "\uE749", Family = "\uE716", Work = "\uE821", Lock = "\uE72E",
            Help = "\uE897", Info = "\uE946", Search = "\uE721", Check = "\uE73E", Warning = "\uE7BA", Error = "\uEA39",
            ChevronRight = "\uE76C", ChevronDown = "\uE70D", Back = "\uE72B", Globe = "\uE774", Color = "\uE790",
            Power = "\uE7E8", Phone = "\uE8EA", Link = "\uE71B", Sync = "\uE895", Settings = "\uE713", History = "\uE81C",
            Document = "\uE8A5", Person = "\uE77B", Lightbulb = "\uEA80", Key = "\uE8D7", Eye = "\uE7B3", Add = "\uE710",
            Delete = "\uE74D", Pause = "\uE769", Play = "\uE768", Mail = "\uE715", Code = "\uE943", Desktop = "\uE7F4",
            Brightness = "\uE706", Education = "\uE7BE", Heart = "\uEB51", Pin = "\uE718", Download = "\uE896",
            Accept = "\uE8FB", Cloud = "\uE753", Tray = "\uE7C4", Contrast = "\uE7A1", Edit = "\uE70F", OpenInNew = "\uE8A7",
            Language = "\uF2B7", Robot = "\uE99A", Briefcase = "\uE821", Cancel = "\uE711", Filter = "\uE71C", Badge = "\uEC1B";
    }

    /// MDL2 glyph element.
    public static TextBlock Glyph(string glyph, double size = 16, Brush? fg = null) => new()
    {
        Text = glyph, FontFamily = Theme.IconFont, FontSize = size,
        Foreground = fg ?? Theme.TextBrush, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        LineHeight = size
    };

    /// Page title.
    public static TextBlock Title(string text) => new()
    {
        Text = text, FontFamily = Theme.DisplayFont, FontSize = 28, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.TextBrush, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// Group/card header (subtitle2).
    public static TextBlock Subtitle(string text) => new()
    {
        Text = text, FontFamily = Theme.DisplayFont, FontSize = 20, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.TextBrush, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Line height scales with font size at 1.43 times, so a 14 px body gets about 20 px lines and
    /// a larger size keeps the same proportional spacing.
    /// </summary>
    public static TextBlock Body(string text, Brush? fg = null, double size = 14) => new()
    {
        Text = text, Foreground = fg ?? Theme.TextBrush,
        FontSize = size, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.43
    };

    /// <summary>
    /// Muted 12 px text with a fixed 16 px line height; Row, ListCard, NavRow, Choice and Point
    /// reuse it and then change margins, and sometimes size, on the returned block.
    /// </summary>
    public static TextBlock Caption(string text, Brush? fg = null) => new()
    {
        Text = text, Foreground = fg ?? Theme.MutedBrush, FontSize = 12,
        TextWrapping = TextWrapping.Wrap, LineHeight = 16
    };

    /// Section label above a content card (caption with breathing room).
    public static TextBlock GroupHeader(string text) => new()
    {
        Text = text, Foreground = Theme.TextBrush,
        FontSize = 14, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(2, 22, 0, 8), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Hyperlink-style text button used for "Why is this locked?", embedded help references, etc.
    /// The one canonical link affordance — don't hand-roll per control.
    /// </summary>
    public static Button LinkButton(string text, Action click, string? tooltip = null)
    {
        // Left alignment makes the button size to its text instead of stretching across the
        // container, so only the words themselves are clickable.
        var b = new Button { Content = text, Style = (Style)Theme.Styles["VG.Button.Link"], ToolTip = tooltip, HorizontalAlignment = HorizontalAlignment.Left };
        // The handler drops sender and arguments, so callers pass only a parameterless action.
        b.Click += (_, _) => click();
        return b;
    }

    /// Inline link to an external URL. Thin wrapper over LinkButton using the shared AboutWindow.OpenUrl
    /// helper; the URL is shown as the tooltip.
    public static Button UrlLink(string text, string url) =>
        LinkButton(text, () => AboutWindow.OpenUrl(url), url);

    /// Accent or neutral button with optional leading glyph.
    public static Button Button(string text, Action click, bool primary = false, bool danger = false, string? chevron = null)
    {
        // Theme.MakeButton applies the primary or danger look; the margin is zeroed so spacing is
        // left to the surrounding layout.
        var b = Theme.MakeButton(text, primary, danger); b.Margin = new Thickness(0);
        // The chevron parameter is really any leading glyph; when it is given, the plain text
        // content is replaced by an icon-plus-label stack.
        if (chevron is not null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // BlockLineHeight with LineHeight 14 fixes the icon's line box at exactly 14 px
            // regardless of the icon font's metrics, and the 1 px top margin nudges it level with
            // the label.
            sp.Children.Add(new TextBlock { Text = chevron, FontFamily = Theme.IconFont, FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0), LineStackingStrategy = LineStackingStrategy.BlockLineHeight, LineHeight = 14 });
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            b.Content = sp;
            // The accessible name must come from the visible text, not the glyph.
            AutomationProperties.SetName(b, text);
        }
        b.Click += (_, _) => click();
        return b;
    }

    /// On/off switch with the current state rendered next to it (colour is never the only cue).
    public static CheckBox Toggle(bool on, string name, Action<bool>? changed = null, bool showState = true)
    {
        // A CheckBox restyled as a switch; the initial state is set here, before any handler is
        // attached, so construction never triggers the changed callback.
        var t = new CheckBox { IsChecked = on, Style = (Style)Theme.Styles["VG.Toggle"], VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(t, name);

        // Rewrites the label next to the switch from the current IsChecked value using the
        // localized "ui.on" or "ui.off" string; with showState false it does nothing and the
        // switch stays without a label.
        void Sync()
        {
            if (showState) t.Content = new TextBlock { Text = Loc.T(t.IsChecked == true ? "ui.on" : "ui.off"), Foreground = Theme.TextBrush };
        }

        // Runs once so the first label matches the initial state before any user change.
        Sync();
        // Sync runs before the callback, so the label already shows the new state when changed is
        // invoked. Only the Checked and Unchecked events are handled, so an indeterminate state
        // triggers neither.
        t.Checked += (_, _) => { Sync(); changed?.Invoke(true); };
        t.Unchecked += (_, _) => { Sync(); changed?.Invoke(false); };
        return t;
    }

    /// Single-line or multiline text entry.
    public static TextBox TextField(string text, string placeholder, string name, double width = double.NaN, bool multiline = false)
    {
        // TextBox has no placeholder property of its own, so the placeholder text is carried in
        // Tag; the default NaN width leaves the box sized by its layout.
        var tb = new TextBox { Text = text, Tag = placeholder, Width = width };
        if (multiline)
        {
            // Multiline mode lets Enter insert a newline, wraps long lines, starts at 76 px tall
            // with text anchored to the top, and shows a scroll bar only once the content
            // overflows.
            tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; tb.MinHeight = 76;
            tb.VerticalContentAlignment = VerticalAlignment.Top;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        AutomationProperties.SetName(tb, name); return tb;
    }

    public static PasswordBox Secret(string name, double width = 200)
    {
        // Capped so a pasted paragraph can never overflow the setup column (it truncates instead).
        var pb = new PasswordBox { Width = width, MaxLength = 64 };
        // The password box starts empty; it has no visible label of its own, so the automation
        // name is how assistive tools identify it.
        AutomationProperties.SetName(pb, name); return pb;
    }

    /// Value picker.
    public static ComboBox Combo(IEnumerable<string> items, int selected, string name, double width = 180)
    {
        // MinWidth rather than Width lets a longer item widen the box beyond the requested size.
        var c = new ComboBox { MinWidth = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var i in items) c.Items.Add(i);
        // Clamping keeps the index valid: -1 means no selection, 5 with three items becomes 2, and
        // -3 becomes -1. With no items the range is -1 to -1, so the result is -1.
        c.SelectedIndex = Math.Clamp(selected, -1, c.Items.Count - 1);
        AutomationProperties.SetName(c, name); return c;
    }

    /// A list row: glyph + title + caption on the left, custom control on the right.
    /// When <paramref name="below"/> is set (e.g. a Reset button) it renders as a panel INSIDE the same
    /// single card, separated by a divider — never a second card floating in the gap below.
    public static Border Row(string? glyph, string title, string? description, UIElement? control,
        UIElement? below = null, string? byOrg = null)
    {
        // Column 0 holds the glyph, column 1 stretches for the text, column 2 sizes to the
        // control; a row without a glyph leaves the Auto column at zero width.
        var grid = new Grid { MinHeight = 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (glyph is not null)
        {
            var g = Glyph(glyph, 18, Theme.TextBrush);
            // The 22 px glyph width plus the 16 px gap gives the 38 px indent used later for the
            // below element.
            g.Width = 22; g.Margin = new Thickness(0, 0, 16, 0);
            grid.Children.Add(g);
        }

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        // A WrapPanel lets the organisation badge drop under a long title instead of squeezing it.
        var titleRow = new WrapPanel();
        titleRow.Children.Add(new TextBlock
        {
            Text = title, Foreground = Theme.TextBrush, FontSize = 14,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        });
        if (byOrg is not null)
        {
            // When byOrg is given, an amber pill with a lock glyph follows the title to show who
            // controls the setting.
            var b = Badge(byOrg, Theme.P.Amber, Icons.Lock);
            b.Margin = new Thickness(8, 0, 0, 0);
            titleRow.Children.Add(b);
        }
        left.Children.Add(titleRow);
        if (!string.IsNullOrEmpty(description))
        {
            var cap = Caption(description);
            cap.Margin = new Thickness(0, 2, 0, 0);
            left.Children.Add(cap);
        }
        Grid.SetColumn(left, 1);
        grid.Children.Add(left);

        if (control is not null)
        {
            // Vertical centring is forced here and overrides any alignment the caller set on the
            // control.
            if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);
            // The title becomes the automation name only when the control has none, so a name
            // already set, for example by Toggle, is kept. Only a Control gets this; a panel
            // passed in as the control does not.
            if (control is Control inner && string.IsNullOrEmpty(AutomationProperties.GetName(inner)))
                AutomationProperties.SetName(inner, title);
            // The description is written as help text on any Control, replacing help text the
            // control already had.
            if (control is Control ctrlForHelp && !string.IsNullOrEmpty(description))
                AutomationProperties.SetHelpText(ctrlForHelp, description);
        }

        // Without a below element the grid is the card's child directly.
        UIElement row = grid;
        if (below is not null)
        {
            var panel = new StackPanel();
            panel.Children.Add(grid);
            // The divider's negative horizontal margins cancel the card's 16 px padding so the
            // line runs edge to edge.
            panel.Children.Add(new Border
            {
                Height = 1, Background = Theme.BorderBrush,
                Margin = new Thickness(-16, 12, -16, 12),   // bleed to the card edges; the card padding is 16
            });
            // Match the below-element indent to the row's text column (glyph + gap).
            if (below is FrameworkElement belowFe && glyph is not null && belowFe.Margin == default)
                belowFe.Margin = new Thickness(38, 0, 0, 0);
            // The indent above is applied only when there is a glyph and the below element still
            // has its default margin, so a caller's own margin is never overwritten.
            panel.Children.Add(below);
            row = panel;
        }

        // Padding of 16 by 13 sets the row's inner spacing, and the 4 px bottom margin leaves a
        // small gap between stacked cards.
        return new Border
        {
            Background = Theme.SurfaceBrush, BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 4), Child = row, SnapsToDevicePixels = true
        };
    }

    /// <summary>Several rows sharing a single bordered card, separated by inset dividers.</summary>
    public static Border ListCard(IEnumerable<(string? glyph, string title, string? description, UIElement? control)> rows)
    {
        // All rows go into one stack inside a single card, each row in its own grid.
        var panel = new StackPanel();
        bool first = true;
        foreach (var (glyph, title, description, control) in rows)
        {
            // A divider goes before every row but the first, so n rows get n−1 dividers; its 54 px
            // left inset equals the 16 px row margin plus the 22 px glyph plus the 16 px gap,
            // lining it up with the titles.
            if (!first)
                panel.Children.Add(new Border { Height = 1, Background = Theme.BorderBrush, Margin = new Thickness(54, 0, 0, 0) });
            first = false;

            // Each row carries its own 16 px side margins because the outer card has no padding,
            // unlike Row; this keeps the dividers flush with the card's right edge.
            var grid = new Grid { MinHeight = 40, Margin = new Thickness(16, 6, 16, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (glyph is not null)
            {
                // Passing null makes Glyph fall back to the theme text brush.
                var g = Glyph(glyph, 18, null);
                g.Width = 22; g.Margin = new Thickness(0, 0, 16, 0);
                grid.Children.Add(g);
            }

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            left.Children.Add(new TextBlock
            {
                Text = title, Foreground = Theme.TextBrush, FontSize = 14, TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(description))
            {
                var cap = Caption(description);
                cap.Margin = new Thickness(0, 1, 0, 0);
                left.Children.Add(cap);
            }
            Grid.SetColumn(left, 1);
            grid.Children.Add(left);

            if (control is not null)
            {
                if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                // Only the automation name is filled here; unlike Row, the description is not
                // copied into help text.
                if (control is Control inner && string.IsNullOrEmpty(AutomationProperties.GetName(inner)))
                    AutomationProperties.SetName(inner, title);
                Grid.SetColumn(control, 2);
                grid.Children.Add(control);
            }

            panel.Children.Add(grid);
        }

        // No padding on this card, so the row margins and divider insets alone set the spacing.
        return new Border
        {
            Background = Theme.SurfaceBrush, BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 4),
            Child = panel, SnapsToDevicePixels = true
        };
    }

    /// Navigation tile (title + caption + chevron) used for feature pages.
    public static Button NavRow(string glyph, string title, string description, Action click,
        string? trailing = null, bool external = false)
    {
        // Same three-column layout as Row: glyph, stretching text, and a trailing column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Glyph(glyph, 18, null);
        icon.Width = 22; icon.Margin = new Thickness(0, 0, 16, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, Foreground = Theme.TextBrush, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(description))
        {
            var cap = Caption(description);
            cap.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(cap);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The trailing column holds optional muted text, then a chevron, or an open-in-new glyph
        // when external is true.
        var trail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        if (trailing is not null)
            trail.Children.Add(new TextBlock { Text = trailing, Foreground = Theme.MutedBrush, FontSize = 13, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        trail.Children.Add(Glyph(external ? Icons.OpenInNew : Icons.ChevronRight, 12, Theme.MutedBrush));
        Grid.SetColumn(trail, 2);
        grid.Children.Add(trail);

        // The whole tile is a Button with the "VG.Button.Card" style, so mouse and keyboard
        // activation come from Button itself; MinHeight 64 keeps tiles even when the description
        // is short.
        var b = new Button
        {
            Content = grid, Style = (Style)Theme.Styles["VG.Button.Card"],
            Margin = new Thickness(0, 0, 0, 4), MinHeight = 64
        };
        // Accessible name from the visible title; the description (which can be long) is the help text.
        AutomationProperties.SetName(b, title);
        // Help text is set for any non-null description, even an empty one, while the visible
        // caption is skipped for empty strings.
        if (description is not null) AutomationProperties.SetHelpText(b, description);
        b.Click += (_, _) => click();
        return b;
    }

    /// Selectable option card (e.g. Kid / Work / Stealth preset). Returns the RadioButton with the
    /// card visuals as its content.
    public static RadioButton Choice(string group, string? glyph, string title, string description,
        bool isChecked, Action? chosen = null, UIElement? extra = null)
    {
        // The glyph column is accent-tinted and top-aligned so it stays beside the title when the
        // description wraps.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (glyph is not null)
        {
            var g = Glyph(glyph, 20, Theme.AccentBrush);
            g.Margin = new Thickness(0, 0, 14, 0); g.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(g);
        }
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextBrush, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(description))
        {
            // The caption is enlarged from 12/16 to 13/18 to suit the larger option card.
            var c = Caption(description, null);
            c.Margin = new Thickness(0, 3, 0, 0);
            c.FontSize = 13; c.LineHeight = 18;
            text.Children.Add(c);
        }
        // Extra content sits under the description in the text column, inside the same selectable
        // card.
        if (extra is not null) text.Children.Add(extra);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // GroupName ties cards together, so checking one unchecks the others with the same group
        // name even when they sit in different parents.
        var r = new RadioButton { Content = grid, IsChecked = isChecked, Style = (Style)Theme.Styles["VG.Choice"], GroupName = group };
        AutomationProperties.SetName(r, title);
        // Surface the description to screen readers too — on a Choice it IS the meaningful caption
        // for what selecting this option does.
        if (description is not null) AutomationProperties.SetHelpText(r, description);
        // chosen runs only when this card becomes selected; because IsChecked was set before this
        // handler was attached, an initially checked card does not call it at construction.
        if (chosen is not null) r.Checked += (_, _) => chosen();
        return r;
    }

    /// <summary>
    /// Severity levels for InfoBar; each selects a glyph and palette colour.
    /// </summary>
    public enum Info { Informational, Success, Warning, Error }

    /// Severity strip (e.g. "protection is active", "needs attention", errors).
    public static Border InfoBar(Info kind, string title, string? message = null, UIElement? action = null)
    {
        var p = Theme.P;
        // Success, Warning and Error get their own glyph and colour; Informational and any other
        // value fall to the default arm with the info glyph and accent text colour.
        var (glyph, tint) = kind switch
        {
            Info.Success => (Icons.Accept, p.Green),
            Info.Warning => (Icons.Warning, p.Amber),
            Info.Error => (Icons.Error, p.Red),
            _ => (Icons.Info, p.AccentText)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBrush = Theme.Freeze(tint);
        var icon = Glyph(glyph, 16, iconBrush);
        icon.VerticalAlignment = VerticalAlignment.Top; icon.Margin = new Thickness(0, 2, 12, 0);
        grid.Children.Add(icon);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Theme.TextBrush, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The title is a bold run; a non-empty message follows on the same wrapping text block
        // after three spaces in the muted brush.
        text.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(message)) { text.Inlines.Add(new Run("   ")); text.Inlines.Add(new Run(message) { Foreground = Theme.MutedBrush }); }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (action is not null)
        {
            // Negative vertical margins let the action extend 4 px into the bar's top and bottom
            // padding, so a button adds less height; 12 px separates it from the text.
            if (action is FrameworkElement afe) { afe.Margin = new Thickness(12, -4, 0, -4); afe.VerticalAlignment = VerticalAlignment.Center; }
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
        }

        // In high contrast the bar uses the plain background with a text-coloured border;
        // otherwise the tint is laid on at low alpha, for example 30 of 255 in dark mode and 26 in
        // light for the fill, 70 and 80 for the border.
        var bar = new Border
        {
            Background = p.HighContrast ? Theme.BgBrush : Theme.Freeze(Theme.WithAlpha(tint, (byte)(p.Dark ? 30 : 26))),
            BorderBrush = p.HighContrast ? Theme.TextBrush : Theme.Freeze(Theme.WithAlpha(tint, (byte)(p.Dark ? 70 : 80))),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 4),
            Child = grid
        };
        // Title and message are joined with ". ", so "Saved" and "All done" are announced as
        // "Saved. All done"; without a message only the title is used.
        AutomationProperties.SetName(bar, title + (string.IsNullOrEmpty(message) ? "" : ". " + message));
        // Polite live region so screen readers announce the status strip.
        AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Polite);
        return bar;
    }

    /// Compact status/capability pill (e.g. "Needs Admin", "Active", "Kid profile").
    public static Border Badge(string text, System.Windows.Media.Color color, string? glyph = null)
    {
        // Optional glyph then text, both in the full badge colour.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null)
            sp.Children.Add(new TextBlock { Text = glyph, FontFamily = Theme.IconFont, FontSize = 11, Foreground = Theme.Freeze(color),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 5, 0) });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Theme.Freeze(color), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // A corner radius of 11 gives the pill its rounded ends; the border keeps the full colour
        // in high contrast and drops to alpha 90 otherwise.
        var b = new Border
        {
            Background = Theme.HighContrast ? Theme.BgBrush : Theme.Freeze(Theme.WithAlpha(color, (byte)(Theme.IsDark ? 34 : 26))),
            BorderBrush = Theme.Freeze(Theme.WithAlpha(color, (byte)(Theme.HighContrast ? 255 : 90))),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 2, 10, 3),
            Child = sp, VerticalAlignment = VerticalAlignment.Center
        };
        // The automation name is the text alone; the glyph adds nothing to it.
        AutomationProperties.SetName(b, text);
        return b;
    }

    /// Round avatar/icon tile.
    public static Border IconTile(string glyph, System.Windows.Media.Color color, double size = 56)
    {
        // A corner radius of half the size makes the tile a circle, for example 28 for the default
        // 56 px tile.
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = Theme.HighContrast ? Theme.BgBrush : Theme.Freeze(Theme.WithAlpha(color, (byte)(Theme.IsDark ? 40 : 30))),
            BorderBrush = Theme.Freeze(Theme.WithAlpha(color, (byte)(Theme.HighContrast ? 255 : 110))), BorderThickness = new Thickness(1)
        };
        // The glyph is 45% of the tile size: 25.2 px at 56, or about 16.2 px for the 36 px tiles
        // Point uses.
        b.Child = Glyph(glyph, size * 0.45, Theme.Freeze(color));
        return b;
    }

    /// Setup bullet: tinted circle icon + bold title + muted description (first-run wizard pages).
    public static FrameworkElement Point(string glyph, string title, string text, System.Windows.Media.Color? color = null)
    {
        // The 14 px bottom margin spaces consecutive points in a vertical stack.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // AccentText (not Accent) is the default tint for the bullet icon.
        var tile = Ui.IconTile(glyph, color ?? Theme.P.AccentText, 36);
        tile.VerticalAlignment = VerticalAlignment.Top; tile.Margin = new Thickness(0, 0, 14, 0);
        row.Children.Add(tile);
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextBrush, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(text))
        {
            var c = Caption(text);
            c.FontSize = 13; c.LineHeight = 18;
            c.Margin = new Thickness(0, 2, 0, 0);
            col.Children.Add(c);
        }
        Grid.SetColumn(col, 1);
        row.Children.Add(col);
        return row;
    }

    // MARK: micro-interactions

    /// Fade + rise-in for a page or view root element.
    public static void Enter(FrameworkElement el)
    {
        // With reduced motion nothing is animated and the element keeps its current opacity and
        // transform.
        if (Theme.ReducedMotion) return;
        // Fade and rise share the same 180 ms duration and cubic ease-out, so they finish
        // together.
        var d = new Duration(TimeSpan.FromMilliseconds(180));
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, d) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        el.BeginAnimation(UIElement.OpacityProperty, fade);
        var rise = new System.Windows.Media.Animation.DoubleAnimation(8, 0, d) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        // A new TranslateTransform replaces any RenderTransform already on the element; it starts
        // 8 px low and animates to 0 while opacity goes from 0 to 1.
        var t = new System.Windows.Media.TranslateTransform(0, 8); el.RenderTransform = t;
        t.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, rise);
    }
}
