/*
 * Builds a static, read-only WPF window from an EventDetail. All layout happens once in the
 * constructor: a footer with the action buttons and a copy-status line is docked at the bottom,
 * and a scrolling stack holds the header, a two-column grid of facts, the masked preview, one card
 * per guidance entry and, when a hash exists, an evidence grid with a Copy button. Small static
 * helpers produce the styled TextBlocks that the constructor repeats. Open wraps construction and
 * decides ownership, placement, topmost state and whether the window is modal. After construction,
 * only the Copy handler changes anything, by rewriting the status text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// One diagnostic window for any history row — manual scan, real-time hit, or browser block — built
/// from a <see cref="EventDetail"/>. It carries what the toasts and the Summary page cannot: the
/// multi-threat picture (every kind and its count), the rule that produced it, what it means and what
/// to do about it, and the tamper-evident hash chain row. Strictly local; a static snapshot — nothing
/// live here, so there is nothing that could ever transmit on its own.
/// </summary>
public sealed class EventDetailWindow : Window
{
    /// <summary>
    /// Shared by the footer, which shows it, and the Copy handler, which writes to it. It starts
    /// empty, so the footer shows nothing until a copy is attempted.
    /// </summary>
    private readonly TextBlock _copyStatus = new()
    {
        Foreground = Theme.MutedBrush, FontSize = 11, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The constructor reads d.Heading, d.Actions, d.Categories, d.Detectors and d.Guidance without
    /// null checks, so d and those collections must all be non-null.
    /// </summary>
    public EventDetailWindow(EventDetail d)
    {
        Title = "BravoVel — " + d.Heading;
        Width = 600;
        SizeToContent = SizeToContent.Height;
        const double capWindowHeightPx = 400;
        // MaxHeight is the larger of 400 and the work-area height minus 40. A 1040 px work area
        // gives 1000, and a 300 px work area still gives 400. SizeToContent.Height grows the
        // window with its content up to this cap.
        MaxHeight = Math.Max(capWindowHeightPx, SystemParameters.WorkArea.Height - 40);
        Background = Theme.BgBrush;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.InitWindow(this);
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = true;

        var outer = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The footer is added to outer before the ScrollViewer. DockPanel's last child fills the
        // remaining space, so adding them in this order lets the scroll area take whatever height
        // the footer leaves.
        DockPanel.SetDock(footer, Dock.Bottom);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Each tuple supplies a label, a callback and a primary flag. The callback runs before
        // Close, so it finishes while the window is still open.
        foreach (var (label, onClick, primary) in d.Actions)
        {
            var b = Theme.MakeButton(label, false, primary);
            b.Click += (_, _) => { onClick(); Close(); }; // act, then close
            actions.Children.Add(b);
        }
        var close = Theme.MakeButton("Close", true, false);
        // IsDefault lets Enter trigger Close and IsCancel lets Escape trigger it. Because Close is
        // added last, it sits at the right end of the button row.
        close.IsDefault = true;
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Right);

        footer.Children.Add(actions);
        // _copyStatus is added after the right-docked actions, so as the footer's last child it
        // fills the space to their left.
        footer.Children.Add(_copyStatus);
        outer.Children.Add(footer);

        // Scrolls if the content ever outgrows the capped height.
        var flow = new StackPanel();
        outer.Children.Add(new ScrollViewer
        {
            Content = flow, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        // Header: severity chip + icon + heading.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var chip = Theme.Chip(RulesI18n.Severity(d.Severity), Theme.SeverityColor(d.Severity));
        DockPanel.SetDock(chip, Dock.Right);
        header.Children.Add(chip);
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new TextBlock
        {
            Text = "🛡", FontSize = 20, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.TextBrush
        });
        title.Children.Add(new TextBlock
        {
            Text = d.Heading, Foreground = Theme.TextBrush, FontSize = 18, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(title);
        flow.Children.Add(header);

        // Seq is a nullable long. For example, Seq 42 with Versions null gives "Event #42", while
        // Seq null with Versions set shows only Versions. The 30 px left margin indents the line
        // under the heading, past the icon.
        if (d.Seq is long seq)
            flow.Children.Add(Muted("Event #" + seq + (d.Versions != null ? " · " + d.Versions : ""),
                new Thickness(30, 0, 0, 8)));
        else if (d.Versions != null)
            flow.Children.Add(Muted(d.Versions, new Thickness(30, 0, 0, 8)));

        // One card of aligned key/value rows.
        var facts = new Grid();
        // A fixed 120 px label column, with the value column taking the remaining width.
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each call appends one auto-height row at index RowDefinitions.Count, so rows appear in
        // call order; the third call lands in row 2.
        void Row(string label, UIElement value)
        {
            int r = facts.RowDefinitions.Count;
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock
            {
                Text = label, Foreground = Theme.MutedBrush, FontSize = 12,
                Margin = new Thickness(0, 3, 8, 3)
            };
            Grid.SetRow(l, r);
            facts.Children.Add(l);
            // Any margin the value already had is replaced, so every row gets the same vertical
            // spacing.
            if (value is FrameworkElement fe) fe.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(value, r);
            Grid.SetColumn(value, 1);
            facts.Children.Add(value);
        }

        if (d.SourceLabel != null) Row("Source", Value(d.SourceLabel));
        if (d.Time is DateTime t) Row("Time", Value(t.ToString("yyyy-MM-dd HH:mm:ss")));
        // The label is "Site" only when SourceLabel exactly equals the localized browser source
        // string. A null or different SourceLabel gives "App / process".
        Row(d.SourceLabel == Loc.T("history.sourceBrowser") ? "Site" : "App / process",
            Value(string.IsNullOrEmpty(d.App) ? "—" : d.App));
        Row("Window title", Value(string.IsNullOrEmpty(d.WindowTitle) ? "—" : d.WindowTitle));
        Row("Action", Value(d.ActionTaken));
        var sevWrap = new StackPanel { Orientation = Orientation.Horizontal };
        sevWrap.Children.Add(Theme.Chip(RulesI18n.Severity(d.Severity), Theme.SeverityColor(d.Severity)));
        Row("Severity", sevWrap);

        var cats = new WrapPanel();
        // The first tuple element is ignored. A category with count 3 shows as a chip reading
        // "name × 3" in its own colour, and the chips wrap onto further lines.
        foreach (var (_, name, color, n) in d.Categories)
        {
            var c = Theme.Chip($"{name} × {n}", color);
            c.Margin = new Thickness(0, 0, 6, 2);
            cats.Children.Add(c);
        }
        // With no categories, a dash stands in so the row is not blank.
        if (d.Categories.Count == 0) cats.Children.Add(Value("—"));
        Row("Categories", cats);

        // Each detector takes its own line as "Name  (Id)", and an empty list shows a dash.
        Row("Detectors", Value(d.Detectors.Count == 0
            ? "—" : string.Join("\n", d.Detectors.Select(x => x.Name + "  (" + x.Id + ")"))));
        if (!string.IsNullOrEmpty(d.DetectorDescription)) Row("Rule", Value(d.DetectorDescription));
        Row("Policy in force", Value(d.Policy));
        flow.Children.Add(Theme.Card(facts));

        flow.Children.Add(SectionHeader(d.PreviewLabel));
        // A read-only TextBox is used instead of a TextBlock so the masked preview can be selected
        // and copied.
        flow.Children.Add(new Border
        {
            Background = Theme.SurfaceBrush, BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
            Child = new TextBox
            {
                Text = string.IsNullOrEmpty(d.MaskedPreview) ? "—" : d.MaskedPreview,
                IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Theme.DangerTextBrush,
                FontFamily = Theme.MonoFont, FontSize = 12, TextWrapping = TextWrapping.Wrap
            }
        });
        flow.Children.Add(Muted("Raw values are never stored or shown — only the masked form above.",
            new Thickness(2, 4, 0, 0)));

        // One card per guidance entry; with an empty list, no cards are added.
        foreach (var ex in d.Guidance)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = ex.Title, Foreground = Theme.TextBrush, FontWeight = FontWeights.SemiBold,
                FontSize = 14, Margin = new Thickness(0, 0, 0, 6)
            });
            card.Children.Add(Caption("What this means"));
            card.Children.Add(Para(ex.WhatItMeans));
            card.Children.Add(Caption("What to do"));
            card.Children.Add(Para(ex.WhatToDo));
            flow.Children.Add(Theme.Card(card));
        }

        // Evidence chain — the hash of this row and the one before it.
        if (!string.IsNullOrEmpty(d.Hash))
        {
            // This section appears only when Hash is non-empty. A null PrevHash is shown as empty
            // text.
            flow.Children.Add(SectionHeader("Evidence chain"));
            var chain = new Grid();
            chain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            chain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The third, auto-width column holds the Copy button, which spans both hash rows.
            chain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            chain.RowDefinitions.Add(new RowDefinition());
            chain.RowDefinitions.Add(new RowDefinition());
            AddHash(chain, 0, "Hash", d.Hash);
            AddHash(chain, 1, "Prev hash", d.PrevHash ?? "");
            var copy = Theme.MakeButton("Copy", false, false);
            copy.Padding = new Thickness(10, 4, 10, 4);
            copy.VerticalAlignment = VerticalAlignment.Center;
            copy.Click += (_, _) =>
            {
                try
                {
                    // A null Seq concatenates as nothing, giving "seq=" followed directly by the
                    // newline. Any exception thrown while setting the clipboard is caught and
                    // reported in the footer, so it never leaves the click handler.
                    Clipboard.SetText("seq=" + d.Seq + "\nhash=" + d.Hash + "\nprevHash=" + d.PrevHash);
                    _copyStatus.Text = "Hashes copied to clipboard.";
                }
                catch { _copyStatus.Text = "Could not access the clipboard."; }
            };
            Grid.SetColumn(copy, 2);
            Grid.SetRowSpan(copy, 2);
            chain.Children.Add(copy);
            flow.Children.Add(Theme.Card(chain));
            // The note is shown only when ChainNote is non-null, directly under the evidence card.
            if (d.ChainNote != null) flow.Children.Add(Muted(d.ChainNote, new Thickness(2, 4, 0, 0)));
        }

        Content = outer;
        // PreviewKeyDown sees Escape before the focused child does, so the window closes no matter
        // which control has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    /// <summary>
    /// Puts a label in column 0 and a wrapping, read-only monospace box in column 1 of row r. The
    /// caller must define row r beforehand.
    /// </summary>
    private static void AddHash(Grid chain, int r, string label, string value)
    {
        var l = new TextBlock
        {
            Text = label, Foreground = Theme.MutedBrush, FontSize = 12,
            Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(l, r);
        chain.Children.Add(l);
        var tb = new TextBox
        {
            Text = value, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = Theme.TextBrush,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 8, 2)
        };
        Grid.SetRow(tb, r);
        Grid.SetColumn(tb, 1);
        chain.Children.Add(tb);
    }

    /// <summary>
    /// A wrapping value cell used for the facts grid rows.
    /// </summary>
    private static TextBlock Value(string s) => new()
        { Text = s, Foreground = Theme.TextBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Secondary text with a caller-chosen margin, used for the event line, the preview note and
    /// the chain note.
    /// </summary>
    private static TextBlock Muted(string s, Thickness m) => new()
        { Text = s, Foreground = Theme.MutedBrush, FontSize = 11, Margin = m, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Upper-cases the text with the invariant culture, so the result does not depend on the user's
    /// locale.
    /// </summary>
    private static TextBlock Caption(string s) => new()
    {
        Text = s.ToUpperInvariant(), Foreground = Theme.AccentBrush, FontSize = 10,
        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 2)
    };
    /// <summary>
    /// Body text for the guidance cards, with a fixed line height.
    /// </summary>
    private static TextBlock Para(string s) => new()
        { Text = s, Foreground = Theme.TextBrush, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 18, Margin = new Thickness(0, 0, 0, 4) };
    /// <summary>
    /// A section title with extra top margin to separate it from the block above.
    /// </summary>
    private static TextBlock SectionHeader(string s) => new()
    {
        Text = s, Foreground = Theme.TextBrush, FontWeight = FontWeights.SemiBold, FontSize = 13,
        Margin = new Thickness(2, 12, 0, 4)
    };

    /// <summary>
    /// Opens the detail window for a row. When <paramref name="owner"/> is visible the window is owned
    /// by it, centred on it and takes over its topmost state; otherwise it opens standalone.
    /// </summary>
    public static void Open(EventDetail d, Window? owner = null, bool modal = false)
    {
        // The window is fully built before any placement is decided. Owner is set only for a
        // visible owner, because WPF rejects an owner window that has not yet been shown.
        var w = new EventDetailWindow(d);
        if (owner != null && owner.IsVisible)
        {
            // Follow the owner's topmost state so the detail window is not buried behind it.
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Topmost is copied once when the window opens; later changes to the owner's Topmost
            // are not followed.
            w.Topmost = owner.Topmost;
        }
        // ShowDialog blocks until the window closes. The non-modal path calls Show and then
        // Activate to bring the new window to the front.
        if (modal) w.ShowDialog(); else { w.Show(); w.Activate(); }
    }
}
