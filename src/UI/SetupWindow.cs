/*
 * Runs a first-run setup wizard as a WPF window: a progress bar on top, a rail of steps on the
 * left, and a page area above a Back / Skip / Next bar. SetupFlow decides which steps exist and in
 * what order, from a context built from organization policy, the company link state taken at open,
 * the clip-sync policy flag and the chosen audience. Each page builder makes fresh controls and
 * may install an _apply delegate that writes the page's answers through _ctx.Commit when Next is
 * pressed; Skip and Back never call it. Show sets the step, builds the page, redraws the frame and
 * saves the step, so a window closed early resumes there. Answers that must survive a rebuild
 * after a theme or language change are kept in fields rather than only in controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BravoVel.Desktop.Core;
using static BravoVel.Desktop.Core.SetupFlow;
using BravoVel.Desktop.Services;
using static BravoVel.Desktop.Services.AppDiscovery;

namespace BravoVel.Desktop.UI;

/// <summary>
/// First-run setup. The audience answer decides which pages are shown; the
/// step is saved after every page so an interrupted setup resumes, and a
/// restart begins at the welcome page.
/// </summary>
public sealed class SetupWindow : Window
{
    /// <summary>
    /// The one window ShowSingle tracks; its Closed handler sets this back to null, so the next
    /// ShowSingle call builds a fresh window.
    /// </summary>
    static SetupWindow _open;

    // ---- flow --------------------------------------------------------------
    readonly UiContext _ctx;
    /// <summary>
    /// Read once here and passed into every Context call, so the flow always sees the company link
    /// state as it was when the window opened, even after linking on the Company page.
    /// </summary>
    readonly bool _companyAtStart;
    /// <summary>
    /// The page on screen; this id is also what gets written to SetupStep so an unfinished setup
    /// can resume.
    /// </summary>
    Step _step;
    /// <summary>
    /// Every step shown in this window; a rail item becomes clickable only when its step is both
    /// before the current one and in this set.
    /// </summary>
    readonly HashSet<Step> _visited = new();
    /// <summary>
    /// Set by Finish before Close, so the Closed handler does not write a resume step over the
    /// cleared one.
    /// </summary>
    bool _finished;

    // ---- answers -----------------------------------------------------------
    Audience? _audience;
    /// <summary>
    /// Industry id picked on the Industry page, null until one is picked; nothing is written to
    /// settings until that page's Next.
    /// </summary>
    string _industry;
    /// <summary>
    /// Null means no band is chosen, and the Family page's Next refuses to continue in that state.
    /// </summary>
    string _band;          // "u13" / "13-15" / "16-17"
    /// <summary>
    /// Working copy of the protection level: seeded from MinSeverity, overwritten by an industry
    /// preset, and written back only by the Protection page.
    /// </summary>
    ProtectionLevel _level;
    bool _alwaysMask;
    /// <summary>
    /// Case-insensitive keys, so "Foo.exe" and "foo.exe" share one entry; it lives on the window so
    /// toggles keep their state when the Apps page is rebuilt.
    /// </summary>
    readonly Dictionary<string, bool> _appChoice = new(StringComparer.OrdinalIgnoreCase); // exe → watch?
    /// <summary>
    /// Detection result, filled on the first visit to the Apps page and reused on later visits and
    /// rebuilds.
    /// </summary>
    IReadOnlyList<KnownApp> _found;
    /// <summary>
    /// Always one of "system", "light" or "dark"; any other stored theme is read as "system".
    /// </summary>
    string _themeChoice;

    // ---- frame -------------------------------------------------------------
    readonly ContentControl _page = new() { Focusable = false };
    readonly StackPanel _rail = new();
    readonly Border _progressFill = new();
    readonly Grid _progressTrack = new() { Height = 3 };
    readonly TextBlock _stepCaption = new();
    Button _back, _skip, _next;
    ScrollViewer _scroll;
    Func<bool> _apply;                 // this page's answers → settings; false stays
    Action _afterBuild;                // focus and the like, once the tree is laid out

    /// <summary>At most one setup window; a second ask focuses the first.</summary>
    public static void ShowSingle(UiContext ctx, bool restart)
    {
        // Counts as open only while visible; a window that exists but is hidden is replaced by a
        // new one.
        if (_open is { IsVisible: true })
        {
            _open.Activate();
            return;
        }
        _open = new SetupWindow(ctx, restart);
        // Clears the static slot when this window closes, so IsOpen and ShowSingle stop pointing
        // at a dead window.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    /// <summary>Whether a setup window is showing.</summary>
    public static bool IsOpen => _open is { IsVisible: true };

    public SetupWindow(UiContext ctx, bool restart = false, Step? at = null)
    {
        _ctx = ctx;
        var s = _ctx.Settings.Current;
        // "== true" makes a null Company count as not linked.
        _companyAtStart = _ctx.Company?.IsLinked == true;
        // The saved audience id is turned back into the enum, so an earlier answer is preselected
        // on resume.
        _audience = Core.SetupFlow.AudienceOf(s.SetupAudience);
        _industry = s.SetupIndustry;
        _level = ProtectionLevels.FromSeverity(s.MinSeverity);
        _alwaysMask = s.AlwaysMask;
        _themeChoice = s.Theme is "light" or "dark" ? s.Theme : "system";
        // A missing family service, a null band or "off" all leave _band null; any other band is
        // passed through AgeGuard.CleanBand first.
        _band = _ctx.Family?.Current.Band is { } b and not "off" ? AgeGuard.CleanBand(b) : null;

        Title = Loc.T("setup.windowTitle");
        Width = 980;
        Height = 700;
        MinWidth = 860;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.InitWindow(this);

        // The start page is chosen in priority order: an explicit step, then Welcome on restart,
        // otherwise the saved SetupStep resolved against the current flow.
        _step = at ?? (restart ? Step.Welcome : Core.SetupFlow.Resume(s.SetupStep, Context()));
        // Build has to run before Show, because Show scrolls _scroll and UpdateFrame sets the
        // buttons, and both are created in Build.
        Build();
        Show(_step, forward: true);

        PreviewKeyDown += (_, e) =>
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so both
            // are checked to catch Alt+Left.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Alt+Left goes back only when the Back button is enabled, so it always matches the
            // button.
            if (key == System.Windows.Input.Key.Left
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt
                && _back.IsEnabled)
            {
                e.Handled = true;
                GoBack();
            }
        };
        // Rebuild is queued on the dispatcher instead of running inside the Changed event, so the
        // event finishes before the visual tree is replaced.
        Action onThemeChanged = () => Dispatcher.BeginInvoke(new Action(Rebuild));
        Theme.Changed += onThemeChanged;
        Closed += (_, _) =>
        {
            // Unsubscribes from the static Theme event, so a closed window is neither rebuilt nor
            // kept alive by it.
            Theme.Changed -= onThemeChanged;
            // Closed while unfinished ≠ setup done: the step is saved so the
            // next launch resumes where this one stopped.
            if (!_finished)
                _ctx.Commit(w => w.SetupStep = SetupFlow.Id(_step));
        };
    }

    /// <summary>
    /// Builds a fresh flow context on each call, so a new audience answer changes the step list,
    /// progress counts and Next/Previous at once; no audience gives a null id.
    /// </summary>
    SetupFlow.Context Context() => SetupFlow.Context.From(_ctx.Policy, _companyAtStart, _ctx.ClipSyncPolicyOff,
        _audience.HasValue ? SetupFlow.Id(_audience.Value) : null);

    /// <summary>The page the window is on.</summary>
    public Step CurrentStep => _step;

    // ---- build -------------------------------------------------------------

    void Build()
    {
        // Lays the window out as a 2×2 grid: the progress bar spans row 0, and row 1 holds the
        // 272-wide rail and the star-sized content area. It is called again by Rebuild with the
        // same long-lived frame parts.
        Background = Theme.BgBrush;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Progress bar across the top.
        _progressTrack.Children.Clear();
        _progressTrack.Background = Theme.Freeze(Theme.P.Border);
        _progressFill.Background = Theme.AccentFillBrush;
        _progressFill.HorizontalAlignment = HorizontalAlignment.Left;
        _progressFill.CornerRadius = new CornerRadius(0, 2, 2, 0);
        // The track's children are cleared just above, so adding the fill on every Build leaves
        // exactly one fill in the track.
        _progressTrack.Children.Add(_progressFill);
        Grid.SetColumnSpan(_progressTrack, 2);
        root.Children.Add(_progressTrack);

        // ---- rail ----------------------------------------------------------
        var rail = new DockPanel { Margin = new Thickness(24, 26, 12, 20) };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 26) };
        brand.Children.Add(new Image
        {
            Source = ShieldImage(), Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0),
        });
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = "BravoVel", FontFamily = Theme.DisplayFont, FontSize = 16,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.TextBrush,
        });
        words.Children.Add(new TextBlock
        {
            Text = Loc.T("setup.railCaption"), FontSize = 12, Foreground = Theme.MutedBrush,
        });
        brand.Children.Add(words);
        DockPanel.SetDock(brand, Dock.Top);
        // The brand block is docked first at the top, so it stays above the step list.
        rail.Children.Add(brand);

        // Caption under the rail (dock order: added last → closest to the list).
        _stepCaption.Foreground = Theme.MutedBrush;
        _stepCaption.FontSize = 12;
        _stepCaption.Margin = new Thickness(4, 12, 0, 0);
        DockPanel.SetDock(_stepCaption, Dock.Bottom);
        rail.Children.Add(_stepCaption);

        // The step list is the last DockPanel child, so it fills the space left between the brand
        // and the caption and scrolls when the steps do not fit.
        rail.Children.Add(new ScrollViewer { Content = _rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        AutomationProperties.SetName(_rail, Loc.T("setup.progressName"));

        // The rail gets the window background, so it looks like part of the window, while the
        // content area gets its own surface.
        var railHost = new Border { Child = rail, Background = Theme.BgBrush };
        Grid.SetRow(railHost, 1);
        root.Children.Add(railHost);

        // ---- content + bottom bar -----------------------------------------
        var content = new DockPanel();

        // Three columns: Back on the left, an empty star column that pushes the rest aside, and
        // Skip plus Next on the right.
        var bottom = new Grid { Margin = new Thickness(40, 14, 40, 18) };
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Back, Skip and Next are created again on every Build and stored in fields, so
        // UpdateFrame and the key handler always work on the current buttons.
        _back = Ui.Button(Loc.T("setup.back"), GoBack, chevron: "\uE72B");
        _back.MinWidth = 96;
        bottom.Children.Add(_back);

        var forward = new StackPanel { Orientation = Orientation.Horizontal };
        _skip = Ui.Button(Loc.T("setup.skip"), Skip);
        _skip.Style = (Style)Theme.Styles["VG.Button.Subtle"];
        _skip.Margin = new Thickness(0, 0, 8, 0);
        _skip.MinWidth = 88;
        _next = Ui.Button(Loc.T("setup.next"), GoNext, primary: true);
        _next.MinWidth = 132;
        _next.IsDefault = true;    // Enter advances
        forward.Children.Add(_skip);
        forward.Children.Add(_next);
        Grid.SetColumn(forward, 2);
        bottom.Children.Add(forward);

        DockPanel.SetDock(bottom, Dock.Bottom);
        content.Children.Add(bottom);
        // The one-pixel separator is added after the bottom bar and also docked to the bottom, so
        // DockPanel stacks it just above the bar.
        content.Children.Add(new Border { Height = 1, Background = Theme.BorderBrush, VerticalAlignment = VerticalAlignment.Bottom });
        var lastBarSep = content.Children[^1];
        DockPanel.SetDock(lastBarSep, Dock.Bottom);

        _scroll = new ScrollViewer
        {
            Content = _page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Padding = new Thickness(40, 34, 28, 24),
        };
        // The scroll viewer is added last and undocked, so it fills what is left above the
        // separator and the bar.
        content.Children.Add(_scroll);

        var contentHost = new Border
        {
            Child = content,
            Background = Theme.Freeze(Theme.IsDark ? Theme.Hex("#272727") : Theme.Hex("#f9f9f9")),
            BorderBrush = Theme.BorderBrush,
            BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(8, 0, 0, 0),
        };
        // Under high contrast, the fixed light or dark surface colour is replaced by the
        // system-driven window background.
        if (Theme.HighContrast)
            contentHost.Background = Theme.BgBrush;
        Grid.SetRow(contentHost, 1);
        Grid.SetColumn(contentHost, 1);
        root.Children.Add(contentHost);

        Content = root;
    }

    /// <summary>
    /// Redraws everything around the page from a fresh Context: the progress fill and caption, the
    /// step rail, and the state and labels of the three buttons.
    /// </summary>
    void UpdateFrame()
    {
        var ctx = Context();
        var (n, of) = SetupFlow.Progress(_step, ctx);
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the frame is redrawn.
        _progressTrack.SizeChanged -= OnTrackSize;
        _progressTrack.SizeChanged += OnTrackSize;
        SetProgressWidth();

        _stepCaption.Text = Loc.T("setup.stepOf", n, of);
        AutomationProperties.SetName(_progressTrack, Loc.T("setup.stepOf", n, of));

        _rail.Children.Clear();
        foreach (var step in SetupFlow.Steps(ctx))
        {
            // "done" compares enum values, so a step counts as done whenever its value is below
            // the current step's, whether or not it was visited in this window.
            bool current = step == _step, done = step < _step;
            var item = new Grid { Margin = new Thickness(0, 0, 0, 2), MinHeight = 34 };
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var marker = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = current ? Theme.Freeze(Theme.P.Selected) : Brushes.Transparent,
            };
            Grid.SetColumnSpan(marker, 2);
            item.Children.Add(marker);
            // Only the current item gets the thin accent bar at its left edge.
            if (current)
                item.Children.Add(new Border
                {
                    Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5),
                    Background = Theme.AccentFillBrush, HorizontalAlignment = HorizontalAlignment.Left,
                });

            FrameworkElement dot;
            // Steps not yet done get a small dot, filled with the accent only on the current step;
            // done steps get a green glyph instead.
            if (!done)
            {
                dot = new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = current ? Theme.AccentFillBrush : Brushes.Transparent,
                    BorderBrush = current ? Theme.AccentFillBrush : Theme.FaintBrush,
                    BorderThickness = new Thickness(1.2),
                };
            }
            else
                dot = Ui.Glyph("\uE73E", 12, Theme.GreenBrush);
            dot.HorizontalAlignment = HorizontalAlignment.Center;
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Margin = new Thickness(4, 0, 0, 0);
            item.Children.Add(dot);

            var label = new TextBlock
            {
                Text = Loc.T("setup.step." + SetupFlow.Id(step)), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = current ? Theme.TextBrush : done ? Theme.MutedBrush : Theme.FaintBrush,
                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 1);
            item.Children.Add(label);

            // The accessible name adds "current" or "done" to the step label, so a screen reader
            // gets the state that colour and weight show.
            AutomationProperties.SetName(item, Loc.T("setup.step." + SetupFlow.Id(step))
                + (current ? ", " + Loc.T("setup.current") : done ? ", " + Loc.T("setup.done") : ""));
            // Clicking a done, visited step jumps there through Show alone, so the page being left
            // is not applied and its unsaved edits are dropped.
            if (done && _visited.Contains(step))
            {
                // Copied into a local so each handler keeps its own step.
                var target = step;
                item.Cursor = System.Windows.Input.Cursors.Hand;
                item.MouseLeftButtonUp += (_, _) => Show(target, forward: false);
            }
            _rail.Children.Add(item);
        }

        // Back is enabled only when the flow has a step before this one in the current context.
        _back.IsEnabled = SetupFlow.Previous(_step, ctx) != null;
        // Hidden instead of Collapsed keeps Back's column width on Welcome, so Skip and Next do
        // not move.
        _back.Visibility = _step == Step.Welcome ? Visibility.Hidden : Visibility.Visible;
        _skip.Visibility = SetupFlow.CanSkip(_step) ? Visibility.Visible : Visibility.Collapsed;
        // The Company page's skip is itself the way to continue solo — the
        // label says so instead of a second, contradictory skip path.
        _skip.Content = _step == Step.Company ? Loc.T("setup.company.noId") : Loc.T("setup.skip");
        _next.Content = _step == Step.Done ? Loc.T("setup.finish")
            : _step == Step.Welcome ? Loc.T("setup.getStarted") : Loc.T("setup.next");
        // The accessible name follows the visible label, so a screen reader says "Finish" or "Get
        // started" where the button shows them.
        AutomationProperties.SetName(_next, _next.Content as string);
    }

    /// <summary>
    /// Keeps the fill in proportion when the track is resized.
    /// </summary>
    void OnTrackSize(object sender, SizeChangedEventArgs e) => SetProgressWidth();

    /// <summary>The fill sits in the track's single cell, so a width is enough.</summary>
    void SetProgressWidth()
    {
        // Fill width is the track width × n / of. For example, step 3 of 12 on a 700-wide track
        // gives 175. Max(1, of) avoids dividing by zero, and the minimum of 4 keeps a sliver
        // visible on the first step.
        var (n, of) = SetupFlow.Progress(_step, Context());
        // Before the first layout ActualWidth is 0, so the window's Width is used until the real
        // size arrives through SizeChanged.
        double full = _progressTrack.ActualWidth > 0 ? _progressTrack.ActualWidth : Width;
        _progressFill.Width = Math.Max(4, full * n / Math.Max(1, of));
    }

    // ---- navigation --------------------------------------------------------

    void Show(Step step, bool forward)
    {
        // Shows a step. The order matters: set the step, clear the previous page's hooks, build
        // the page, redraw the frame, save the step, then queue focus.
        _step = step;
        _visited.Add(step);
        // Both hooks are cleared before BuildPage, so a page that sets neither, such as Welcome or
        // Done, does not inherit the previous page's apply or focus.
        _apply = null;
        _afterBuild = null;
        var page = BuildPage(step);
        // Pages are capped at 720 wide and anchored left.
        _page.Content = MaxWidthLeft(page, 720);
        // A new page always starts scrolled to the top, even if the last one was scrolled down.
        _scroll.ScrollToTop();
        UpdateFrame();
        Ui.Enter(page);
        // The step is saved only while setup has never been finished and never for Done, so after
        // a completed setup a rerun writes nothing until it is closed unfinished.
        if (_step != Step.Done && !_ctx.Settings.Current.SetupDone)
            _ctx.Commit(w => w.SetupStep = SetupFlow.Id(_step));    // remember as you go
        // Focus once layout has run, so the focus actually lands.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_afterBuild != null) _afterBuild();
            else _next.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Cap a page at a readable width anchored left, so it reads the
    /// same as the app's own pages; the remainder is dead space either way.</summary>
    internal static Grid MaxWidthLeft(FrameworkElement el, double max)
    {
        // An element can have only one visual parent, so it is taken out of any panel that holds
        // it before it goes into the new grid.
        if (el.Parent is Panel p) p.Children.Remove(el);
        var g = new Grid();
        // A star column capped at max, followed by a zero-width star column. In a 900-wide area
        // the page gets 720 and the rest stays empty on the right; in a 600-wide area it gets all
        // 600.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = max });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
        g.Children.Add(el);
        return g;
    }

    /// <summary>
    /// Advances: first runs the page's apply, which may refuse, then finishes on Done or when the
    /// flow has no next step, otherwise shows the next step.
    /// </summary>
    void GoNext()
    {
        if (_apply != null && !_apply())
            return;                      // an invalid answer keeps you here
        // Done is checked before asking the flow, so Next on Done always finishes.
        if (_step == Step.Done)
        {
            Finish();
            return;
        }
        var next = SetupFlow.Next(_step, Context());
        if (next == null) Finish();
        else Show(next.Value, forward: true);
    }

    /// <summary>
    /// Same move as GoNext but without _apply, so a skipped page writes nothing to settings.
    /// </summary>
    void Skip()
    {
        var next = SetupFlow.Next(_step, Context());
        if (next == null) Finish();
        else Show(next.Value, forward: true);
    }

    /// <summary>
    /// Going back does not apply the page being left; Back does nothing at the first step.
    /// </summary>
    void GoBack()
    {
        var prev = SetupFlow.Previous(_step, Context());
        if (prev != null) Show(prev.Value, forward: false);
    }

    /// <param name="openSettings">The Done page's way out opens settings after
    /// closing; every other ending only closes.</param>
    void Finish(bool openSettings = false)
    {
        // Set before Close, so the Closed handler sees the setup as finished and does not save a
        // resume step.
        _finished = true;
        _ctx.Commit(w =>
        {
            w.SetupDone = true;
            // SetupStep is cleared together with SetupDone, so the next launch starts neither
            // setup nor a resume.
            w.SetupStep = null;
        });
        // Logs the audience and industry as stored in settings after the commit.
        OpsLog.Info("setup.finished", new { _ctx.Settings.Current.SetupAudience, _ctx.Settings.Current.SetupIndustry });
        Close();
        // Settings are opened only after this window has closed.
        if (openSettings) _ctx.OpenSettings?.Invoke(null);
    }

    /// <summary>Re-draw in place — language or theme changed mid-setup.</summary>
    void Rebuild()
    {
        Title = Loc.T("setup.windowTitle");
        // Window colours are refreshed before Build, which reads the theme brushes again.
        Theme.InitWindowColors(this);
        // Build puts the same progress bar, caption, rail and page into new containers; WPF
        // refuses an element whose old container still holds it.
        if (_progressTrack.Parent is Panel track) track.Children.Remove(_progressTrack);
        if (_stepCaption.Parent is Panel caption) caption.Children.Remove(_stepCaption);
        if (_rail.Parent is ContentControl rail) rail.Content = null;
        if (_page.Parent is ContentControl page) page.Content = null;
        // Show rebuilds the current page, so controls whose state lives only in the page (Startup
        // toggles, Devices combos, PIN boxes) go back to their saved values, while field-held
        // answers stay.
        Build();
        Show(_step, forward: false);
    }

    // ---- pages -------------------------------------------------------------

    FrameworkElement BuildPage(Step step) => step switch
    {
        Step.Welcome => Welcome(),
        Step.Startup => Startup(),
        Step.Apps => Apps(),
        Step.Audience => AudiencePage(),
        Step.Company => Company(),
        Step.Industry => IndustryPage(),
        Step.Family => Family(),
        Step.Protection => Protection(),
        Step.Devices => Devices(),
        Step.Extras => Extras(),
        Step.Browser => Browser(),
        Step.Phone => Phone(),
        Step.Look => Look(),
        _ => Done(),
    };

    // ----- shared lead-in ----------------------------------------------------

    internal static StackPanel Header(string title, string subtitle, string glyph = null, Color? color = null)
    {
        // Page heading block: an optional icon tile, the title, and an optional muted subtitle; it
        // is also used outside this window.
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        if (glyph != null)
        {
            // With no colour given, the tile uses the accent text colour.
            var tile = Ui.IconTile(glyph, color ?? Theme.P.AccentText, 52);
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            tile.Margin = new Thickness(0, 0, 0, 16);
            sp.Children.Add(tile);
        }
        var heading = Ui.Title(title);
        // Marked as heading level 1 so assistive tools can find the page title.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        sp.Children.Add(heading);
        if (subtitle != null)
        {
            var body = Ui.Body(subtitle, Theme.MutedBrush, 14);
            body.Margin = new Thickness(0, 4, 0, 0);
            sp.Children.Add(body);
        }
        return sp;
    }

    /// <summary>
    /// Looks up "setup.{key}.title" and, if it exists, "setup.{key}.subtitle" formatted with args.
    /// For example, the Apps page passes the number of apps found into its subtitle; with no
    /// subtitle key the header has none.
    /// </summary>
    StackPanel Page(string key, string glyph = null, Color? color = null, params object[] args)
    {
        var sp = new StackPanel();
        sp.Children.Add(Header(Loc.T("setup." + key + ".title"),
            Loc.TryT("setup." + key + ".subtitle") is { } s ? string.Format(s, args) : null, glyph, color));
        return sp;
    }

    /// <summary>
    /// Any non-null policy value counts as a lock.
    /// </summary>
    bool Locked(string policyKeyValue) => policyKeyValue != null;

    // ---- Welcome -----------------------------------------------------------

    FrameworkElement Welcome()
    {
        // Welcome page: a language picker, privacy points and links to the terms and privacy
        // pages. It sets no _apply, because the language is saved as soon as it changes.
        var sp = Page("welcome", "\uEA18", Theme.P.Green);

        var langs = Loc.Languages;
        // The list shows language names; an unknown current code (FindIndex gives -1) starts the
        // picker on the first language.
        var lang = Ui.Combo(langs.Select(l => l.Name),
            Math.Max(0, Array.FindIndex(langs, l => l.Code == Loc.Current)),
            Loc.T("setup.welcome.language"), width: 180);
        lang.SelectionChanged += (_, _) =>
        {
            // A SelectedIndex of -1 is clamped to the first language.
            string code = langs[Math.Max(0, lang.SelectedIndex)].Code;
            // Choosing the language already in use does nothing, which also stops the rebuild from
            // setting off another rebuild.
            if (code == Loc.Current) return;
            // The choice is saved, switched live, then the whole window is redrawn on the
            // dispatcher, because the combo raising this event is part of the tree Rebuild
            // replaces.
            _ctx.Commit(w => w.Language = code);
            Loc.SetLanguage(code);
            Dispatcher.BeginInvoke(new Action(Rebuild));
        };
        sp.Children.Add(Ui.Row("\uE774", Loc.T("setup.welcome.language"), Loc.T("setup.welcome.languageHint"), lang));

        sp.Children.Add(Ui.GroupHeader(Loc.T("setup.welcome.privacyHeader")));
        var points = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        points.Children.Add(Ui.Point("\uE7F4", Loc.T("setup.welcome.local"), Loc.T("setup.welcome.localText")));
        points.Children.Add(Ui.Point("\uE753", Loc.T("setup.welcome.offline"), Loc.T("setup.welcome.offlineText")));
        points.Children.Add(Ui.Point("\uE7B3", Loc.T("setup.welcome.control"), Loc.T("setup.welcome.controlText")));
        sp.Children.Add(points);

        var footer = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Theme.MutedBrush,
            FontSize = 13, Margin = new Thickness(0, 4, 0, 0),
        };
        footer.Inlines.Add(new System.Windows.Documents.Run(Loc.T("setup.welcome.agree") + " "));
        footer.Inlines.Add(Link(Loc.T("about.terms"), "https://product.example/terms"));
        footer.Inlines.Add(new System.Windows.Documents.Run("  ·  "));
        footer.Inlines.Add(Link(Loc.T("about.privacy"), "https://product.example/privacy"));
        sp.Children.Add(footer);
        return sp;
    }

    /// <summary>
    /// The hyperlink opens its address through UiContext.Open and marks the event handled; the
    /// tooltip shows the full address.
    /// </summary>
    static System.Windows.Documents.Hyperlink Link(string text, string url)
    {
        var h = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text))
        {
            NavigateUri = new Uri(url),
        };
        h.Foreground = Theme.AccentBrush;
        h.ToolTip = url;
        h.RequestNavigate += (_, e) =>
        {
            UiContext.Open(e.Uri.AbsoluteUri);
            e.Handled = true;
        };
        return h;
    }

    // ---- Startup -----------------------------------------------------------

    FrameworkElement Startup()
    {
        // Startup page: launch with Windows, the pill, and the border mode, all written only on
        // Next.
        var s = _ctx.Settings.Current;
        var sp = Page("startup");
        bool first = !s.SetupDone;

        // Before setup has ever been finished, start-with-Windows shows on whatever is stored, so
        // the first run suggests it.
        var start = Ui.Toggle(s.StartWithWindows || first, Loc.T("setup.startup.start"));
        sp.Children.Add(Ui.Row("\uE7E8", Loc.T("setup.startup.start"), Loc.T("setup.startup.startText"), start));
        var pill = Ui.Toggle(s.ShowPill, Loc.T("setup.startup.pill"));
        sp.Children.Add(Ui.Row("\uEC1B", Loc.T("setup.startup.pill"), Loc.T("setup.startup.pillText"), pill));

        var border = Ui.Combo(new[] { Loc.T("border.around"), Loc.T("border.whole"), Loc.T("border.off") },
            (int)s.BorderMode, Loc.T("setup.startup.border"), width: 210);
        sp.Children.Add(Ui.Row("\uE7F4", Loc.T("setup.startup.border"), Loc.T("setup.startup.borderText"), border));

        sp.Children.Add(new Border { Height = 12 });
        sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("setup.startup.trayTitle"), Loc.T("setup.startup.trayText")));

        _apply = () =>
        {
            bool autostart = start.IsChecked == true;
            _ctx.Commit(w =>
            {
                w.StartWithWindows = autostart;
                w.ShowPill = pill.IsChecked == true;
                // An unselected combo (-1) is saved as the first mode.
                w.BorderMode = (BorderMode)Math.Max(0, border.SelectedIndex);
            });
            // The autostart choice is saved in settings and also applied to the system through
            // SetAutoStart, after the commit.
            _ctx.SetAutoStart(autostart);
            return true;
        };
        return sp;
    }

    // ---- Apps --------------------------------------------------------------

    FrameworkElement Apps()
    {
        var s = _ctx.Settings.Current;
        // Detection runs at most once per window; Back and rebuilds reuse the same list.
        _found ??= SafeDetect();

        var sp = Page("apps", null, null, _found.Count);

        // Watched apps are normalized into a case-insensitive set, so they match the process names
        // from discovery.
        var monitored = new HashSet<string>(s.MonitoredApps.Select(MonitorPolicy.Normalize), StringComparer.OrdinalIgnoreCase);
        if (_found.Count == 0)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("setup.apps.noneTitle"), Loc.T("setup.apps.noneText")));

        // Only these three kinds are listed, each under its own header; a kind with no app found
        // gets no header.
        foreach (var (kind, glyph) in new[] { ("ai", "\uE99A"), ("office", "\uE715"), ("chat", "\uE8BD") })
        {
            var of = _found.Where(a => a.Kind == kind).ToList();
            if (of.Count == 0) continue;
            sp.Children.Add(Ui.GroupHeader(Loc.T("setup.apps.kind." + kind)));
            // Already-watched apps read ON — they are being watched either way,
            // and a switch that says otherwise only makes the recommendation
            // noisier than necessary.
            sp.Children.Add(Ui.ListCard(of.Select(a =>
            {
                // A choice made earlier in this window wins; otherwise the switch starts from
                // whether the app is already watched. The value is stored right away, so untouched
                // apps are still in the merge on Next.
                bool on = _appChoice.TryGetValue(a.Process, out bool q) ? q : monitored.Contains(a.Process);
                _appChoice[a.Process] = on;
                // Copied into a local so each toggle callback writes its own app's entry.
                var proc = a.Process;
                return (glyph, a.Name, (string)null, (UIElement)Ui.Toggle(on, a.Name,
                    v => _appChoice[proc] = v));
            })));
        }

        sp.Children.Add(Ui.GroupHeader(Loc.T("setup.apps.moreHeader")));
        var every = Ui.Toggle(s.ProtectEveryApp, Loc.T("settings.everyApp.title"));
        sp.Children.Add(Ui.Row("\uE71D", Loc.T("settings.everyApp.title"), Loc.T("settings.everyApp.text"), every));
        // Counts the default watched apps that discovery did not find. For example, 10 defaults
        // with 3 of them found gives 7 for the "also listed" caption.
        int others = MonitorPolicy.DefaultMonitoredApps.Count(d => _found.All(f => !f.Process.Equals(d, StringComparison.OrdinalIgnoreCase)));
        var also = Ui.Caption(Loc.T("setup.apps.alsoListed", others));
        also.Margin = new Thickness(2, 8, 0, 0);
        sp.Children.Add(also);

        _apply = () =>
        {
            _ctx.Commit(w =>
            {
                // Merge choices over what is already watched — the discovery
                // snapshot is a convenience, not the whole truth.
                foreach (var (proc, on) in _appChoice)
                {
                    bool has = w.MonitoredApps.Any(m => MonitorPolicy.Normalize(m).Equals(proc, StringComparison.OrdinalIgnoreCase));
                    if (on && !has) w.MonitoredApps.Add(proc);
                    else if (!on && has) w.MonitoredApps.RemoveAll(m => MonitorPolicy.Normalize(m).Equals(proc, StringComparison.OrdinalIgnoreCase));
                }
                // Protect-every-app is saved separately from the per-app list.
                w.ProtectEveryApp = every.IsChecked == true;
            });
            return true;
        };
        return sp;
    }

    /// <summary>
    /// Any exception from detection gives an empty list, so the page shows its "none found" notice
    /// instead of failing.
    /// </summary>
    IReadOnlyList<KnownApp> SafeDetect()
    {
        try { return _ctx.DetectApps(); }
        catch { return Array.Empty<KnownApp>(); }
    }

    // ---- Audience ----------------------------------------------------------

    FrameworkElement AudiencePage()
    {
        // Audience page: three radio choices; picking one sets _audience and redraws the frame, so
        // the rail shows the matching step list before Next.
        var sp = Page("audience");
        RadioButton personal = null;
        // Local helper for one radio in the "audience" group, checked when it matches the saved
        // answer.
        RadioButton Choice(Audience a, string glyph)
        {
            return Ui.Choice("audience", glyph, Loc.T("setup.audience." + SetupFlow.Id(a)),
                Loc.T("setup.audience." + SetupFlow.Id(a) + "Text"), _audience == a, () => { _audience = a; UpdateFrame(); }, null);
        }
        personal = Choice(Audience.Personal, "\uE77B");
        sp.Children.Add(personal);
        sp.Children.Add(Choice(Audience.Work, "\uE821"));
        sp.Children.Add(Choice(Audience.Family, "\uE716"));

        var hint = Ui.Caption(Loc.T("setup.audience.hint"));
        hint.Margin = new Thickness(2, 6, 0, 0);
        sp.Children.Add(hint);
        _apply = () =>
        {
            // Next with nothing picked counts as Personal.
            if (!_audience.HasValue) _audience = Audience.Personal;
            var id = SetupFlow.Id(_audience.Value);
            _ctx.Commit(w => w.SetupAudience = id);
            return true;
        };
        // Focus goes to the checked choice, or to Personal when none is checked.
        _afterBuild = () => (sp.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true) ?? personal).Focus();
        return sp;
    }

    // ---- Company -----------------------------------------------------------

    FrameworkElement Company()
    {
        // Company page: shows the link if one exists, otherwise an ID box and a link button whose
        // result appears in the status area.
        var sp = Page("company", "\uE821");
        var c = _ctx.Company;
        var status = new ContentControl { Focusable = false };
        TextBox id = null;
        Button link = null;
        // When already linked, only the success notice is shown and there is no way to enter
        // another ID.
        if (c?.IsLinked == true)
        {
            status.Content = Ui.InfoBar(Ui.Info.Success,
                Loc.T("company.linkedTo", c.State.Name ?? c.State.Id ?? ""), Loc.T("setup.company.linkedText"));
            sp.Children.Add(status);
        }
        else
        {
            id = Ui.TextField("", "VG-XXXX-XXXX-XXXX", Loc.T("company.idLabel"), 230);
            id.CharacterCasing = CharacterCasing.Upper;
            // The button's own action is empty; linking is wired as an async Click handler below,
            // so the page can await the result.
            link = Ui.Button(Loc.T("company.link"), () => { }, primary: true);
            link.Margin = new Thickness(8, 0, 0, 0);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(id);
            row.Children.Add(link);
            sp.Children.Add(Ui.Row("\uE8D7", Loc.T("setup.company.idTitle"), Loc.T("setup.company.idText"), row));
            sp.Children.Add(status);

            link.Click += async (_, _) => await Link();
            // Enter in the ID box links too; it is marked handled, so the window's default Next
            // button does not fire as well.
            id.KeyDown += async (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await Link(); }
            };
            // Without a company service the button stays disabled, and Link returns at once.
            link.IsEnabled = c != null;
            _afterBuild = () => id.Focus();
        }

        // Disables the button while LinkAsync runs, so it cannot start twice, then shows success
        // with the company name (or ID) or the error message from the result.
        async System.Threading.Tasks.Task Link()
        {
            if (c == null) return;
            link.IsEnabled = false;
            status.Content = Ui.InfoBar(Ui.Info.Informational, Loc.T("company.linking"));
            var r = await c.LinkAsync(id.Text);
            link.IsEnabled = true;
            status.Content = r.Ok
                ? Ui.InfoBar(Ui.Info.Success, Loc.T("company.linkedTo", c.State.Name ?? c.State.Id ?? ""), Loc.T("setup.company.linkedText"))
                : Ui.InfoBar(Ui.Info.Error, Loc.T("setup.company.failed"), r.Message);
            // Only a successful link redraws the frame.
            if (r.Ok) UpdateFrame();
        }

        var privacy = Ui.Caption(Loc.T("company.privacy"));
        privacy.Margin = new Thickness(2, 10, 0, 0);
        sp.Children.Add(privacy);
        return sp;
    }

    // ---- Industry ----------------------------------------------------------

    FrameworkElement IndustryPage()
    {
        var sp = Page("industry");
        // Icon for each industry id; an id missing from this table falls back to the "other" icon.
        var glyphs = new Dictionary<string, string>
        {
            ["healthcare"] = "\uEB51", ["finance"] = "\uE8C7", ["legal"] = "\uE82D",
            ["government"] = "\uE80F", ["education"] = "\uE7BE", ["tech"] = "\uE943",
            ["retail"] = "\uE7BF", ["other"] = "\uE821",
        };

        var grid = new UniformColumnGrid(2);
        foreach (var ind in Core.Industry.All)
        {
            var d = ind;
            // Pack summary: an industry with no packs reads "all packs"; otherwise the pack names
            // without "core", using the rule set's label when the pack is known.
            var packs = d.Packs.Length == 0 ? Loc.T("setup.industry.allPacks")
                : string.Join(", ", d.Packs.Where(p => p != "core").Select(p => Loc.Pack(p,
                    _ctx.Rules.Packs.TryGetValue(p, out var pd) ? pd.Label : null)));
            // The detail line joins level, packs and always-mask with " · ", for example "Strict ·
            // A, B · always mask"; empty parts are left out.
            string detail = Loc.T("level." + ProtectionLevels.Id(d.Level)) + (packs.Length > 0 ? " · " + packs : "")
                + (d.AlwaysMask ? " · " + Loc.T("setup.protection.alwaysMask") : "");
            var card = Ui.Choice("industry", glyphs.GetValueOrDefault(d.Id, "\uE821"),
                Loc.T("industry." + d.Id), detail, _industry == d.Id, () => _industry = d.Id, null);
            card.Margin = new Thickness(0, 0, 8, 8);
            grid.Add(card);
        }
        sp.Children.Add(grid.Panel);
        var hint = Ui.Caption(Loc.T("setup.industry.hint"));
        hint.Margin = new Thickness(2, 6, 0, 0);
        sp.Children.Add(hint);

        _apply = () =>
        {
            var ind = Core.Industry.Of(_industry);
            // With no industry picked (or an unknown id), Next writes nothing and moves on.
            if (ind == null) return true;
            _ctx.Commit(w =>
            {
                // The preset and the industry id go into the same commit.
                ind.ApplyTo(w, _ctx.Rules.PackIds);
                w.SetupIndustry = ind.Id;
            });
            // Mirror what was just written into this page's copies.
            _level = ind.Level;
            // Always-mask is read back from settings after the commit, so the preset's value shows
            // on the Protection page.
            _alwaysMask = _ctx.Settings.Current.AlwaysMask;
            return true;
        };
        return sp;
    }

    // ---- Family ------------------------------------------------------------

    FrameworkElement Family()
    {
        // Family page: pick an age band and set or change a PIN; Next checks the input and hands
        // it to the family service, staying on the page on any error.
        var sp = Page("family", "\uE716");
        var f = _ctx.Family;
        var eff = f?.Effective();

        // Uses the age service's label when it is non-empty and differs from the raw id; otherwise
        // the localized "setup.family.band.{id}" text.
        string BandName(string b) => _ctx.Age?.BandLabel(b) is { Length: > 0 } n && n != b
            ? n : Loc.T("setup.family.band." + b);
        foreach (var b in new[] { "u13", "13-15", "16-17" })
        {
            // Copied into a local so each radio's callback sets its own band.
            var band = b;
            sp.Children.Add(Ui.Choice("band", null, BandName(b),
                Loc.T("setup.family.band." + b + "Text"), _band == b, () => _band = band, null));
        }

        sp.Children.Add(Ui.GroupHeader(Loc.T("setup.family.pinHeader")));
        // With a PIN already set this page is a gate, not a field: the
        // current one next to the new one, plus its confirmation.
        bool hasPin = eff?.HasPin == true;
        var cur = Ui.Secret(Loc.T("family.pin"));
        var neu = Ui.Secret(hasPin ? Loc.T("family.newPin") : Loc.T("setup.family.pinTitle"));
        var confirm = Ui.Secret(Loc.T("setup.family.confirm"));
        // All three PIN boxes are limited to 12 characters.
        foreach (var p in new[] { cur, neu, confirm })
            p.MaxLength = 12;
        // The current-PIN box is shown only when a PIN already exists; otherwise it stays empty
        // and its empty value is what gets passed on.
        if (hasPin)
            sp.Children.Add(Ui.Row("\uE8D7", Loc.T("family.pin"), Loc.T("setup.family.curPinText"), cur));
        var inRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Local helper that puts a small muted label above a PIN box.
        static StackPanel Labeled(string label, PasswordBox box)
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            col.Children.Add(new TextBlock { Text = label, Foreground = Theme.MutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            col.Children.Add(box);
            return col;
        }
        inRow.Children.Add(Labeled(hasPin ? Loc.T("s.family.changePin") : Loc.T("family.pin"), neu));
        inRow.Children.Add(Labeled(Loc.T("setup.family.confirm"), confirm));
        sp.Children.Add(Ui.Row("\uE72E", hasPin ? Loc.T("s.family.changePin") : Loc.T("setup.family.pinTitle"),
            Loc.T("setup.family.pinText"), control: inRow));

        var msg = new ContentControl { Focusable = false };
        sp.Children.Add(msg);

        var note = Ui.Caption(Loc.T("family.private"));
        note.Margin = new Thickness(2, 10, 0, 0);
        sp.Children.Add(note);

        _apply = () =>
        {
            // Without a family service the page lets you continue and writes nothing.
            if (f == null) return true;
            // Checks run in order: band chosen, PIN and confirmation equal, then a PIN required
            // when none is set yet. For example, "1234" against "1243" stops at the mismatch.
            if (_band == null)
            {
                msg.Content = Ui.InfoBar(Ui.Info.Error, Loc.T("setup.family.chooseAge"));
                return false;
            }
            if (neu.Password != confirm.Password)
            {
                msg.Content = Ui.InfoBar(Ui.Info.Error, Loc.T("setup.family.mismatch"));
                return false;
            }
            if (!hasPin && string.IsNullOrEmpty(neu.Password))
            {
                msg.Content = Ui.InfoBar(Ui.Info.Error, Loc.T("family.pinRequired"));
                return false;
            }
            // An empty new PIN is passed as null, so an existing PIN can stay while only the band
            // changes.
            var r = f.SetBand(_band, cur.Password, string.IsNullOrEmpty(neu.Password) ? null : neu.Password);
            // The boxes are cleared before the result is checked, so after a wrong PIN everything
            // has to be typed again.
            cur.Clear(); neu.Clear(); confirm.Clear();   // never retained
            if (r != FamilyChange.Ok)
            {
                // Each known failure has its own message; any other result is shown as set by
                // policy.
                msg.Content = Ui.InfoBar(Ui.Info.Error, r switch
                {
                    FamilyChange.WrongPin => Loc.T("family.wrongPin"),
                    FamilyChange.LockedOut => Loc.T("family.lockedOut"),
                    FamilyChange.PinRequired => Loc.T("family.pinRequired"),
                    FamilyChange.BadPinFormat => Loc.T("family.badPin"),
                    _ => Loc.T("family.byPolicy"),
                });
                return false;
            }
            return true;
        };
        return sp;
    }

    // ---- Protection --------------------------------------------------------

    FrameworkElement Protection()
    {
        // Protection page: three levels plus always-mask, both kept in fields and written on Next.
        var sp = Page("protection");
        // The industry's answer is the highlighted one; it was never forced —
        // any choice below sets MinSeverity accordingly.
        var picked = Core.Industry.Of(_industry)?.Level ?? ProtectionLevel.Balanced;
        // The badge marks the picked industry's level, or Balanced when there is no industry; the
        // selection itself follows _level.
        foreach (var level in new[] { ProtectionLevel.Relaxed, ProtectionLevel.Balanced, ProtectionLevel.Strict })
        {
            var l = level;
            UIElement detail = null;
            if (level == picked)
            {
                var badge = Ui.Badge(Loc.T("setup.recommended"), Theme.P.AccentText);
                badge.HorizontalAlignment = HorizontalAlignment.Left;
                badge.Margin = new Thickness(0, 8, 0, 0);
                detail = badge;
            }
            sp.Children.Add(Ui.Choice("level",
                level == ProtectionLevel.Strict ? "\uE72E" : level == ProtectionLevel.Relaxed ? "\uE9CA" : "\uEA18",
                Loc.T("level." + ProtectionLevels.Id(level)), Loc.T("level." + ProtectionLevels.Id(level) + "Text"),
                _level == level, () => _level = l, detail));
        }

        sp.Children.Add(new Border { Height = 8 });
        // The toggle writes straight into _alwaysMask, so its state survives a page rebuild.
        var always = Ui.Toggle(_alwaysMask, Loc.T("setup.protection.alwaysMask"), v => _alwaysMask = v);
        sp.Children.Add(Ui.Row("\uE7B3", Loc.T("setup.protection.alwaysMask"), Loc.T("setup.protection.alwaysMaskText"), always));

        _apply = () =>
        {
            // The level is stored as its severity name in MinSeverity.
            string sev = ProtectionLevels.Severity(_level);
            _ctx.Commit(w =>
            {
                w.MinSeverity = sev;
                w.AlwaysMask = _alwaysMask;
            });
            return true;
        };
        // Focuses the checked level, if any; with none checked no control gets focus.
        _afterBuild = () => (sp.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true))?.Focus();
        return sp;
    }

    // ---- Devices -----------------------------------------------------------

    FrameworkElement Devices()
    {
        // Devices page: a USB mode and a print mode; each combo is locked and marked when policy
        // sets that mode.
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("devices");

        var usb = DeviceModeCombo(p.UsbMode, s.UsbMode, Loc.T("setup.devices.usb"));
        var print = DeviceModeCombo(p.PrintMode, s.PrintMode, Loc.T("setup.devices.print"));
        sp.Children.Add(Ui.Row("\uE88E", Loc.T("setup.devices.usb"), Loc.T("setup.devices.usbText"),
            usb, byOrg: p.UsbMode != null ? Loc.T("ui.byOrg") : null));
        sp.Children.Add(Ui.Row("\uE749", Loc.T("setup.devices.print"), Loc.T("setup.devices.printText"),
            print, byOrg: p.PrintMode != null ? Loc.T("ui.byOrg") : null));
        sp.Children.Add(new Border { Height = 8 });
        sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("setup.devices.modesTitle"), Loc.T("setup.devices.modesText")));

        _apply = () =>
        {
            _ctx.Commit(w =>
            {
                // Only combos the user can change are written, so policy-set modes are never
                // copied into user settings; a -1 index is saved as "off".
                if (usb.IsEnabled) w.UsbMode = DeviceModes[Math.Max(0, usb.SelectedIndex)];
                if (print.IsEnabled) w.PrintMode = DeviceModes[Math.Max(0, print.SelectedIndex)];
            });
            return true;
        };
        return sp;
    }

    /// <summary>
    /// Order matters: combo items and saved values are both mapped by index into this array.
    /// </summary>
    internal static readonly string[] DeviceModes = { "off", "monitor", "warn", "block" };

    // ---- Extras ------------------------------------------------------------

    FrameworkElement Extras()
    {
        // Extras page: online access, the optional local AI model, and the commit-scan hook.
        var s = _ctx.Settings.Current;
        var p = _ctx.Policy;
        var sp = Page("extras");

        bool offlineByPolicy = p.OfflineMode.HasValue;
        // The switch shows "online", the reverse of OfflineMode, and the policy value wins over
        // the user's.
        var online = Ui.Toggle(!(p.OfflineMode ?? s.OfflineMode), Loc.T("s.privacy.online"));
        online.IsEnabled = !offlineByPolicy;
        sp.Children.Add(Ui.Row("\uE753", Loc.T("s.privacy.online"), Loc.T("s.privacy.onlineText"), online,
            byOrg: offlineByPolicy ? Loc.T("ui.byOrg") : null));

        CheckBox ai = null;
        ContentControl aiStatus = new() { Focusable = false };
        // The AI row appears only when the AI service exposes a model.
        if (_ctx.Ai?.Model is { } model)
        {
            string mode = _ctx.Ai.Mode;
            // Shows on when the mode is "on", or when the mode is not "off" and the user enabled
            // it and the model is installed.
            ai = Ui.Toggle(mode == "on" || (mode != "off" && s.AiEnabled && model.Installed),
                Loc.T("s.ai.title"));
            // Only "optional" lets the user change it; other modes mark the row as set by the
            // organization.
            ai.IsEnabled = mode == "optional";
            bool suppress = false;
            // Checking with the model not installed asks for consent and downloads, showing
            // progress text below the row; a refusal or failure unchecks the box.
            ai.Checked += async (_, _) =>
            {
                if (suppress || model.Installed) return;
                if (!await AiConsent.ConfirmAndDownloadAsync(
                        this, _ctx, model, t => aiStatus.Content = Ui.Caption(t)))
                {
                    // While suppress is set the Checked handler returns at once; it is set only
                    // around the reset to unchecked.
                    suppress = true;
                    ai.IsChecked = false;
                    suppress = false;
                }
            };
            sp.Children.Add(Ui.Row("\uE99A", Loc.T("s.ai.title"),
                Loc.T("s.ai.setupText", (model.TotalSize / 1048576.0).ToString("0")),
                ai, byOrg: mode != "optional" ? Loc.T("ui.byOrg") : null));
            sp.Children.Add(aiStatus);
        }

        var git = Ui.Toggle(SafeGitEnabled(), Loc.T("s.rules.git"));
        sp.Children.Add(Ui.Row("\uE943", Loc.T("s.rules.git"), Loc.T("settings.gitHookNote"), git));
        var hint = Ui.Caption(Loc.T("setup.extras.hint"));
        hint.Margin = new Thickness(2, 8, 0, 0);
        sp.Children.Add(hint);

        // The starting state of the git switch; only a change from it enables or disables the
        // hook.
        bool gitWas = git.IsChecked == true;
        _apply = () =>
        {
            _ctx.Commit(w =>
            {
                if (!offlineByPolicy) w.OfflineMode = online.IsChecked != true;
                // AI is saved as enabled only in "optional" mode and only if the model really is
                // installed.
                if (ai != null && _ctx.Ai?.Mode == "optional")
                    w.AiEnabled = ai.IsChecked == true && _ctx.Ai.Model?.Installed == true;
            });
            bool gitOn = git.IsChecked == true;
            if (gitOn != gitWas)
            {
                if (gitOn)
                {
                    // Enable returns an error message or null; an empty path is passed when the
                    // process path is unknown.
                    string err = CommitScanner.Enable(Environment.ProcessPath ?? "");
                    if (err != null)
                    {
                        // On error the message is shown, the switch goes back off and the page
                        // stays, so nothing later assumes the hook is on.
                        UiContext.Ask(this, err, "BravoVel", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                        git.IsChecked = false;
                        return false;
                    }
                }
                else CommitScanner.Disable();
                // Recording the new state stops a second Next from running Enable or Disable
                // again.
                gitWas = gitOn;
            }
            return true;
        };
        return sp;
    }

    /// <summary>
    /// Any exception while checking the hook counts as not enabled.
    /// </summary>
    internal static bool SafeGitEnabled()
    {
        try { return CommitScanner.IsEnabled(); }
        catch { return false; }
    }

    // ---- Browser extension -------------------------------------------------

    FrameworkElement Browser()
    {
        // Browser page: lists browsers with their extension status, plus the switch to cover
        // browsers without the extension.
        var s = _ctx.Settings.Current;
        var sp = Page("browser");
        var now = _ctx.Now();
        IReadOnlyList<HeartbeatEntry> hb;
        // Failures to read heartbeats or installed browsers leave empty lists instead of stopping
        // the page.
        try { hb = Heartbeat.ReadAll(); } catch { hb = Array.Empty<HeartbeatEntry>(); }
        IReadOnlyList<string> installed;
        try { installed = _ctx.Browsers(); } catch { installed = Array.Empty<string>(); }
        // Installed browsers first, whether or not they have reported yet:
        // "not installed" and "not ready" need different answers.
        var browsers = installed.Concat(hb.Select(b => b.Browser)).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
        // With nothing known, two default browsers are listed so the page still offers the
        // extension.
        if (browsers.Count == 0) browsers.AddRange(new[] { "msedge", "chrome" });
        var items = new List<(string, string, string, UIElement)>();
        foreach (var browser in browsers)
        {
            var cov = Heartbeat.CoverageFor(hb, browser, now, "promptGuard");
            string name = Heartbeat.DisplayName(browser);
            // Latest heartbeat time in Unix milliseconds for this browser, or 0 when there is
            // none, which picks the "not yet" text.
            long lastBeat = hb.Where(e => e.Browser == browser).Select(e => e.At).DefaultIfEmpty(0L).Max();
            // Covered shows how long ago it connected, Off says so, and any other state shows
            // either the age of the last beat or "not yet".
            string desc = cov switch
            {
                BrowserCoverage.Covered => Loc.T("setup.browser.connected", Heartbeat.Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(lastBeat))),
                BrowserCoverage.Off => Loc.T("setup.browser.off"),
                _ => lastBeat > 0 ? Loc.T("setup.browser.stale", Heartbeat.Ago(now - DateTimeOffset.FromUnixTimeMilliseconds(lastBeat))) : Loc.T("setup.browser.notYet"),
            };
            // Covered and Off get a status badge; any other state gets a button that opens this
            // browser's extension page.
            UIElement control = cov switch
            {
                BrowserCoverage.Covered => Ui.Badge(Loc.T("setup.browser.ok"), Theme.P.Green, "\uE73E"),
                BrowserCoverage.Off => Ui.Badge(Loc.T("home.extOff"), Theme.P.Amber, "\uE7BA"),
                _ => Ui.Button(Loc.T("setup.browser.get"), () => UiContext.Open(AppDiscovery.ExtensionPage(browser)), chevron: "\uE8A7"),
            };
            // The button's accessible name includes the browser name, since every row's button has
            // the same visible label.
            if (control is Button btn)
                AutomationProperties.SetName(btn, Loc.T("setup.browser.getFor", name));
            items.Add(("\uE774", name, desc, control));
        }
        sp.Children.Add(Ui.ListCard(items));

        sp.Children.Add(Ui.GroupHeader(Loc.T("setup.browser.withoutHeader")));
        var cover = Ui.Toggle(s.CoverBrowsersWithoutExtension, Loc.T("settings.coverBrowsers.title"));
        // Organization policy on monitored apps, or locked settings, keeps this switch fixed.
        cover.IsEnabled = !(_ctx.Policy.MonitoredApps is { Length: > 0 }) && !_ctx.Policy.LockSettings;
        sp.Children.Add(Ui.Row("\uEA18", Loc.T("settings.coverBrowsers.title"), Loc.T("settings.coverBrowsers.text"), cover));
        var hint = Ui.Caption(Loc.T("setup.browser.hint"));
        hint.Margin = new Thickness(2, 8, 0, 0);
        sp.Children.Add(hint);

        _apply = () =>
        {
            // The switch is written only when it was editable, so policy keeps control of it.
            if (cover.IsEnabled)
                _ctx.Commit(w => w.CoverBrowsersWithoutExtension = cover.IsChecked == true);
            return true;
        };
        return sp;
    }

    // ---- Phone -------------------------------------------------------------

    FrameworkElement Phone()
    {
        // Phone page: clipboard sync and phone pairing.
        var s = _ctx.Settings.Current;
        var sp = Page("phone", "\uE8EA");

        var sync = Ui.Toggle(s.ClipSyncEnabled, Loc.T("s.clip.sync"));
        sp.Children.Add(Ui.Row("\uE895", Loc.T("s.clip.sync"), Loc.T("s.clip.syncText"), sync));

        // Pairing saves clip sync as on at once (not on Next), ticks the switch, then starts
        // pairing if the host supports it.
        var pair = Ui.Button(Loc.T("tray.pairPhone"), () =>
        {
            // Pairing implies they want it working: Enable, then start pairing.
            _ctx.Commit(w => w.ClipSyncEnabled = true);
            sync.IsChecked = true;
            _ctx.PairPhone?.Invoke();
        }, chevron: "\uE8EA");
        // Without a pairing action the button is disabled.
        pair.IsEnabled = _ctx.PairPhone != null;
        sp.Children.Add(Ui.Row("\uE71B", Loc.T("setup.phone.pair"), Loc.T("setup.phone.pairText"), pair));

        sp.Children.Add(new Border { Height = 8 });
        sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("setup.phone.privateTitle"), Loc.T("setup.phone.privateText")));

        _apply = () =>
        {
            // Next saves whatever the switch shows, so unticking it after pairing turns sync off
            // again.
            _ctx.Commit(w => w.ClipSyncEnabled = sync.IsChecked == true);
            return true;
        };
        return sp;
    }

    // ---- Look --------------------------------------------------------------

    FrameworkElement Look()
    {
        // Look page: theme mode with previews, and the border colours for the protecting and
        // unprotected states.
        var s = _ctx.Settings.Current;
        var sp = Page("look");

        // Three modes side by side.
        var grid = new UniformColumnGrid(3);
        foreach (var m in new[] { "system", "light", "dark" })
        {
            var mode = m;
            var preview = ThemePreview(m);
            var r = Ui.Choice("theme", null, Loc.T("theme." + m), Loc.T("theme." + m + "Text"),
                _themeChoice == m, () =>
                {
                    // Picking the mode already in use does nothing, which avoids a needless
                    // rebuild.
                    if (_themeChoice == mode) return;
                    _themeChoice = mode;
                    _ctx.Commit(w => w.Theme = mode);
                    Theme.Apply(mode);   // re-skins this window through its Changed handler
                }, preview);
            r.Margin = new Thickness(0, 0, 8, 8);
            grid.Add(r);
        }
        sp.Children.Add(grid.Panel);

        // High contrast overrides the theme choice, so the page says so.
        if (Theme.HighContrast)
            sp.Children.Add(Ui.InfoBar(Ui.Info.Informational, Loc.T("theme.highContrast")));

        sp.Children.Add(Ui.GroupHeader(Loc.T("setup.look.borderHeader")));
        // Locals updated by the swatch callbacks and written together on Next.
        string protect = s.BorderColorProtecting, alert = s.BorderColorUnprotected;
        // The settings label is reused with its trailing colon and spaces trimmed.
        sp.Children.Add(Ui.Row(null, Loc.T("settings.protectingColor").TrimEnd(':', ' '),
            Loc.T("setup.look.protectText"), Swatches(ProtectColors, protect, v => protect = v, "protect")));
        sp.Children.Add(Ui.Row(null, Loc.T("settings.unprotectedColor").TrimEnd(':', ' '),
            Loc.T("setup.look.alertText"), Swatches(AlertColors, alert, v => alert = v, "alert")));

        _apply = () =>
        {
            _ctx.Commit(w =>
            {
                w.BorderColorProtecting = protect;
                w.BorderColorUnprotected = alert;
            });
            return true;
        };
        return sp;
    }

    /// <summary>
    /// Each Name is also the suffix of its "color.{name}" text key, used for tooltips and
    /// accessible names.
    /// </summary>
    internal static readonly (string Hex, string Name)[] ProtectColors =
        { ("#22c55e", "green"), ("#3b82f6", "blue"), ("#14b8a6", "teal"), ("#a855f7", "purple") };
    internal static readonly (string Hex, string Name)[] AlertColors =
        { ("#ef4444", "red"), ("#f97316", "orange"), ("#eab308", "yellow"), ("#ec4899", "pink") };

    /// <summary>
    /// Builds a row of colour radios plus, when the current colour is not on the list, a plain
    /// swatch for it. The group name makes each row its own radio group, and chosen runs only when
    /// a swatch is checked.
    /// </summary>
    internal static FrameworkElement Swatches((string Hex, string Name)[] colors, string current, Action<string> chosen, string group)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Case-insensitive hex match, so "#22C55E" selects the "#22c55e" swatch.
        bool onList = colors.Any(c => c.Hex.Equals(current, StringComparison.OrdinalIgnoreCase));

        foreach (var (hex, name) in colors)
        {
            var c = Theme.Hex(hex);
            var radio = new RadioButton { GroupName = "swatch-" + group, IsChecked = hex.Equals(current, StringComparison.OrdinalIgnoreCase), Margin = new Thickness(6, 0, 0, 0) };
            var check = Ui.Glyph("\uE73E", 13, Brushes.White);
            // Hidden rather than collapsed, so swatches keep the same size whether or not they
            // show the tick.
            check.Visibility = radio.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            var ring = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                BorderThickness = new Thickness(2),
                BorderBrush = radio.IsChecked == true ? Theme.TextBrush : Brushes.Transparent,
                Padding = new Thickness(2),
                Child = new Border { CornerRadius = new CornerRadius(11), Background = Theme.Freeze(c), Child = check },
            };
            // A template of only a ContentPresenter removes the radio's circle, so the ring is the
            // whole control while it still behaves as a radio.
            radio.Template = SwatchTemplate();
            radio.Content = ring;
            radio.FocusVisualStyle = (Style)Theme.Styles["VG.Focus"];
            AutomationProperties.SetName(radio, Loc.T("color." + name));
            radio.ToolTip = Loc.T("color." + name);
            // Checking records the hex and shows the ring and tick; unchecking only clears the
            // visuals.
            radio.Checked += (_, _) =>
            {
                chosen(hex);
                ring.BorderBrush = Theme.TextBrush;
                check.Visibility = Visibility.Visible;
            };
            radio.Unchecked += (_, _) =>
            {
                ring.BorderBrush = Brushes.Transparent;
                check.Visibility = Visibility.Hidden;
            };
            panel.Children.Add(radio);
        }

        // A colour from config that is not on the list still shows as a swatch.
        if (!onList && Theme.TryHex(current, out var cur))
        {
            var custom = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Theme.Freeze(cur), Margin = new Thickness(10, 0, 0, 0),
                ToolTip = current,
            };
            AutomationProperties.SetName(custom, current);
            panel.Children.Add(custom);
        }

        return panel;
    }

    /// <summary>
    /// Creates a new template on each call.
    /// </summary>
    static ControlTemplate SwatchTemplate() =>
        new(typeof(RadioButton)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    /// <summary>
    /// Draws a small mock window in the mode's palette; "system" shows light and dark halves side
    /// by side.
    /// </summary>
    static FrameworkElement ThemePreview(string mode)
    {
        // Any mode other than "light" uses the dark palette.
        Palette Pal(string m) => m == "light" ? Palette.LightPalette : Palette.DarkPalette;

        // Two rows and a bar or two — enough to read as "this is the
        // window", cheap enough to lay out a handful of them at once.
        FrameworkElement Mini(Palette p)
        {
            var g = new Grid { Height = 64 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var sidebar = new StackPanel { Margin = new Thickness(6, 8, 4, 0) };
            // Three sidebar bars; only the first uses the accent colour.
            for (int i = 0; i < 3; i++)
                sidebar.Children.Add(new Border
                {
                    Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 5),
                    Background = Theme.Freeze(i == 0 ? p.Accent : p.Faint),
                });
            g.Children.Add(sidebar);
            var content = new StackPanel { Margin = new Thickness(2, 8, 8, 0) };
            content.Children.Add(new Border { Height = 18, CornerRadius = new CornerRadius(3), Background = Theme.Freeze(p.Surface), BorderBrush = Theme.Freeze(p.Border), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 5) });
            content.Children.Add(new Border { Height = 18, CornerRadius = new CornerRadius(3), Background = Theme.Freeze(p.Surface), BorderBrush = Theme.Freeze(p.Border), BorderThickness = new Thickness(1) });
            Grid.SetColumn(content, 1);
            g.Children.Add(content);
            return new Border { Background = Theme.Freeze(p.Bg), Child = g };
        }

        FrameworkElement preview;
        if (mode == "system")
        {
            var split = new Grid();
            split.ColumnDefinitions.Add(new ColumnDefinition());
            split.ColumnDefinitions.Add(new ColumnDefinition());
            var a = Mini(Palette.LightPalette);
            var b = Mini(Palette.DarkPalette);
            a.Margin = new Thickness(0);
            Grid.SetColumn(b, 1);
            split.Children.Add(a);
            split.Children.Add(b);
            preview = split;
        }
        else
            preview = Mini(Pal(mode));

        // Rounded, clipped frame around the preview, capped at 220 wide.
        return new Border
        {
            CornerRadius = new CornerRadius(6), BorderBrush = Theme.BorderBrush,
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0),
            Child = preview, ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch, MaxWidth = 220,
        };
    }

    // ---- Done --------------------------------------------------------------

    FrameworkElement Done()
    {
        // Done page: a summary read from saved settings and the AI-free policy values, then a
        // finish path that also opens settings.
        var s = _ctx.Settings.Current;
        var sp = Page("done", "\uE73E", Theme.P.Green);

        var rows = new List<(string Glyph, string Name, string Value)>();
        // Audience, company, industry and family rows appear only when they have a value;
        // protection, apps, online and look rows always appear.
        if (Core.SetupFlow.AudienceOf(s.SetupAudience) is { } aud)
            rows.Add(("\uE77B", Loc.T("setup.step.audience"), Loc.T("setup.audience." + SetupFlow.Id(aud))));
        if (_ctx.Company?.IsLinked == true)
            rows.Add(("\uE821", Loc.T("nav.company"), _ctx.Company.State.Name ?? _ctx.Company.State.Id ?? ""));
        if (Core.Industry.Of(s.SetupIndustry) is { } ind)
            rows.Add(("\uE821", Loc.T("setup.step.industry"), Loc.T("industry." + ind.Id)));
        if (_ctx.Family?.Effective() is { On: true } f)
            rows.Add(("\uE716", Loc.T("family.title"), _ctx.Age?.BandLabel(f.Band) ?? f.Band));
        // A policy minimum severity overrides the user's for the level shown, and forced redaction
        // also adds the always-mask note.
        var eff = ProtectionLevels.FromSeverity(_ctx.Policy.MinimumSeverity ?? s.MinSeverity);
        rows.Add(("\uEA18", Loc.T("setup.step.protection"),
            Loc.T("level." + ProtectionLevels.Id(eff)) + (s.AlwaysMask || _ctx.Policy.ForceRedaction ? " · " + Loc.T("setup.protection.alwaysMask") : "")));
        rows.Add(("\uE71D", Loc.T("setup.step.apps"),
            s.ProtectEveryApp ? Loc.T("setup.done.everyApp") : Loc.T("setup.done.apps", (_ctx.Policy.MonitoredApps ?? s.MonitoredApps.ToArray()).Length)));
        rows.Add(("\uE753", Loc.T("s.privacy.online"), Loc.T((_ctx.Policy.OfflineMode ?? s.OfflineMode) ? "ui.off" : "ui.on")));
        // Any stored theme other than light or dark shows as system.
        rows.Add(("\uE706", Loc.T("setup.step.look"), Loc.T("theme." + (s.Theme is "light" or "dark" ? s.Theme : "system"))));

        var list = new StackPanel();
        foreach (var (glyph, name, value) in rows)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var fg = Ui.Glyph(glyph, 16, Theme.MutedBrush);
            fg.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(fg);
            var n = new TextBlock { Text = name, Foreground = Theme.MutedBrush, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(n, 1);
            row.Children.Add(n);
            var v = new TextBlock { Text = value, Foreground = Theme.TextBrush, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(v, 2);
            row.Children.Add(v);
            list.Children.Add(row);
        }
        sp.Children.Add(Theme.Card(list));

        sp.Children.Add(new Border { Height = 10 });
        sp.Children.Add(Ui.InfoBar(Ui.Info.Success, Loc.T("setup.done.tryTitle"), Loc.T("setup.done.tryText")));

        var foot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // The only way to finish that also opens settings; Next on this page finishes without it.
        var open = Ui.Button(Loc.T("setup.done.openSettings"), () => Finish(openSettings: true), chevron: "\uE713");
        foot.Children.Add(open);
        sp.Children.Add(foot);

        return sp;
    }

    // ---- shared ------------------------------------------------------------

    internal static ImageSource ShieldImage()
    {
        // The icon is disposed when the method returns, after its pixels are copied into the
        // bitmap; Freeze makes the bitmap immutable, so it can be shared.
        using var ico = ShieldIcon.Create(true, 64);
        var img = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
            ico.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        img.Freeze();
        return img;
    }

    /// <summary>
    /// The selection is the index in DeviceModes of the name DeviceControl gives for the parsed
    /// mode, with the policy mode taking priority over the user's.
    /// </summary>
    internal static ComboBox DeviceModeCombo(string policyMode, string userMode, string name)
    {
        var box = Ui.Combo(DeviceModes.Select(m => Loc.T("settings.mode." + m)),
            Array.IndexOf(DeviceModes, DeviceControl.Name(DeviceControl.ParseMode(policyMode ?? userMode))),
            name, width: 230);
        // A mode set by policy makes the combo read-only, and Devices' Next then skips it.
        box.IsEnabled = policyMode == null;
        return box;
    }
}
