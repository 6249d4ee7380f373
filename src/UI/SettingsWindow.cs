using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// The settings: a rail of sections with a search box, beside one page per section. Every page is
/// built with the window, so each setting has its control (<see cref="Bindings"/>) from the start;
/// a change is committed at once. Under the policy's LockSettings every bound control is disabled,
/// and a value the policy pins shows the organisation's value with its badge.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Cleared by the Closed handler, so after the window closes the next request creates a fresh
    /// one.
    /// </summary>
    static SettingsWindow? _open;

    /// <summary>The sections in rail order: each has a nav.&lt;id&gt; title and may have a page.&lt;id&gt; subtitle.</summary>
    public static IReadOnlyList<string> Sections { get; } =
        ["home", "protection", "apps", "rules", "alerts", "clipboard", "devices", "family", "company", "privacy", "help"];

    static readonly Dictionary<string, string> Glyphs = new()
    {
        ["home"] = Ui.Icons.Home, ["protection"] = Ui.Icons.Shield, ["apps"] = Ui.Icons.Apps, ["rules"] = Ui.Icons.Rules,
        ["alerts"] = Ui.Icons.Bell, ["clipboard"] = Ui.Icons.Clipboard, ["devices"] = Ui.Icons.Usb, ["family"] = Ui.Icons.Family,
        ["company"] = Ui.Icons.Work, ["privacy"] = Ui.Icons.Lock, ["help"] = Ui.Icons.Help,
    };

    /// <summary>The protection levels in picker order, with the minimum severity each stands for.</summary>
    static readonly (string Level, string Severity)[] Levels =
        [("critical", "critical"), ("relaxed", "high"), ("balanced", "medium"), ("strict", "low")];

    readonly UiContext _ctx;
    readonly Dictionary<string, FrameworkElement> _bindings = new();
    readonly Dictionary<string, FrameworkElement> _pages = new();
    readonly List<(string Section, string Title, string Hint)> _index = new();
    readonly Dictionary<string, (Border Marker, Border Bar, TextBlock Label)> _railItems = new();
    ContentControl _page = null!;
    ScrollViewer _scroll = null!;
    TextBox _search = null!;
    string _section = "home";
    /// <summary>The section whose page is being built; rows file their search entries under it.</summary>
    string _building = "home";
    /// <summary>A confirmation shown once at the top of a section after an action rebuilt the pages.</summary>
    (string Section, string Text)? _note;

    /// <summary>At most one settings window; a second ask brings it forward on the asked section.</summary>
    public static void ShowSingle(UiContext ctx, string? section = null)
    {
        if (_open is { IsVisible: true })
        {
            if (section != null) _open.Navigate(section);
            _open.Activate();
            return;
        }
        _open = new SettingsWindow(ctx, section);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    public SettingsWindow(UiContext ctx, string? section = null)
    {
        _ctx = ctx;
        Title = Loc.T("settings.title");
        Width = 1000;
        Height = 720;
        MinWidth = 860;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.InitWindow(this);

        Build();
        Navigate(section != null && Sections.Contains(section) ? section : "home");

        // Deferred, so the rebuild runs after Theme.Changed has finished raising.
        Action onThemeChanged = () => Dispatcher.BeginInvoke(new Action(Rebuild));
        Theme.Changed += onThemeChanged;
        Closed += (_, _) => Theme.Changed -= onThemeChanged;
    }

    /// <summary>AppSettings property name → the control that edits it.</summary>
    public IReadOnlyDictionary<string, FrameworkElement> Bindings => _bindings;

    /// <summary>The root of every section's page.</summary>
    public IEnumerable<FrameworkElement> PageRoots => _pages.Values;

    /// <summary>What the search box looks through: each row's section, title and explanation.</summary>
    public IEnumerable<(string Section, string Title, string Hint)> SearchIndex => _index;

    public string CurrentSection => _section;

    public void Navigate(string section)
    {
        if (!_pages.ContainsKey(section)) return;
        // Home shows live state (paused, what to fix), so it is built afresh on every visit.
        if (section == "home") _pages["home"] = Home();
        _section = section;
        _page.Content = SetupWindow.MaxWidthLeft(_pages[section], 760);
        _scroll.ScrollToTop();
        foreach (var (s, (marker, bar, label)) in _railItems)
        {
            bool current = s == section;
            marker.Background = current ? Theme.Freeze(Theme.P.Selected) : Brushes.Transparent;
            bar.Visibility = current ? Visibility.Visible : Visibility.Hidden;
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }
        Ui.Enter(_pages[section]);
    }

    // ---- build -------------------------------------------------------------

    void Build()
    {
        Background = Theme.BgBrush;
        _bindings.Clear();
        _index.Clear();
        foreach (var s in Sections)
        {
            _building = s;
            _pages[s] = s switch
            {
                "home" => Home(),
                "protection" => Protection(),
                "apps" => Apps(),
                "rules" => RulesPage(),
                "alerts" => Alerts(),
                "clipboard" => ClipboardPage(),
                "devices" => Devices(),
                "family" => Family(),
                "company" => Company(),
                "privacy" => Privacy(),
                _ => Help(),
            };
        }
        // Locked by the organisation: nothing here may change a setting.
        if (_ctx.Policy.LockSettings)
            foreach (var control in _bindings.Values)
                control.IsEnabled = false;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // ---- rail ----------------------------------------------------------
        var rail = new DockPanel { Margin = new Thickness(16, 22, 12, 16) };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 18) };
        brand.Children.Add(new Image { Source = SetupWindow.ShieldImage(), Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0) });
        brand.Children.Add(new TextBlock
        {
            Text = "BravoVel", FontFamily = Theme.DisplayFont, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextBrush, VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(brand, Dock.Top);
        rail.Children.Add(brand);

        _search = Ui.TextField("", Loc.T("nav.search"), Loc.T("nav.search"));
        _search.Margin = new Thickness(4, 0, 4, 14);
        _search.TextChanged += (_, _) => Search();
        DockPanel.SetDock(_search, Dock.Top);
        rail.Children.Add(_search);

        var items = new StackPanel();
        AutomationProperties.SetName(items, Loc.T("nav.name"));
        _railItems.Clear();
        foreach (var s in Sections)
        {
            var item = new Grid { MinHeight = 36, Margin = new Thickness(0, 0, 0, 2), Cursor = System.Windows.Input.Cursors.Hand };
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var marker = new Border { CornerRadius = new CornerRadius(4), Background = Brushes.Transparent };
            Grid.SetColumnSpan(marker, 2);
            item.Children.Add(marker);
            var bar = new Border
            {
                Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5), Background = Theme.AccentFillBrush,
                HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Hidden,
            };
            item.Children.Add(bar);
            item.Children.Add(Ui.Glyph(Glyphs[s], 16));
            var label = new TextBlock
            {
                Text = Loc.T("nav." + s), FontSize = 14, Foreground = Theme.TextBrush,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 1);
            item.Children.Add(label);
            AutomationProperties.SetName(item, Loc.T("nav." + s));
            var target = s;
            // Choosing a section ends a search.
            Ui.Activatable(item, () => { _search.Text = ""; Navigate(target); });
            _railItems[s] = (marker, bar, label);
            items.Children.Add(item);
        }
        rail.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        root.Children.Add(new Border { Child = rail, Background = Theme.BgBrush });

        // ---- content -------------------------------------------------------
        var content = new DockPanel();
        if (_ctx.Policy.LockSettings)
        {
            var locked = Ui.InfoBar(Ui.Info.Warning, Loc.T("ui.lockedTitle"),
                _ctx.Company?.IsLocked(DateTime.UtcNow) == true ? Loc.T("company.lockedNote") : null);
            locked.Margin = new Thickness(40, 18, 28, 0);
            DockPanel.SetDock(locked, Dock.Top);
            content.Children.Add(locked);
        }
        _page = new ContentControl { Focusable = false };
        _scroll = new ScrollViewer
        {
            Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
            Padding = new Thickness(40, 30, 28, 24),
        };
        content.Children.Add(_scroll);
        var contentHost = new Border
        {
            Child = content,
            Background = Theme.HighContrast ? Theme.BgBrush : Theme.Freeze(Theme.IsDark ? Theme.Hex("#272727") : Theme.Hex("#f9f9f9")),
            BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(8, 0, 0, 0),
        };
        Grid.SetColumn(contentHost, 1);
        root.Children.Add(contentHost);

        Content = root;
    }

    /// <summary>Re-draw in place: the language or theme changed, or an action changed several settings.</summary>
    void Rebuild()
    {
        Title = Loc.T("settings.title");
        Theme.InitWindowColors(this);
        string search = _search.Text;
        Build();
        Navigate(_section);
        _search.Text = search;
    }

    /// <summary>Rebuilds once the current handler has returned, with a confirmation on the given page.</summary>
    void RebuildWith(string section, string? note)
    {
        _note = note is null ? null : (section, note);
        Dispatcher.BeginInvoke(new Action(Rebuild));
    }

    void Search()
    {
        string q = _search.Text.Trim();
        if (q.Length == 0)
        {
            Navigate(_section);
            return;
        }
        var sp = new StackPanel();
        sp.Children.Add(SetupWindow.Header(Loc.T("nav.results", q), null));
        var hits = _index.Where(i => SettingsText.Matches(q, i.Title, i.Hint)).ToList();
        if (hits.Count == 0)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("nav.noResults")));
        foreach (var (section, title, hint) in hits)
            sp.Children.Add(Ui.NavRow(Glyphs[section], title, hint, () => { _search.Text = ""; Navigate(section); }, Loc.T("nav." + section)));
        _page.Content = SetupWindow.MaxWidthLeft(sp, 760);
        _scroll.ScrollToTop();
    }

    // ---- shared ------------------------------------------------------------

    StackPanel Page(string section)
    {
        var sp = new StackPanel();
        sp.Children.Add(SetupWindow.Header(Loc.T("nav." + section), Loc.TryT("page." + section)));
        if (_note is { } n && n.Section == section)
        {
            sp.Children.Add(Ui.InfoBar(Ui.Info.Success, n.Text));
            _note = null;
        }
        return sp;
    }

    void Index(string title, string? hint) => _index.Add((_building, title, hint ?? ""));

    /// <summary>The control of a setting; a value the policy pins cannot be changed here.</summary>
    void Bind(string setting, FrameworkElement control, bool pinned = false)
    {
        _bindings[setting] = control;
        if (pinned) control.IsEnabled = false;
    }

    /// <summary>
    /// A row filed in the search index. With a setting, its control (or the element below, when
    /// there is no control) is bound to it; byOrg shows the organisation's badge and locks it.
    /// </summary>
    Border Row(string? glyph, string title, string? hint, FrameworkElement? control, string? setting = null,
        bool byOrg = false, FrameworkElement? below = null)
    {
        Index(title, hint);
        if (setting != null) Bind(setting, (control ?? below)!, byOrg);
        return Ui.Row(glyph, title, hint, control, below, byOrg: byOrg ? Loc.T("ui.byOrg") : null);
    }

    CheckBox Toggle(bool on, string name, Action<AppSettings, bool> write) =>
        Ui.Toggle(on, name, v => _ctx.Commit(w => write(w, v)));

    /// <summary>A setting typed as text, committed when the field loses focus with a changed text.</summary>
    TextBox TextSetting(string text, string placeholder, string name, Action<AppSettings, string> write, bool multiline = false)
    {
        var tb = Ui.TextField(text, placeholder, name, multiline ? double.NaN : 280, multiline);
        string was = tb.Text;
        tb.LostKeyboardFocus += (_, _) =>
        {
            if (tb.Text == was) return;
            was = tb.Text;
            string typed = tb.Text;
            _ctx.Commit(w => write(w, typed));
        };
        return tb;
    }

    static FrameworkElement Inline(params FrameworkElement[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) parts[i].Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(parts[i]);
        }
        return row;
    }

    static TextBlock Note(string text)
    {
        var c = Ui.Caption(text);
        c.Margin = new Thickness(2, 6, 0, 6);
        return c;
    }

    static int LevelIndex(string severity)
    {
        int i = Array.FindIndex(Levels, l => l.Severity.Equals(severity, StringComparison.OrdinalIgnoreCase));
        // An unknown severity reads as balanced, as ProtectionLevels does.
        return i < 0 ? 2 : i;
    }

    string BandName(string band) => band == "off" ? Loc.T("family.off")
        : _ctx.Age?.BandLabel(band) is { Length: > 0 } n && n != band ? n : Loc.T("setup.family.band." + band);

    static string LocalTime(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime.ToString("t");

    // ---- home --------------------------------------------------------------

    FrameworkElement Home()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        bool on = s.MasterEnabled || p.AlwaysOn, paused = on && _ctx.Paused();
        string level = Loc.T("level." + Levels[LevelIndex(p.MinimumSeverity ?? s.MinSeverity)].Level);
        var family = _ctx.Family?.Effective();

        var sp = new StackPanel();
        sp.Children.Add(SetupWindow.Header(
            Loc.T(!on ? "home.heroOff" : paused ? "home.heroPaused" : "home.heroOn"),
            !on ? Loc.T("home.heroOffText") : paused ? Loc.T("home.heroPausedText") : Loc.T("home.levelLine", level),
            Ui.Icons.Shield, !on ? Theme.P.Red : paused ? Theme.P.Amber : Theme.P.Green));

        var badges = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        void Badge(string text, Color color)
        {
            var b = Ui.Badge(text, color);
            b.Margin = new Thickness(0, 0, 8, 6);
            badges.Children.Add(b);
        }
        Badge(Loc.T(!on ? "home.state.off" : paused ? "home.state.paused" : "home.state.on"),
            !on ? Theme.P.Red : paused ? Theme.P.Amber : Theme.P.Green);
        Badge(s.ProtectEveryApp ? Loc.T("home.coverEvery") : Loc.T("home.coverApps", (p.MonitoredApps ?? s.MonitoredApps.ToArray()).Length), Theme.P.AccentText);
        Badge(Loc.T((p.OfflineMode ?? s.OfflineMode) ? "home.badgeOffline" : "home.badgeOnline"), Theme.P.Muted);
        if (family is { On: true })
            Badge(Loc.T("home.badgeFamily", BandName(family.Band)), Theme.P.AccentText);
        if (_ctx.Company?.IsLinked == true)
            Badge(Loc.T("company.managedBy", _ctx.Company.State.Name ?? _ctx.Company.State.Id), Theme.P.AccentText);
        sp.Children.Add(badges);

        // Browsers: installed ones first, whether or not they have reported yet.
        var now = _ctx.Now();
        IReadOnlyList<HeartbeatEntry> hb;
        try { hb = Heartbeat.ReadAll(); } catch { hb = Array.Empty<HeartbeatEntry>(); }
        IReadOnlyList<string> installed;
        try { installed = _ctx.Browsers(); } catch { installed = Array.Empty<string>(); }
        var browsers = installed.Concat(hb.Select(b => b.Browser)).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
        string? uncovered = browsers.FirstOrDefault(b => Heartbeat.CoverageFor(hb, b, now, "promptGuard") == BrowserCoverage.None);

        // What to fix, most important first.
        var fixes = new List<UIElement>();
        void Fix(string glyph, string title, string text, string go, Action act) =>
            fixes.Add(Ui.Row(glyph, title, text, Ui.Button(go, act, primary: true)));
        if (!on && !p.LockSettings)
            Fix(Ui.Icons.Power, Loc.T("home.fix.off"), Loc.T("home.fix.offText"), Loc.T("home.fix.turnOn"), () =>
            {
                _ctx.Commit(w => w.MasterEnabled = true);
                RebuildWith("home", null);
            });
        else if (paused && _ctx.Resume is { } resume)
            Fix(Ui.Icons.Play, Loc.T("home.fix.paused"), Loc.T("home.fix.pausedText"), Loc.T("tray.resume"), () =>
            {
                resume();
                Dispatcher.BeginInvoke(new Action(() => Navigate("home")));
            });
        if (!s.StartWithWindows && !p.LockSettings)
            Fix(Ui.Icons.Power, Loc.T("home.fix.start"), Loc.T("home.fix.startText"), Loc.T("home.fix.turnOn"), () =>
            {
                _ctx.Commit(w => w.StartWithWindows = true);
                _ctx.SetAutoStart(true);
                RebuildWith("home", null);
            });
        if (!s.SetupDone && _ctx.RunSetup is { } setup)
            Fix(Ui.Icons.Settings, Loc.T("home.fix.setup"), Loc.T("home.fix.setupText"), Loc.T("home.fix.setupGo"), setup);
        if (uncovered != null)
            Fix(Ui.Icons.Globe, Loc.T("home.fix.extension"), Loc.T("home.fix.extensionText"), Loc.T("home.fix.extensionGo"),
                () => UiContext.Open(AppDiscovery.ExtensionPage(uncovered)));
        if (family is { On: true, HasPin: false, Source: "local" })
            Fix(Ui.Icons.Family, Loc.T("home.fix.pin"), Loc.T("home.fix.pinText"), Loc.T("home.fix.pinGo"), () => Navigate("family"));
        if (_ctx.Company is { IsLinked: true } c && c.State.LastError is { } err)
            Fix(Ui.Icons.Work, Loc.T("home.fix.company"), Loc.T("company.lastError", CompanyLink.ErrorText(err)), Loc.T("company.syncNow"),
                async () =>
                {
                    _ = _ctx.SyncCompany is { } syncCompany ? await syncCompany() : await c.SyncAsync();
                    RebuildWith("home", null);
                });
        sp.Children.Add(Ui.GroupHeader(Loc.T("home.fixes")));
        if (fixes.Count == 0)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Success, Loc.T("home.allGood"), Loc.T("home.allGoodText")));
        foreach (var f in fixes)
            sp.Children.Add(f);

        if (browsers.Count > 0)
        {
            sp.Children.Add(Ui.GroupHeader(Loc.T("home.browsers")));
            sp.Children.Add(Ui.ListCard(browsers.Select(browser =>
            {
                var cov = Heartbeat.CoverageFor(hb, browser, now, "promptGuard");
                string name = Heartbeat.DisplayName(browser);
                UIElement control = cov switch
                {
                    BrowserCoverage.Covered => Ui.Badge(Loc.T("setup.browser.ok"), Theme.P.Green, Ui.Icons.Check),
                    BrowserCoverage.Off => Ui.Badge(Loc.T("home.extOff"), Theme.P.Amber, Ui.Icons.Warning),
                    _ => Ui.Button(Loc.T("setup.browser.get"), () => UiContext.Open(AppDiscovery.ExtensionPage(browser)), chevron: Ui.Icons.OpenInNew),
                };
                if (control is Button get) AutomationProperties.SetName(get, Loc.T("setup.browser.getFor", name));
                string? desc = cov == BrowserCoverage.None && s.CoverBrowsersWithoutExtension ? Loc.T("home.appCovers") : null;
                return ((string?)Ui.Icons.Globe, name, desc, (UIElement?)control);
            })));
        }

        sp.Children.Add(Ui.GroupHeader(Loc.T("home.shortcuts")));
        if (_ctx.OpenHistory is { } history)
            sp.Children.Add(Ui.NavRow(Ui.Icons.History, Loc.T("home.history"), Loc.T("home.historyText"), history));
        if (_ctx.RedactDocument is { } redact)
            sp.Children.Add(Ui.NavRow(Ui.Icons.Document, Loc.T("home.redact"), Loc.T("home.redactText"), redact));
        if (_ctx.RunSetup is { } again && s.SetupDone)
            sp.Children.Add(Ui.NavRow(Ui.Icons.Settings, Loc.T("home.setup"), Loc.T("home.setupText"), again));
        if (_ctx.PairPhone is { } pair && !_ctx.ClipSyncPolicyOff)
            sp.Children.Add(Ui.NavRow(Ui.Icons.Phone, Loc.T("tray.pairPhone"), Loc.T("home.pairText"), pair));
        return sp;
    }

    // ---- protection --------------------------------------------------------

    FrameworkElement Protection()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("protection");

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.protection.general")));
        sp.Children.Add(Row(Ui.Icons.Power, Loc.T("settings.master"), Loc.T("s.protection.masterText"),
            Toggle(s.MasterEnabled || p.AlwaysOn, Loc.T("settings.master"), (w, v) => w.MasterEnabled = v), "MasterEnabled", p.AlwaysOn));
        var start = Ui.Toggle(s.StartWithWindows, Loc.T("settings.startWithWindows"), v =>
        {
            _ctx.Commit(w => w.StartWithWindows = v);
            _ctx.SetAutoStart(v);
        });
        sp.Children.Add(Row(Ui.Icons.Power, Loc.T("settings.startWithWindows"), Loc.T("setup.startup.startText"), start, "StartWithWindows"));

        // A severity the policy sets is the one shown, and the picker is locked.
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.protection.levelTitle")));
        int at = LevelIndex(p.MinimumSeverity ?? s.MinSeverity);
        var level = Ui.Combo(Levels.Select(l => Loc.T("level." + l.Level)), at, Loc.T("s.protection.level"), width: 210);
        var levelText = Ui.Caption(Loc.T("level." + Levels[at].Level + "Text"));
        level.SelectionChanged += (_, _) =>
        {
            var l = Levels[Math.Max(0, level.SelectedIndex)];
            levelText.Text = Loc.T("level." + l.Level + "Text");
            _ctx.Commit(w => w.MinSeverity = l.Severity);
        };
        sp.Children.Add(Row(Ui.Icons.Shield, Loc.T("s.protection.level"), null, level, "MinSeverity", p.MinimumSeverity != null, levelText));
        sp.Children.Add(Row(Ui.Icons.Eye, Loc.T("setup.protection.alwaysMask"), Loc.T("setup.protection.alwaysMaskText"),
            Toggle(s.AlwaysMask || p.ForceRedaction, Loc.T("setup.protection.alwaysMask"), (w, v) => w.AlwaysMask = v), "AlwaysMask", p.ForceRedaction));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.protection.checks")));
        sp.Children.Add(Row(Ui.Icons.Edit, Loc.T("s.protection.enter"), Loc.T("s.protection.enterText"),
            Toggle(s.ScanOnEnter, Loc.T("s.protection.enter"), (w, v) => w.ScanOnEnter = v), "ScanOnEnter"));

        if (_ctx.Ai is { } ai)
        {
            sp.Children.Add(Ui.GroupHeader(Loc.T("s.ai.title")));
            var model = ai.Model;
            string mode = ai.Mode;
            var status = Ui.Caption(mode == "on" ? Loc.T("s.ai.onByOrg") : mode == "off" ? Loc.T("s.ai.offByOrg")
                : model?.Installed == true ? Loc.T("s.ai.onPc", model.Spec.Version, (model.TotalSize / 1048576.0).ToString("0"))
                : Loc.T("s.ai.notDownloaded"));
            // "on" always shows checked and "off" unchecked; otherwise it is the person's choice
            // once the model is installed.
            var use = Ui.Toggle(mode == "on" || (mode != "off" && s.AiEnabled && model?.Installed == true), Loc.T("s.ai.use"));
            bool suppress = false;
            use.Checked += async (_, _) =>
            {
                if (suppress) return;
                if (model == null || model.Installed)
                {
                    _ctx.Commit(w => w.AiEnabled = true);
                    return;
                }
                // The consent gate commits AiEnabled once the model is downloaded; declined or
                // failed puts the switch back.
                if (!await AiConsent.ConfirmAndDownloadAsync(this, _ctx, model, t => status.Text = t))
                {
                    suppress = true;
                    use.IsChecked = false;
                    suppress = false;
                }
            };
            use.Unchecked += (_, _) =>
            {
                if (!suppress) _ctx.Commit(w => w.AiEnabled = false);
            };
            sp.Children.Add(Row(Ui.Icons.Robot, Loc.T("s.ai.use"), Loc.T("s.ai.text"), use, "AiEnabled", mode != "optional", status));
            if (model == null) use.IsEnabled = false;

            var threshold = new Slider
            {
                Minimum = 0.3, Maximum = 0.99, Value = ai.Threshold, TickFrequency = 0.01, IsSnapToTickEnabled = true,
                Width = 200, VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(threshold, Loc.T("s.ai.threshold"));
            var percent = new TextBlock { Text = threshold.Value.ToString("P0"), Foreground = Theme.MutedBrush, MinWidth = 44, VerticalAlignment = VerticalAlignment.Center };
            threshold.ValueChanged += (_, e) =>
            {
                percent.Text = e.NewValue.ToString("P0");
                _ctx.Commit(w => w.AiThreshold = Math.Round(e.NewValue, 2));
            };
            bool thresholdByOrg = p.AiThreshold != null;
            sp.Children.Add(Row(null, Loc.T("s.ai.threshold"), Loc.T("s.ai.thresholdText"), Inline(threshold, percent), byOrg: thresholdByOrg));
            Bind("AiThreshold", threshold, thresholdByOrg);
        }
        return sp;
    }

    // ---- apps --------------------------------------------------------------

    FrameworkElement Apps()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("apps");
        // A list the policy sets replaces the person's own, which then cannot be edited here.
        bool managed = p.MonitoredApps is { Length: > 0 };

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.apps.protected")));
        Index(Loc.T("s.apps.protected"), Loc.T("s.apps.listText"));
        sp.Children.Add(Note(managed ? Loc.T("tray.appListManaged") : Loc.T("s.apps.listText")));

        var list = new ContentControl { Focusable = false };
        var status = Note("");
        void Fill()
        {
            var apps = managed ? p.MonitoredApps : _ctx.Settings.Current.MonitoredApps.ToArray();
            list.Content = Ui.ListCard(apps!.Select(a => ((string?)Ui.Icons.Apps, a, (string?)null, managed ? null : (UIElement?)RemoveButton(a))));
        }
        Button RemoveButton(string app)
        {
            var x = Ui.Button("×", () =>
            {
                string gone = MonitorPolicy.Normalize(app);
                _ctx.Commit(w => w.MonitoredApps.RemoveAll(m => MonitorPolicy.Normalize(m).Equals(gone, StringComparison.OrdinalIgnoreCase)));
                Fill();
            });
            x.Style = (Style)Theme.Styles["VG.Button.Subtle"];
            AutomationProperties.SetName(x, Loc.T("s.apps.removeNamed", app));
            x.ToolTip = Loc.T("s.apps.removeNamed", app);
            return x;
        }
        bool Add(string process)
        {
            string app = MonitorPolicy.Normalize(process);
            if (app.Length == 0) return false;
            _ctx.Commit(w =>
            {
                if (!w.MonitoredApps.Any(m => MonitorPolicy.Normalize(m).Equals(app, StringComparison.OrdinalIgnoreCase)))
                    w.MonitoredApps.Add(app);
            });
            status.Text = Loc.T("s.apps.added", app);
            Fill();
            return true;
        }
        Fill();

        var name = Ui.TextField("", Loc.T("s.apps.addPlaceholder"), Loc.T("s.apps.addPlaceholder"), 220);
        var add = Ui.Button(Loc.T("settings.addApp"), () =>
        {
            if (Add(name.Text)) name.Clear();
        }, chevron: Ui.Icons.Add);
        name.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && Add(name.Text)) { e.Handled = true; name.Clear(); }
        };
        // The app in front after three seconds is the one to protect: time to switch to it.
        Button current = null!;
        current = Ui.Button(Loc.T("settings.addCurrent"), () =>
        {
            current.IsEnabled = false;
            int left = 3;
            status.Text = Loc.T("settings.addCurrentCountdown", left);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                if (--left > 0)
                {
                    status.Text = Loc.T("settings.addCurrentCountdown", left);
                    return;
                }
                timer.Stop();
                current.IsEnabled = true;
                string? process = Interop.Foreground.ProcessName();
                if (process == null || MonitorPolicy.IsSelf(process)) status.Text = Loc.T("settings.addCurrentNone");
                else Add(process);
            };
            timer.Start();
        }, chevron: Ui.Icons.Desktop);
        var adding = Inline(name, add, current);
        adding.Margin = new Thickness(0, 8, 0, 0);
        if (managed) adding.Visibility = Visibility.Collapsed;

        var box = new StackPanel();
        box.Children.Add(list);
        box.Children.Add(adding);
        box.Children.Add(status);
        Bind("MonitoredApps", box, managed);
        sp.Children.Add(box);

        if (!managed && !p.LockSettings)
        {
            IReadOnlyList<AppDiscovery.KnownApp> detected;
            // Any detection failure is shown as nothing found.
            try { detected = _ctx.DetectApps(); } catch { detected = Array.Empty<AppDiscovery.KnownApp>(); }
            var found = detected.Where(a => !s.MonitoredApps.Any(m => MonitorPolicy.Normalize(m).Equals(a.Process, StringComparison.OrdinalIgnoreCase))).ToList();
            if (found.Count > 0)
            {
                sp.Children.Add(Ui.GroupHeader(Loc.T("s.apps.found")));
                Index(Loc.T("s.apps.found"), Loc.T("s.apps.foundText"));
                sp.Children.Add(Note(Loc.T("s.apps.foundText")));
                sp.Children.Add(Ui.ListCard(found.Select(a =>
                {
                    Button protect = null!;
                    protect = Ui.Button(Loc.T("s.apps.addNamed", a.Name), () =>
                    {
                        if (Add(a.Process)) protect.IsEnabled = false;
                    });
                    return ((string?)Ui.Icons.Apps, a.Name, (string?)null, (UIElement?)protect);
                })));
            }
        }

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.apps.more")));
        sp.Children.Add(Row(Ui.Icons.Apps, Loc.T("settings.everyApp.title"), Loc.T("settings.everyApp.text"),
            Toggle(s.ProtectEveryApp, Loc.T("settings.everyApp.title"), (w, v) => w.ProtectEveryApp = v), "ProtectEveryApp"));
        sp.Children.Add(Row(Ui.Icons.Cancel, Loc.T("s.apps.exclusions"), null,
            TextSetting(string.Join(", ", s.ProtectEveryAppExclusions), "", Loc.T("s.apps.exclusions"),
                (w, t) => w.ProtectEveryAppExclusions = SettingsText.Split(t)), "ProtectEveryAppExclusions"));
        sp.Children.Add(Row(Ui.Icons.Document, Loc.T("s.apps.documents"), Loc.T("s.apps.documentsText"),
            TextSetting(string.Join(", ", SettingsText.DocumentApps(s)), "", Loc.T("s.apps.documents"),
                (w, t) => SettingsText.SetDocumentApps(w, SettingsText.Split(t))), "EnterModes"));
        sp.Children.Add(Row(Ui.Icons.Filter, Loc.T("settings.strictness"), Loc.T("settings.strictnessNote"), null, "AppStrictness",
            below: TextSetting(SettingsText.FormatPairs(s.AppStrictness), "WhatsApp = relaxed", Loc.T("settings.strictness"),
                (w, t) => w.AppStrictness = SettingsText.ParsePairs(t), multiline: true)));
        var cover = Toggle(s.CoverBrowsersWithoutExtension, Loc.T("settings.coverBrowsers.title"), (w, v) => w.CoverBrowsersWithoutExtension = v);
        sp.Children.Add(Row(Ui.Icons.Globe, Loc.T("settings.coverBrowsers.title"), Loc.T("settings.coverBrowsers.text"), cover,
            "CoverBrowsersWithoutExtension"));
        // A policy app list decides which browsers are watched, so this switch stays as it is.
        if (managed) cover.IsEnabled = false;

        sp.Children.Add(Ui.GroupHeader(Loc.T("outlook.heading")));
        var addin = new OutlookAddin();
        bool outlookByPolicy = p.OutlookAddin != null;
        var outlookStatus = Note(outlookByPolicy ? Loc.T("outlook.byPolicy") : Loc.T("outlook.honest"));
        Button install = null!;
        install = Ui.Button(Loc.T("outlook.install"), async () =>
        {
            install.IsEnabled = false;
            outlookStatus.Text = Loc.T("outlook.working");
            var r = await addin.InstallAsync("settings", p.OfflineMode == true);
            install.IsEnabled = true;
            outlookStatus.Text = r.Message;
        }, primary: true);
        var remove = Ui.Button(Loc.T("outlook.remove"), () => outlookStatus.Text = addin.Remove("settings").Message);
        install.IsEnabled = remove.IsEnabled = !outlookByPolicy;
        var check = Ui.Button(Loc.T("outlook.status"), () =>
        {
            try { outlookStatus.Text = addin.GetStatus().Summary; }
            catch (Exception ex) { outlookStatus.Text = ex.Message; }
        });
        var fromFile = Ui.Button(Loc.T("outlook.addFromFile"), () => UiContext.Open(OutlookAddin.SideloadPage), chevron: Ui.Icons.OpenInNew);
        var outlookPanel = new StackPanel();
        var buttons = new WrapPanel();
        foreach (var b in new[] { install, remove, check, fromFile })
        {
            b.Margin = new Thickness(0, 0, 8, 6);
            buttons.Children.Add(b);
        }
        outlookPanel.Children.Add(buttons);
        outlookPanel.Children.Add(outlookStatus);
        outlookPanel.Children.Add(Ui.UrlLink(Loc.T("outlook.guide"), OutlookAddin.InfoPage));
        sp.Children.Add(Row(Ui.Icons.Mail, Loc.T("outlook.title"), Loc.T("outlook.what"), null, below: outlookPanel));
        return sp;
    }

    // ---- detection & rules -------------------------------------------------

    FrameworkElement RulesPage()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var rules = _ctx.Rules;
        var sp = Page("rules");

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.rules.categories")));
        Index(Loc.T("s.rules.categories"), Loc.T("s.rules.categoriesText"));
        sp.Children.Add(Note(Loc.T("s.rules.categoriesText")));
        var categories = Ui.ListCard(rules.CategoryIds.Select(id =>
        {
            string label = Loc.Category(id, rules.Categories.TryGetValue(id, out var d) ? d.Label : null);
            bool on = !s.Categories.TryGetValue(id, out var v) || v;
            return ((string?)null, label, (string?)null, (UIElement?)Toggle(on, label, (w, x) => w.Categories[id] = x));
        }));
        Bind("Categories", categories);
        sp.Children.Add(categories);

        // Packs the policy turns on are the only ones on, and the switches are locked.
        bool packsByOrg = p.EnabledPacks is { Length: > 0 };
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.rules.packs")));
        Index(Loc.T("s.rules.packs"), Loc.T("s.rules.packsText"));
        sp.Children.Add(Note(packsByOrg ? Loc.T("ui.byOrg") : Loc.T("s.rules.packsText")));
        var packs = Ui.ListCard(rules.PackIds.Select(id =>
        {
            string label = Loc.Pack(id, rules.Packs.TryGetValue(id, out var d) ? d.Label : null);
            bool on = packsByOrg ? p.EnabledPacks.Contains(id, StringComparer.OrdinalIgnoreCase) : s.IsPackEnabled(id);
            return ((string?)null, label, (string?)null, (UIElement?)Toggle(on, label, (w, x) => w.Packs[id] = x));
        }));
        Bind("Packs", packs, packsByOrg);
        sp.Children.Add(packs);

        // The preset tunes several settings at once (as the setup's industry page does), so the
        // pages are rebuilt to show them.
        var industries = Industry.All;
        var industry = Ui.Combo(industries.Select(i => Loc.T("industry." + i.Id)),
            industries.ToList().FindIndex(i => i.Id == s.SetupIndustry), Loc.T("s.rules.industry"), width: 200);
        var apply = Ui.Button(Loc.T("family.apply"), () =>
        {
            if (industry.SelectedIndex < 0) return;
            var ind = industries[industry.SelectedIndex];
            _ctx.Commit(w =>
            {
                ind.ApplyTo(w, rules.PackIds);
                w.SetupIndustry = ind.Id;
            });
            RebuildWith("rules", Loc.T("s.rules.industryApplied", Loc.T("industry." + ind.Id), Loc.T("level." + ProtectionLevels.Id(ind.Level))));
        });
        var preset = Inline(industry, apply);
        preset.IsEnabled = !p.LockSettings;
        sp.Children.Add(Row(Ui.Icons.Briefcase, Loc.T("s.rules.industry"), Loc.T("s.rules.industryText"), preset));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.rules.yours")));
        sp.Children.Add(Row(Ui.Icons.Key, Loc.T("settings.terms"), Loc.T("settings.termsNote"), null, "ConfidentialTerms",
            below: TextSetting(string.Join(Environment.NewLine, s.ConfidentialTerms), Loc.T("s.rules.termsPlaceholder"), Loc.T("s.rules.yours"),
                (w, t) => w.ConfidentialTerms = SettingsText.Split(t, lines: true), multiline: true)));
        sp.Children.Add(Row(Ui.Icons.Badge, Loc.T("settings.labels"), Loc.T("settings.labelsNote"), null, "ProtectedLabels",
            below: TextSetting(string.Join(Environment.NewLine, s.ProtectedLabels), "", Loc.T("settings.labels"),
                (w, t) => w.ProtectedLabels = SettingsText.Split(t, lines: true), multiline: true)));
        if (p.ProtectedLabels is { Length: > 0 } orgLabels)
            sp.Children.Add(Note(Loc.T("settings.labelsByPolicy", string.Join(", ", orgLabels))));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.rules.more")));
        var git = Ui.Toggle(SetupWindow.SafeGitEnabled(), Loc.T("s.rules.git"));
        bool undo = false;
        git.Checked += (_, _) =>
        {
            if (undo) return;
            // Enable refuses, with a reason, when git is missing or another tool owns the hooks.
            string? err = CommitScanner.Enable(Environment.ProcessPath ?? "");
            if (err == null) return;
            UiContext.Ask(this, err, "BravoVel", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            undo = true;
            git.IsChecked = false;
            undo = false;
        };
        git.Unchecked += (_, _) =>
        {
            if (!undo) CommitScanner.Disable();
        };
        sp.Children.Add(Row(Ui.Icons.Code, Loc.T("s.rules.git"), Loc.T("settings.gitHookNote"), git));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.rules.shared")));
        sp.Children.Add(Note(Loc.T("settings.linkShared", s.Allowlist.Count, s.CustomRules.Count, s.DisabledDetectors.Count)));
        return sp;
    }

    // ---- alerts & look -----------------------------------------------------

    FrameworkElement Alerts()
    {
        var s = _ctx.Settings.Current;
        var sp = Page("alerts");

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.alerts.look")));
        string[] themes = ["system", "light", "dark"];
        var theme = Ui.Combo(themes.Select(t => Loc.T("theme." + t)), Math.Max(0, Array.IndexOf(themes, s.Theme)), Loc.T("s.alerts.theme"), width: 210);
        theme.SelectionChanged += (_, _) =>
        {
            string mode = themes[Math.Max(0, theme.SelectedIndex)];
            _ctx.Commit(w => w.Theme = mode);
            Theme.Apply(mode);   // re-skins this window through its Changed handler
        };
        sp.Children.Add(Row(Ui.Icons.Brightness, Loc.T("s.alerts.theme"), Loc.T("s.alerts.themeText"), theme, "Theme"));
        if (Theme.HighContrast)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("theme.highContrast")));

        var langs = Loc.Languages;
        var lang = Ui.Combo(langs.Select(l => l.Name), Math.Max(0, Array.FindIndex(langs, l => l.Code == Loc.Current)),
            Loc.T("settings.language"), width: 210);
        lang.SelectionChanged += (_, _) =>
        {
            string code = langs[Math.Max(0, lang.SelectedIndex)].Code;
            if (code == Loc.Current) return;
            _ctx.Commit(w => w.Language = code);
            Loc.SetLanguage(code);
            // Deferred so the page holding this combo is not torn down from inside its own
            // SelectionChanged.
            Dispatcher.BeginInvoke(new Action(Rebuild));
        };
        sp.Children.Add(Row(Ui.Icons.Language, Loc.T("settings.language"), Loc.T("s.alerts.languageText"), lang, "Language"));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.alerts.onScreen")));
        sp.Children.Add(Row(Ui.Icons.Badge, Loc.T("setup.startup.pill"), Loc.T("setup.startup.pillText"),
            Toggle(s.ShowPill, Loc.T("setup.startup.pill"), (w, v) => w.ShowPill = v), "ShowPill"));
        // The combo's order is BorderMode's: around the app, whole screen, off.
        var border = Ui.Combo(new[] { Loc.T("border.around"), Loc.T("border.whole"), Loc.T("border.off") },
            (int)s.BorderMode, Loc.T("settings.border"), width: 210);
        border.SelectionChanged += (_, _) => _ctx.Commit(w => w.BorderMode = (BorderMode)Math.Max(0, border.SelectedIndex));
        sp.Children.Add(Row(Ui.Icons.Desktop, Loc.T("settings.border"), Loc.T("setup.startup.borderText"), border, "BorderMode"));
        sp.Children.Add(Row(null, Loc.T("settings.protectingColor").TrimEnd(':', ' '), Loc.T("setup.look.protectText"),
            SetupWindow.Swatches(SetupWindow.ProtectColors, s.BorderColorProtecting, v => _ctx.Commit(w => w.BorderColorProtecting = v), "protect"),
            "BorderColorProtecting"));
        sp.Children.Add(Row(null, Loc.T("settings.unprotectedColor").TrimEnd(':', ' '), Loc.T("setup.look.alertText"),
            SetupWindow.Swatches(SetupWindow.AlertColors, s.BorderColorUnprotected, v => _ctx.Commit(w => w.BorderColorUnprotected = v), "alert"),
            "BorderColorUnprotected"));

        // Snoozes set from a warning's menu; pauses end on their own.
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.alerts.quiet")));
        Index(Loc.T("s.alerts.quiet"), Loc.T("s.alerts.snoozedText"));
        long now = SharedIo.NowMs();
        int snoozed = s.Snoozes.Count(kv => kv.Value == -1 || kv.Value > now);
        var clearHost = new ContentControl { Focusable = false };
        var clear = Ui.Button(Loc.T("s.alerts.clear"), () =>
        {
            _ctx.Commit(w => w.Snoozes.Clear());
            clearHost.Content = Ui.Caption(Loc.T("s.alerts.cleared"));
        });
        clear.IsEnabled = snoozed > 0;
        clearHost.Content = clear;
        sp.Children.Add(Ui.Row(Ui.Icons.Pause, Loc.T("s.alerts.snoozed", snoozed, s.PausedTargets.Count), Loc.T("s.alerts.snoozedText"), clearHost));
        return sp;
    }

    // ---- clipboard & sync --------------------------------------------------

    FrameworkElement ClipboardPage()
    {
        var s = _ctx.Settings.Current;
        var sp = Page("clipboard");

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.clip.checks")));
        sp.Children.Add(Row(Ui.Icons.Clipboard, Loc.T("s.clip.guard"), Loc.T("s.clip.guardText"),
            Toggle(s.ClipboardGuard, Loc.T("s.clip.guard"), (w, v) => w.ClipboardGuard = v), "ClipboardGuard"));
        sp.Children.Add(Row(Ui.Icons.Eye, Loc.T("s.clip.images"), Loc.T("s.clip.imagesText"),
            Toggle(s.ImageScan, Loc.T("s.clip.images"), (w, v) => w.ImageScan = v), "ImageScan"));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.clip.phone")));
        bool off = _ctx.ClipSyncPolicyOff;
        // The clip-sync host owns the switch: it saves the setting and starts or stops the server.
        var sync = Ui.Toggle(s.ClipSyncEnabled && !off, Loc.T("s.clip.sync"), v =>
        {
            if (_ctx.ClipSync is { } host) host.ClipSyncUserEnabled = v;
            else _ctx.Commit(w => w.ClipSyncEnabled = v);
        });
        sp.Children.Add(Row(Ui.Icons.Sync, Loc.T("s.clip.sync"), off ? Loc.T("clipsync.policyOff") : Loc.T("s.clip.syncText"), sync,
            "ClipSyncEnabled", off));
        // Pairing implies they want it working: switch sync on (when it may be), then pair.
        var pair = Ui.Button(Loc.T("tray.pairPhone"), () =>
        {
            if (sync.IsEnabled) sync.IsChecked = true;
            _ctx.PairPhone?.Invoke();
        }, chevron: Ui.Icons.Phone);
        pair.IsEnabled = _ctx.PairPhone != null && !off;
        sp.Children.Add(Row(Ui.Icons.Link, Loc.T("setup.phone.pair"), Loc.T("setup.phone.pairText"), pair));
        return sp;
    }

    // ---- devices -----------------------------------------------------------

    FrameworkElement Devices()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("devices");

        sp.Children.Add(Ui.GroupHeader(Loc.T("settings.devices")));
        sp.Children.Add(Note(Loc.T("settings.devicesNote")));
        var usb = SetupWindow.DeviceModeCombo(p.UsbMode, s.UsbMode, Loc.T("settings.usbMode"));
        usb.SelectionChanged += (_, _) => _ctx.Commit(w => w.UsbMode = SetupWindow.DeviceModes[Math.Max(0, usb.SelectedIndex)]);
        sp.Children.Add(Row(Ui.Icons.Usb, Loc.T("settings.usbMode"), Loc.T("setup.devices.usbText"), usb, "UsbMode", p.UsbMode != null));
        var print = SetupWindow.DeviceModeCombo(p.PrintMode, s.PrintMode, Loc.T("settings.printMode"));
        print.SelectionChanged += (_, _) => _ctx.Commit(w => w.PrintMode = SetupWindow.DeviceModes[Math.Max(0, print.SelectedIndex)]);
        sp.Children.Add(Row(Ui.Icons.Print, Loc.T("settings.printMode"), Loc.T("setup.devices.printText"), print, "PrintMode", p.PrintMode != null));
        sp.Children.Add(Row(Ui.Icons.Cancel, Loc.T("s.devices.blocked"), Loc.T("s.devices.blockedText"),
            TextSetting(string.Join(", ", s.PrintBlockedApps), "", Loc.T("s.devices.blocked"),
                (w, t) => w.PrintBlockedApps = SettingsText.Split(t)), "PrintBlockedApps"));
        if (p.PrintBlockedApps is { Length: > 0 } orgBlocked)
            sp.Children.Add(Note(Loc.T("s.devices.blockedByOrg", string.Join(", ", orgBlocked))));
        sp.Children.Add(new Border { Height = 8 });
        sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("setup.devices.modesTitle"), Loc.T("setup.devices.modesText")));
        return sp;
    }

    // ---- family ------------------------------------------------------------

    FrameworkElement Family()
    {
        var sp = Page("family");
        var f = _ctx.Family;
        if (f == null)
        {
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("s.family.unavailable")));
            return sp;
        }
        var eff = f.Effective();
        // A band the policy sets can be neither changed nor unlocked with the local PIN.
        bool byPolicy = eff.Source == "policy";
        sp.Children.Add(Note(Loc.T("family.what")));
        string state = !eff.On ? Loc.T("family.status.off")
            : eff.Unlocked ? Loc.T("family.status.unlocked", LocalTime(eff.UnlockUntil))
            : byPolicy ? Loc.T("family.status.policy", BandName(eff.Band))
            : Loc.T("family.status.on", BandName(eff.Band));
        sp.Children.Add(Ui.InfoBar(eff.On ? Ui.Info.Success : Ui.Info.Informational, Loc.T("family.title"), state));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.family.settings")));
        string[] bands = ["off", .. AgeGuard.Bands];
        var age = Ui.Combo(bands.Select(BandName), Math.Max(0, Array.IndexOf(bands, byPolicy ? eff.Band : f.Current.Band)),
            Loc.T("family.age"), width: 210);
        sp.Children.Add(Row(Ui.Icons.Family, Loc.T("family.age"), byPolicy ? Loc.T("family.byPolicy") : Loc.T("s.family.ageText"), age,
            byOrg: byPolicy));
        // With a PIN set it is needed for every change and unlock; a new one is optional then.
        var cur = Ui.Secret(Loc.T("family.pin"));
        var neu = Ui.Secret(eff.HasPin ? Loc.T("s.family.changePin") : Loc.T("family.pin"));
        var confirm = Ui.Secret(Loc.T("setup.family.confirm"));
        foreach (var box in new[] { cur, neu, confirm })
            box.MaxLength = 12;
        if (eff.HasPin)
            sp.Children.Add(Row(Ui.Icons.Key, Loc.T("family.pin"), Loc.T("s.family.pinText"), cur));
        sp.Children.Add(Row(Ui.Icons.Lock, eff.HasPin ? Loc.T("s.family.changePin") : Loc.T("setup.family.pinTitle"),
            eff.HasPin ? Loc.T("s.family.changePinText") : Loc.T("family.newPinFirst"), Inline(neu, confirm)));

        var msg = new ContentControl { Focusable = false };
        string Problem(FamilyChange r) => r switch
        {
            FamilyChange.WrongPin => Loc.T("family.wrongPin"),
            FamilyChange.LockedOut => Loc.T("family.lockedOut"),
            FamilyChange.PinRequired => Loc.T("family.pinRequired"),
            FamilyChange.BadPinFormat => Loc.T("family.badPin"),
            _ => Loc.T("family.byPolicy"),
        };
        var save = Ui.Button(Loc.T("s.family.save"), () =>
        {
            if (neu.Password != confirm.Password)
            {
                msg.Content = Ui.InfoBar(Ui.Info.Error, Loc.T("setup.family.mismatch"));
                return;
            }
            var r = f.SetBand(bands[Math.Max(0, age.SelectedIndex)], cur.Password, string.IsNullOrEmpty(neu.Password) ? null : neu.Password);
            // Cleared whatever the result: a PIN is never kept in the window.
            cur.Clear(); neu.Clear(); confirm.Clear();
            if (r == FamilyChange.Ok) RebuildWith("family", Loc.T("family.saved"));
            else msg.Content = Ui.InfoBar(Ui.Info.Error, Problem(r));
        }, primary: true);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(save);
        if (eff is { On: true, HasPin: true } && !byPolicy)
        {
            if (eff.Unlocked)
                actions.Children.Add(Ui.Button(Loc.T("family.lockNow"), () =>
                {
                    f.LockNow();
                    RebuildWith("family", null);
                }));
            else
                foreach (var (mode, key) in new[] { ("15m", "family.unlock15"), ("1h", "family.unlock60") })
                    actions.Children.Add(Ui.Button(Loc.T(key), () =>
                    {
                        var r = f.Unlock(cur.Password, mode);
                        cur.Clear();
                        if (r == FamilyChange.Ok) RebuildWith("family", null);
                        else msg.Content = Ui.InfoBar(Ui.Info.Error, Problem(r));
                    }));
        }
        foreach (var b in actions.Children.OfType<Button>())
            b.Margin = new Thickness(0, 0, 8, 6);
        sp.Children.Add(actions);
        sp.Children.Add(msg);
        if (byPolicy)
            foreach (var c in new FrameworkElement[] { age, cur, neu, confirm, actions })
                c.IsEnabled = false;
        sp.Children.Add(Note(Loc.T("family.private")));
        return sp;
    }

    // ---- company -----------------------------------------------------------

    FrameworkElement Company()
    {
        var sp = Page("company");
        var c = _ctx.Company;
        var status = new ContentControl { Focusable = false };
        void Fail(CompanyResult r) => status.Content = Ui.InfoBar(Ui.Info.Error, r.Message);

        if (c?.IsLinked != true)
        {
            sp.Children.Add(Note(Loc.T("company.notLinked")));
            var id = Ui.TextField("", "VG-XXXX-XXXX-XXXX", Loc.T("company.idLabel"), 230);
            id.CharacterCasing = CharacterCasing.Upper;
            Button link = null!;
            link = Ui.Button(Loc.T("company.link"), async () =>
            {
                link.IsEnabled = false;
                status.Content = Ui.InfoBar(Ui.Info.Informational, Loc.T("company.linking"));
                var r = await c!.LinkAsync(id.Text);
                link.IsEnabled = true;
                if (r.Ok) RebuildWith("company", Loc.T("company.linkedTo", c.State.Name ?? c.State.Id ?? ""));
                else Fail(r);
            }, primary: true);
            // Without a company service there is nothing to link to.
            link.IsEnabled = c != null;
            sp.Children.Add(Row(Ui.Icons.Key, Loc.T("company.idLabel"), null, Inline(id, link)));
            sp.Children.Add(status);
            sp.Children.Add(Note(Loc.T("company.privacy")));
            return sp;
        }

        var st = c.State;
        string name = st.Name ?? st.Id;
        var now = DateTime.UtcNow;
        sp.Children.Add(Ui.InfoBar(Ui.Info.Success, Loc.T("company.linkedTo", name),
            Loc.T("company.status", Loc.TryT("company.status." + (st.Status ?? "active")) ?? st.Status ?? "")));
        var facts = new List<string>();
        if (!string.IsNullOrEmpty(st.Plan)) facts.Add(Loc.T("company.plan", st.Plan));
        if (!string.IsNullOrEmpty(st.EndsAt)) facts.Add(Loc.T("company.endsAt", st.EndsAt));
        facts.Add(Loc.T("company.lastSync", st.LastSync?.ToLocalTime().ToString("g") ?? Loc.T("company.never")));
        if (st.LastError != null) facts.Add(Loc.T("company.lastError", CompanyLink.ErrorText(st.LastError)));
        sp.Children.Add(Note(string.Join(Environment.NewLine, facts)));
        if (c.StoredPolicy?.AdminMessage is { Length: > 0 } message)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("s.company.message"), message));

        Button sync = null!;
        sync = Ui.Button(Loc.T("company.syncNow"), async () =>
        {
            sync.IsEnabled = false;
            status.Content = Ui.InfoBar(Ui.Info.Informational, Loc.T("company.syncing"));
            CompanyResult? r = _ctx.SyncCompany is { } syncCompany ? await syncCompany() : await c.SyncAsync();
            sync.IsEnabled = true;
            if (r?.Ok == true) RebuildWith("company", Loc.T("company.synced"));
            else Fail(r ?? CompanyResult.Fail("server"));
        }, chevron: Ui.Icons.Sync);
        sp.Children.Add(Row(Ui.Icons.Sync, Loc.T("company.syncNow"), Loc.T("s.company.syncText"), sync));
        sp.Children.Add(status);

        // The override password unlocks the company's lock for a while, and is needed to unlink
        // while it is locked.
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.company.lock")));
        var password = Ui.Secret(Loc.T("company.overridePassword"));
        if (c.StoredPolicy?.LockSettings != true)
            sp.Children.Add(Row(Ui.Icons.Lock, Loc.T("s.company.notLocked"), Loc.T("company.notLockedNote"), null));
        else if (c.IsUnlocked(now))
            sp.Children.Add(Row(Ui.Icons.Lock, Loc.T("company.unlockedUntil", st.UnlockedUntil?.ToLocalTime().ToString("g") ?? ""), null,
                Ui.Button(Loc.T("company.lock"), () =>
                {
                    c.Lock();
                    RebuildWith("company", null);
                })));
        else
        {
            Button unlock = null!;
            unlock = Ui.Button(Loc.T("company.unlock"), async () =>
            {
                unlock.IsEnabled = false;
                var r = await c.UnlockFreshAsync(password.Password);
                password.Clear();
                unlock.IsEnabled = true;
                if (r.Ok) RebuildWith("company", Loc.T("company.unlockedUntil", c.State.UnlockedUntil?.ToLocalTime().ToString("g") ?? ""));
                else Fail(r);
            });
            sp.Children.Add(Row(Ui.Icons.Key, Loc.T("company.overridePassword"), Loc.T("company.lockedNote"), Inline(password, unlock)));
        }

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.company.unlink")));
        Button unlink = null!;
        unlink = Ui.Button(Loc.T("company.unlink"), async () =>
        {
            if (c.IsLocked(DateTime.UtcNow) && st.Status != "deleted" && password.Password.Length == 0)
            {
                status.Content = Ui.InfoBar(Ui.Info.Warning, Loc.T("company.unlinkNeedsPassword"));
                return;
            }
            if (UiContext.Ask(this, Loc.T("company.unlinkConfirm", name), Loc.T("company.title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            unlink.IsEnabled = false;
            var r = await c.UnlinkFreshAsync(password.Password);
            password.Clear();
            unlink.IsEnabled = true;
            if (r.Ok) RebuildWith("company", Loc.T("company.unlinked"));
            else Fail(r);
        }, danger: true);
        sp.Children.Add(Row(Ui.Icons.Delete, Loc.T("s.company.unlink"), Loc.T("s.company.unlinkText"), unlink));
        sp.Children.Add(Note(Loc.T("company.privacy")));
        return sp;
    }

    // ---- privacy & data ----------------------------------------------------

    FrameworkElement Privacy()
    {
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("privacy");

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.privacy.network")));
        // The switch reads "online", the inverse of OfflineMode; a policy value wins.
        sp.Children.Add(Row(Ui.Icons.Cloud, Loc.T("s.privacy.online"), Loc.T("s.privacy.onlineText"),
            Toggle(!(p.OfflineMode ?? s.OfflineMode), Loc.T("s.privacy.online"), (w, v) => w.OfflineMode = !v), "OfflineMode", p.OfflineMode.HasValue));

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.privacy.hibp")));
        var hibp = Ui.Toggle(s.HibpEnabled, Loc.T("settings.hibp"));
        bool undo = false;
        hibp.Checked += (_, _) =>
        {
            if (undo) return;
            // The one feature that sends something: it is switched on only with consent.
            if (UiContext.Ask(this, Loc.T("hibp.confirmBody"), Loc.T("hibp.confirmTitle"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                undo = true;
                hibp.IsChecked = false;
                undo = false;
                return;
            }
            _ctx.Commit(w =>
            {
                w.HibpEnabled = true;
                w.HibpConsentUtc = DateTime.UtcNow;
            });
        };
        hibp.Unchecked += (_, _) =>
        {
            if (!undo) _ctx.Commit(w => w.HibpEnabled = false);
        };
        sp.Children.Add(Row(Ui.Icons.Key, Loc.T("settings.hibp"), Loc.T("settings.hibpNote"), hibp, "HibpEnabled"));

        var password = Ui.Secret(Loc.T("settings.hibpPlaceholder"), 240);
        password.ToolTip = Loc.T("settings.hibpPlaceholder");
        var result = Note("");
        Button check = null!;
        check = Ui.Button(Loc.T("settings.hibpCheck"), async () =>
        {
            if (!_ctx.Settings.Current.HibpEnabled)
            {
                result.Text = Loc.T("settings.hibpDisabled");
                return;
            }
            check.IsEnabled = false;
            var r = await new HibpClient().CheckAsync(password.Password);
            password.Clear();
            check.IsEnabled = true;
            result.Text = r.Blocked ? Loc.T("settings.hibpBlockedOffline") : r.Error ? Loc.T("settings.hibpError")
                : r.Ok ? Loc.T("settings.hibpSafe") : Loc.T("settings.hibpPwned", r.Count.ToString("N0"));
            result.Foreground = r.Ok ? Theme.GreenBrush : r.Blocked || r.Error ? Theme.MutedBrush : Theme.DangerTextBrush;
        });
        sp.Children.Add(Row(Ui.Icons.Search, Loc.T("s.privacy.hibpCheck"), null, Inline(password, check)));
        sp.Children.Add(result);

        sp.Children.Add(Ui.GroupHeader(Loc.T("s.privacy.data")));
        Index(Loc.T("home.history"), Loc.T("s.privacy.historyText"));
        if (_ctx.OpenHistory is { } history)
            sp.Children.Add(Ui.NavRow(Ui.Icons.History, Loc.T("home.history"), Loc.T("s.privacy.historyText"), history));
        if (_ctx.OpenOpsLog is { } ops)
            sp.Children.Add(Ui.NavRow(Ui.Icons.Document, Loc.T("history.tabOps"), Loc.T("s.privacy.opsText"), ops));
        sp.Children.Add(Ui.NavRow(Ui.Icons.OpenInNew, Loc.T("s.privacy.folder"), SettingsStore.Dir, () =>
        {
            Directory.CreateDirectory(SettingsStore.Dir);
            UiContext.Open(SettingsStore.Dir);
        }, external: true));
        return sp;
    }

    // ---- help --------------------------------------------------------------

    FrameworkElement Help()
    {
        var sp = Page("help");
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.help.app")));
        sp.Children.Add(Ui.NavRow(Ui.Icons.Info, Loc.T("about.title"),
            Loc.T("about.version", AppInfo.Version) + " · " + Loc.T("about.rules", _ctx.Rules.Version),
            () => AboutWindow.ShowSingle(_ctx.Rules.Version, this)));
        sp.Children.Add(Ui.GroupHeader(Loc.T("s.help.links")));
        foreach (var (key, url) in new[] { ("about.website", "https://bravovel.example/"), ("about.terms", "https://bravovel.example/terms"),
                     ("about.privacy", "https://bravovel.example/privacy") })
            sp.Children.Add(Ui.NavRow(Ui.Icons.OpenInNew, Loc.T(key), url, () => UiContext.Open(url), external: true));
        return sp;
    }
}
