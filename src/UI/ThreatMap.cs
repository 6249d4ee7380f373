/*
 * Builds a read-only WPF overview of event history. Build stacks two charts, each in a card inside
 * a scroll viewer: a heat map of events per app and category, and a stacked bar chart of events
 * per day by severity. HeatMap counts events for each (app, category) pair, keeps the busiest apps
 * as their own rows and folds the rest into one row, then shades each cell by its count relative
 * to the largest count. Timeline bins the last fourteen local days by severity and scales every
 * bar against the busiest day. The optional callback is wired only to non-empty heat-map cells and
 * receives the apps, category and row label behind the clicked cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>Threat map: app x category heat map + 14-day trend. Lightweight WPF layout, zero third-party dependencies.</summary>
public static class ThreatMap
{
    /// <summary>
    /// Number of busiest apps shown as their own heat-map rows; any further apps fold into one
    /// extra row, so the grid has at most 13 app rows.
    /// </summary>
    private const int MaxApps = 12;
    /// <summary>
    /// Width of the timeline window in days, today included.
    /// </summary>
    private const int Days = 14;
    /// <summary>
    /// Pixel height a bar for the busiest day fills; smaller days scale down linearly from it.
    /// </summary>
    private const double BarAreaHeight = 160;

    /// <summary>
    /// Summarizes a large history into overview charts:
    /// top apps x category heat map (hover a cell and click to send those entries to the history search) + last-14-days stacked bars by severity.
    /// </summary>
    public delegate void CellClicked(IReadOnlyCollection<string> apps, string category, string? label);

    /// <summary>
    /// Returns a scroll viewer in both branches; with no events it holds only the empty-state
    /// message, so HeatMap and Timeline are never built from an empty list here.
    /// </summary>
    public static UIElement Build(IReadOnlyList<HistoryEvent> events, RuleSet rules, CellClicked? onCellClick = null)
    {
        var root = new StackPanel { Margin = new Thickness(4) };
        if (events.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = Loc.T("map.empty"),
                Foreground = Theme.MutedBrush,
                Margin = new Thickness(4, 12, 4, 4)
            });
            return new ScrollViewer { Content = root };
        }

        root.Children.Add(Header(Loc.T("map.heat")));
        // The hint is shown only when a callback exists, since cells are clickable only then.
        if (onCellClick != null)
            root.Children.Add(new TextBlock
            {
                Text = Loc.T("map.clickHint"),
                Foreground = Theme.MutedBrush,
                FontSize = 11,
                Margin = new Thickness(2, 0, 0, 2)
            });
        root.Children.Add(Theme.Card(HeatMap(events, rules, onCellClick)));
        root.Children.Add(Header(Loc.T("map.timeline")));
        root.Children.Add(Theme.Card(Timeline(events)));
        return new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        Foreground = Theme.TextBrush,
        FontWeight = FontWeights.SemiBold,
        FontSize = 14,
        Margin = new Thickness(2, 12, 0, 4)
    };

    private static UIElement HeatMap(IReadOnlyList<HistoryEvent> events, RuleSet rules, CellClicked? onCellClick)
    {
        // Each event counts once per distinct category, so an event tagged twice with the same
        // category adds 1, and an event with no categories adds nothing here though it still
        // counts toward its app's ranking below.
        var counts = new Dictionary<(string app, string cat), int>();
        foreach (var e in events)
            foreach (var c in e.Categories.Distinct())
                counts[(e.App, c)] = counts.GetValueOrDefault((e.App, c)) + 1;

        // Apps are ranked by number of events, busiest first; because OrderByDescending is stable,
        // ties keep GroupBy's first-seen order.
        var allApps = events.GroupBy(e => e.App).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
        var apps = allApps.Take(MaxApps).ToList();
        var hasOther = allApps.Count > MaxApps;
        var otherApp = Loc.T("map.other");
        var hiddenApps = allApps.Skip(MaxApps).ToList();
        // The 'other' sums are read from a ToList snapshot, so writing into counts during the loop
        // is allowed. The hidden apps' own keys stay in counts and still feed the category list
        // and the maximum below.
        if (hasOther)
        {
            // Long-tail apps collapse into one row so the list stays readable; its cell stands for all hidden apps at once.
            foreach (var k in counts.Where(k => !apps.Contains(k.Key.app)).ToList())
                counts[(otherApp, k.Key.cat)] = counts.GetValueOrDefault((otherApp, k.Key.cat)) + k.Value;
            // Added last, so the folded row is always the final row; the click wiring below finds
            // it by that position.
            apps.Add(otherApp);
        }
        // Columns follow the rule set's category order, keeping only categories that occur;
        // categories found in events but unknown to the rules are appended after them.
        var cats = rules.CategoryIds.Where(c => counts.Keys.Any(k => k.cat == c)).ToList();
        cats.AddRange(counts.Keys.Select(k => k.cat).Distinct().Where(c => !cats.Contains(c)));
        // The scale maximum covers every count, including hidden apps' cells and the summed
        // 'other' cells, so a heavy tail can set the scale. The fallback of 1 only applies when no
        // event has a category.
        var max = counts.Count == 0 ? 1 : counts.Values.Max();

        var grid = new Grid();
        // The first column holds app names and the first row holds category headers, so each cell
        // sits at grid position (r + 1, c + 1).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        foreach (var _ in cats) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var _ in apps) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

        for (var c = 0; c < cats.Count; c++)
        {
            // The header text comes from Loc.Category, given the rule's label when the category is
            // defined and null otherwise.
            var catTitle = Loc.Category(cats[c], rules.Categories.TryGetValue(cats[c], out var cd) ? cd.Label : null);
            var ctxt = new TextBlock
            {
                Text = catTitle,
                Foreground = Theme.MutedBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(2, 0, 2, 6),
                VerticalAlignment = VerticalAlignment.Bottom,
                ToolTip = catTitle
            };
            Grid.SetColumn(ctxt, c + 1);
            grid.Children.Add(ctxt);
        }

        var heatBase = Theme.Hex("#ef4444");
        for (var r = 0; r < apps.Count; r++)
        {
            var atxt = new TextBlock
            {
                Text = apps[r],
                Foreground = Theme.TextBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = apps[r]
            };
            Grid.SetRow(atxt, r + 1);
            grid.Children.Add(atxt);

            for (var c = 0; c < cats.Count; c++)
            {
                var v = counts.GetValueOrDefault((apps[r], cats[c]));
                // Square-root scaling lifts small counts, and any non-zero cell starts at 18%
                // opacity. With max 9, a count of 1 gives 0.18 + 0.82 × 0.333 ≈ 0.453, alpha byte
                // 115, and a count of 9 gives 255.
                var alpha = v == 0 ? 0 : 0.18 + (0.82 * Math.Sqrt(v / (double)max));
                // Empty cells use the plain surface color rather than a zero-alpha heat color.
                var fill = v == 0 ? Theme.Surface : Color.FromArgb((byte)(255 * alpha), heatBase.R, heatBase.G, heatBase.B);

                var cell = new Grid { Margin = new Thickness(2) };
                cell.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Fill = Theme.Freeze(fill),
                    RadiusX = 4,
                    RadiusY = 4,
                    Stroke = Theme.BorderBrush,
                    StrokeThickness = 1
                });
                if (v > 0)
                    cell.Children.Add(new TextBlock
                    {
                        Text = v.ToString(System.Globalization.CultureInfo.CurrentCulture),
                        Foreground = Theme.TextBrush,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                // This tooltip stays for empty or non-clickable cells; clickable cells replace it
                // below with an extra hint line.
                cell.ToolTip = $"{apps[r]} · {cats[c]}: {v}";
                if (v > 0 && onCellClick != null)
                {
                    // The for-loop variables r and c are shared by every iteration, so the handler
                    // captures per-cell locals instead; capturing c directly would see cats.Count
                    // by the time of the click.
                    var row = apps[r];
                    // Collapsed "other" row: this cell covers several apps, so the click has to fan back out to them.
                    IReadOnlyCollection<string> rowApps = hasOther && r == apps.Count - 1
                        ? hiddenApps
                        : [row];
                    var category = cats[c];
                    cell.Background = System.Windows.Media.Brushes.Transparent; // needed so the whole cell catches clicks
                    cell.Cursor = System.Windows.Input.Cursors.Hand;
                    cell.ToolTip = $"{row} · {cats[c]}: {v}\n{Loc.T("map.cellHint")}";
                    cell.MouseLeftButtonUp += (_, e) =>
                    {
                        // Marking the event handled stops the mouse-up from bubbling on to parent
                        // elements.
                        e.Handled = true;
                        // For the folded row, rowApps is the list of hidden apps while the label
                        // passed is the 'other' text.
                        onCellClick(rowApps, category, row);
                    };
                }
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, c + 1);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    private static UIElement Timeline(IReadOnlyList<HistoryEvent> events)
    {
        // The window runs from start to today by local calendar date, and events are compared by
        // LocalTime.Date, so anything outside it is skipped.
        var today = DateTime.Now.Date;
        var start = today.AddDays(-(Days - 1));
        var sevs = new[] { Severity.Low, Severity.Medium, Severity.High, Severity.Critical };
        var bins = new int[Days, sevs.Length];
        foreach (var e in events)
        {
            var d = e.LocalTime.Date;
            if (d < start || d > today) continue;
            // The first index is days since start, so an event three days before today lands in
            // bin 13 − 3 = 10; the second index follows the order of sevs.
            bins[(d - start).Days, Array.IndexOf(sevs, SeverityExt.Parse(e.Severity))]++;
        }
        // Starting at 1 keeps the height division below from dividing by zero when no event falls
        // in the window.
        var max = 1;
        for (var i = 0; i < Days; i++)
        {
            var day = 0;
            for (var j = 0; j < sevs.Length; j++) day += bins[i, j];
            max = Math.Max(max, day);
        }

        var wrap = new StackPanel();
        var legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Low at the bottom of every hand-built stack, so the legend matches the stack.
        foreach (var s in sevs.AsEnumerable().Reverse())
        {
            legend.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = Theme.Freeze(Theme.SeverityColor(s)),
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            legend.Children.Add(new TextBlock
            {
                Text = RulesI18n.Severity(s, null),
                Foreground = Theme.MutedBrush,
                FontSize = 11,
                Margin = new Thickness(0, 0, 14, 0)
            });
        }
        // Shows the busiest day's total, which is the value every bar height is scaled against.
        legend.Children.Add(new TextBlock { Text = $"max/day = {max}", Foreground = Theme.MutedBrush, FontSize = 11 });
        wrap.Children.Add(legend);

        var grid = new Grid();
        for (var i = 0; i < Days; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 34 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BarAreaHeight) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < Days; i++)
        {
            var dayTotal = 0;
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4, 0, 4, 0) };
            // Walking from the last severity to the first adds Critical first, which puts it at
            // the top of the top-down StackPanel. dayTotal also sums empty severities, at zero.
            for (var s = sevs.Length - 1; s >= 0; s--)
            {
                var c = bins[i, s];
                dayTotal += c;
                if (c == 0) continue;
                // Each segment is BarAreaHeight × count / max and at least 2 px tall; with max 8,
                // a count of 2 gives 160 × 2 / 8 = 40 px.
                stack.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Height = Math.Max(2, BarAreaHeight * c / max),
                    Fill = Theme.Freeze(Theme.SeverityColor(sevs[s])),
                    ToolTip = $"{start.AddDays(i):yyyy-MM-dd} · {RulesI18n.Severity(sevs[s], null)}: {c}"
                });
            }
            // The baseline and the stack share one cell and both align to the bottom, so bars grow
            // upward from the line.
            var track = new Grid();
            track.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Fill = Theme.BorderBrush,
                VerticalAlignment = VerticalAlignment.Bottom
            });
            track.Children.Add(stack);
            Grid.SetRow(track, 1);
            Grid.SetColumn(track, i);
            grid.Children.Add(track);

            // Row 0 above each bar shows the day's total; days with no events get blank text.
            var count = new TextBlock
            {
                Text = dayTotal > 0 ? dayTotal.ToString(System.Globalization.CultureInfo.CurrentCulture) : "",
                Foreground = Theme.TextBrush,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            Grid.SetRow(count, 0);
            Grid.SetColumn(count, i);
            grid.Children.Add(count);

            var day = start.AddDays(i);
            var date = new TextBlock
            {
                Text = day.ToString("MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Foreground = day == today ? Theme.TextBrush : Theme.MutedBrush,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(date, 2);
            Grid.SetColumn(date, i);
            grid.Children.Add(date);
        }
        wrap.Children.Add(grid);
        return wrap;
    }
}
