using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// The history: this PC's events next to the browser extension's (with a source filter), the
/// threat map and the operations log; export, the integrity check and clearing. A double-click (or
/// Enter) on an event opens its details.
/// </summary>
public sealed class HistoryWindow : Window
{
    /// <summary>
    /// Cleared by the Closed handler, so after the window closes the next request creates a fresh
    /// one.
    /// </summary>
    private static HistoryWindow? _open;

    /// <summary>One line of the events list.</summary>
    internal sealed record EventRow(HistoryEvent Event, string Time, string Source, string App, string Window, string Action,
        string Severity, int Count, string Categories, string Detectors, string Preview);

    /// <summary>One line of the operations log.</summary>
    internal sealed record OpsRow(string Time, string Level, string Event, string Details);

    /// <summary>
    /// These must match the order in which the tabs are added below.
    /// </summary>
    private const int EventsTab = 0, MapTab = 1, OpsTab = 2;

    private readonly UiContext _ctx;
    private readonly HistoryStore _history;
    private readonly TabControl _tabs = new();
    private readonly ListView _events = new();
    private readonly ListView _ops = new();
    private readonly ComboBox _source;
    private readonly ContentControl _filterBar = new() { Focusable = false };
    private readonly ContentControl _map = new() { Focusable = false };
    private readonly TextBlock _status = new() { Foreground = Theme.MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _opsEmpty = new() { Text = Loc.T("ops.empty"), Foreground = Theme.MutedBrush, Margin = new Thickness(4, 8, 4, 4) };
    /// <summary>
    /// Reread on every Refresh, since changes to it do not raise Changed.
    /// </summary>
    private List<HistoryEvent> _browser = new();
    /// <summary>Set by a threat-map cell: only its apps and category are listed, until Show all.</summary>
    private (IReadOnlyCollection<string> Apps, string Category, string? Label)? _cell;

    /// <summary>At most one history window; a second ask brings it forward, on the operations log when asked.</summary>
    public static void ShowSingle(UiContext ctx, HistoryStore history, bool opsLog = false)
    {
        // A hidden window is not reused; a new one takes its place.
        if (_open is { IsVisible: true })
        {
            // Without opsLog, the window stays on whichever tab it shows.
            if (opsLog) _open._tabs.SelectedIndex = OpsTab;
            _open.Activate();
            return;
        }
        _open = new HistoryWindow(ctx, history, opsLog);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    public HistoryWindow(UiContext ctx, HistoryStore history, bool opsLog = false)
    {
        _ctx = ctx;
        _history = history;
        Title = Loc.T("history.title");
        Width = 1100;
        Height = 680;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.InitWindow(this);
        Background = Theme.BgBrush;

        // ---- events --------------------------------------------------------
        _source = Ui.Combo(new[] { Loc.T("history.sourceAll"), Loc.T("history.sourceDesktop"), Loc.T("history.sourceBrowser") }, 0,
            Loc.T("history.source"), width: 160);
        // A new source rereads the browser events and rebuilds both the map and the list.
        _source.SelectionChanged += (_, _) => Refresh();
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        void Tool(FrameworkElement el)
        {
            el.Margin = new Thickness(0, 0, 8, 6);
            tools.Children.Add(el);
        }
        Tool(new TextBlock { Text = Loc.T("history.source"), Foreground = Theme.TextBrush, VerticalAlignment = VerticalAlignment.Center });
        Tool(_source);
        Tool(Ui.Button(Loc.T("history.details"), OpenSelected));
        // The button's own action does nothing; the Click handler below opens the menu.
        var export = Ui.Button(Loc.T("history.export"), () => { }, chevron: Ui.Icons.Download);
        export.ContextMenu = ExportMenu();
        // The menu opens under the button on a plain click too.
        export.Click += (_, _) =>
        {
            export.ContextMenu.PlacementTarget = export;
            export.ContextMenu.IsOpen = true;
        };
        Tool(export);
        Tool(Ui.Button(Loc.T("history.verify"), Verify, chevron: Ui.Icons.Check));
        Tool(Ui.Button(Loc.T("history.clear"), () =>
        {
            _history.Clear();
            Refresh();
        }, danger: true));
        Tool(Ui.Button(Loc.T("history.clearBrowser"), ClearBrowser));

        var view = new GridView();
        // Columns bind to EventRow by nameof, so renaming a property keeps its binding.
        foreach (var (key, path, width) in new[]
                 {
                     ("history.time", nameof(EventRow.Time), 130.0), ("history.source", nameof(EventRow.Source), 80.0),
                     ("history.app", nameof(EventRow.App), 110.0), ("history.window", nameof(EventRow.Window), 160.0),
                     ("history.action", nameof(EventRow.Action), 110.0), ("history.severity", nameof(EventRow.Severity), 70.0),
                     ("history.count", nameof(EventRow.Count), 50.0), ("history.categories", nameof(EventRow.Categories), 130.0),
                     ("history.detectors", nameof(EventRow.Detectors), 130.0), ("history.preview", nameof(EventRow.Preview), 220.0),
                 })
            view.Columns.Add(new GridViewColumn { Header = Loc.T(key), DisplayMemberBinding = new Binding(path), Width = width });
        _events.View = view;
        _events.ToolTip = Loc.T("history.rowHint");
        _events.Background = Theme.SurfaceBrush;
        _events.Foreground = Theme.TextBrush;
        System.Windows.Automation.AutomationProperties.SetName(_events, Loc.T("history.tabEvents"));
        _events.MouseDoubleClick += (_, _) => OpenSelected();
        _events.KeyDown += (_, e) =>
        {
            // Marked handled, so the list does not process Enter itself as well.
            if (e.Key == Key.Enter) { e.Handled = true; OpenSelected(); }
        };

        var events = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(tools, Dock.Top);
        events.Children.Add(tools);
        DockPanel.SetDock(_filterBar, Dock.Top);
        events.Children.Add(_filterBar);
        _status.Margin = new Thickness(2, 8, 0, 0);
        DockPanel.SetDock(_status, Dock.Bottom);
        events.Children.Add(_status);
        // Added last, so it fills the space the docked bars leave.
        events.Children.Add(_events);

        // ---- operations log ------------------------------------------------
        var opsView = new GridView();
        foreach (var (key, path, width) in new[]
                 {
                     ("history.time", nameof(OpsRow.Time), 150.0), ("ops.level", nameof(OpsRow.Level), 60.0),
                     ("ops.event", nameof(OpsRow.Event), 200.0), ("ops.details", nameof(OpsRow.Details), 560.0),
                 })
            opsView.Columns.Add(new GridViewColumn { Header = Loc.T(key), DisplayMemberBinding = new Binding(path), Width = width });
        _ops.View = opsView;
        _ops.Background = Theme.SurfaceBrush;
        _ops.Foreground = Theme.TextBrush;
        System.Windows.Automation.AutomationProperties.SetName(_ops, Loc.T("history.tabOps"));
        var ops = new DockPanel { Margin = new Thickness(12) };
        var refresh = Ui.Button(Loc.T("ops.refresh"), RefreshOps, chevron: Ui.Icons.Sync);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        refresh.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(refresh, Dock.Top);
        ops.Children.Add(refresh);
        DockPanel.SetDock(_opsEmpty, Dock.Top);
        ops.Children.Add(_opsEmpty);
        // Added last, so it fills the space below the refresh button and the empty note.
        ops.Children.Add(_ops);

        _tabs.Items.Add(new TabItem { Header = Loc.T("history.tabEvents"), Content = events });
        _tabs.Items.Add(new TabItem { Header = Loc.T("history.tabMap"), Content = _map });
        _tabs.Items.Add(new TabItem { Header = Loc.T("history.tabOps"), Content = ops });
        _tabs.Margin = new Thickness(8);
        Content = _tabs;

        Refresh();
        RefreshOps();
        // Set after the first fill, so the window opens on the operations log only when asked.
        _tabs.SelectedIndex = opsLog ? OpsTab : EventsTab;

        // Events logged while the window is open show up at once.
        Action changed = () => Dispatcher.BeginInvoke(new Action(Refresh));
        // Changed may be raised off the UI thread, so the refresh is queued on the dispatcher.
        _history.Changed += changed;
        // Unsubscribing on close stops the store from holding, and refreshing, a closed window.
        Closed += (_, _) => _history.Changed -= changed;
    }

    /// <summary>The events the source filter lets through, newest first.</summary>
    private List<HistoryEvent> BySource() =>
        (_source.SelectedIndex == 2 ? Enumerable.Empty<HistoryEvent>() : _history.Data.Events)
            .Concat(_source.SelectedIndex == 1 ? Enumerable.Empty<HistoryEvent>() : _browser)
            .OrderByDescending(e => e.LocalTime).ToList();

    private void Refresh()
    {
        _browser = BrowserEventStore.ReadAsHistory();
        var all = BySource();
        // The map always shows every event of the chosen source; a cell narrows the list only.
        _map.Content = ThreatMap.Build(all, _ctx.Rules, (apps, category, label) =>
        {
            // The cell filter stays on through source changes until Show all clears it.
            _cell = (apps, category, label);
            _tabs.SelectedIndex = EventsTab;
            // Deferred, so the map is not rebuilt from inside its own cell's click.
            Dispatcher.BeginInvoke(new Action(Refresh));
        });
        // An event must come from one of the cell's apps and carry its category. The bar's count
        // is this filtered total.
        var shown = _cell is { } cell ? all.Where(e => cell.Apps.Contains(e.App) && e.Categories.Contains(cell.Category)).ToList() : all;
        _filterBar.Content = _cell is { } c
            ? Ui.InfoBar(Ui.Info.Informational, Loc.T("history.filtered", c.Label ?? string.Join(", ", c.Apps), Loc.Category(c.Category), shown.Count), null,
                Ui.Button(Loc.T("history.showAll"), () =>
                {
                    _cell = null;
                    Refresh();
                }))
            : null;
        _events.ItemsSource = shown.Select(e => new EventRow(e,
            e.LocalTime == DateTime.MinValue ? "" : e.LocalTime.ToString("g"),
            Loc.T(e.IsBrowser ? "history.sourceBrowser" : "history.sourceDesktop"),
            e.App, e.WindowTitle, Explanations.ActionLabel(e.Action, e.Method ?? ""), e.Severity, e.Count,
            string.Join(", ", e.Categories.Distinct().Select(id => Loc.Category(id, _ctx.Rules.Categories.TryGetValue(id, out var d) ? d.Label : null))),
            string.Join(", ", e.DetectorIds), e.MaskedPreview)).ToList();
        // The blocked total comes from this PC's history only.
        _status.Text = all.Count == 0 ? Loc.T("history.empty") : Loc.T("history.totalBlocked", _history.Data.TotalBlocked);
        _status.Foreground = Theme.MutedBrush;
    }

    private void RefreshOps()
    {
        var rows = OpsLog.ReadRecent().Select(o => new OpsRow(
            DateTime.TryParse(o.Ts, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime().ToString("G") : o.Ts,
            o.Level, o.Event, o.DataText)).ToList();
        _ops.ItemsSource = rows;
        _opsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenSelected()
    {
        // Browser events open with the extension's own chain note.
        if (_events.SelectedItem is EventRow row)
            EventDetailWindow.Open(EventDetail.FromHistory(row.Event, _ctx.Rules), this);
    }

    private void Verify()
    {
        var v = _history.Verify();
        _status.Text = (v.Ok
                ? Loc.T("history.verifyOk", v.Count, v.HeadHash.Length > 16 ? v.HeadHash[..16] + "…" : v.HeadHash)
                : Loc.T("history.verifyBroken", v.FirstBrokenIndex, v.FirstBrokenSeq, v.Reason))
            + Environment.NewLine + Loc.T("history.verifyScope");
        _status.Foreground = v.Ok ? Theme.GreenBrush : Theme.DangerTextBrush;
    }

    private void ClearBrowser()
    {
        var all = BrowserEventStore.ReadObjects();
        // With nothing to clear, no question is asked.
        if (all.Count == 0) return;
        // Yes keeps the real browsing events and drops the local test pages; No drops them all.
        var answer = UiContext.Ask(this, Loc.T("history.clearBrowserAsk", all.Count(BrowserEventStore.IsLocalTestEvent), all.Count),
            Loc.T("history.clearBrowser"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
        if (answer == MessageBoxResult.Cancel) return;
        int removed = BrowserEventStore.RemoveWhere(answer == MessageBoxResult.Yes ? BrowserEventStore.IsLocalTestEvent : _ => true);
        // The number actually removed is logged, which can differ from the count in the question.
        OpsLog.Warn("history.browserCleared", new { Removed = removed });
        Refresh();
    }

    private ContextMenu ExportMenu()
    {
        var menu = new ContextMenu();
        // The browser's events go along unless the list shows this PC's only.
        IReadOnlyList<HistoryEvent>? Browser() => _source.SelectedIndex == 1 ? null : _browser;
        void Item(string key, string name, string ext, Action<string> write)
        {
            var item = new MenuItem { Header = Loc.T(key) };
            item.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"{name}-{DateTime.Now:yyyyMMdd-HHmm}.{ext}", Filter = $"{ext.ToUpperInvariant()}|*.{ext}",
                };
                // Cancelling writes nothing and leaves the status line as it was.
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    // Any failure is logged and shown in the status line instead of escaping the
                    // click handler.
                    write(dlg.FileName);
                    _status.Text = Loc.T("export.done", dlg.FileName);
                    _status.Foreground = Theme.MutedBrush;
                }
                catch (Exception ex)
                {
                    OpsLog.Error("history.exportFailed", ex);
                    _status.Text = Loc.T("export.failed", ex.Message);
                    _status.Foreground = Theme.DangerTextBrush;
                }
            };
            menu.Items.Add(item);
        }
        Item("export.csv", "bravovel-history", "csv", path => Exporter.HistoryCsv(_history.Data, path, Browser()));
        Item("export.json", "bravovel-history", "json", path => Exporter.HistoryJson(_history.Data, path, Browser()));
        // Verify runs at export time, so the pack carries the chain state at that moment.
        Item("export.evidence", "bravovel-evidence", "json", path =>
            Exporter.EvidencePack(_history.Data, _history.Verify(), _ctx.Rules, _ctx.Settings.Current, _ctx.Policy, path, Browser()));
        Item("export.html", "bravovel-report", "html", path =>
            Exporter.HtmlReport(_history.Data, _history.Verify(), _ctx.Rules, path, Browser()));
        Item("export.ops", "bravovel-ops", "jsonl", OpsLog.ExportTo);
        return menu;
    }
}
