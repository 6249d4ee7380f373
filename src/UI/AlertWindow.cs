/*
 * Builds a frameless, always-on-top dialog that lists the findings in a detection result and turns
 * the user's choice into an AlertResult that the caller reads after the window closes. The
 * constructor lays out the header, the risk line, the findings grouped by category, the button row
 * and the pause link. Which buttons and menus appear depends on forceRedaction and labelMode.
 * Every exit goes through Close(AlertResult), which records Result and sets DialogResult, so the
 * window must be shown with ShowDialog. The snooze picks, the pause mode and security flag, and
 * the scrubbed override reason are left in public properties for the caller to read afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// Floating, frameless warning shown when outbound content has been auto-masked.
public sealed class AlertWindow : Window
{
    /// <summary>
    /// Set only by Close(AlertResult); it stays at the enum's default value until the user takes
    /// one of the actions.
    /// </summary>
    public AlertResult Result { get; private set; }
    /// The caller scrubs the user's reason (smart redaction) so a typed secret can't leak via the audit log.
    public bool RequireReason { get; set; }
    /// <summary>
    /// Applied to the reason after its whitespace has been collapsed and before it is cut to 200
    /// characters, so its output can never make the stored reason longer than 200.
    /// </summary>
    public System.Func<string, string>? ReasonScrubber { get; set; }
    /// <summary>
    /// Stays null unless the reason flow in the Send anyway handler completes; the plain Send
    /// anyway paths close without setting it.
    /// </summary>
    public string? OverrideReason { get; private set; }
    /// Per-site pause targets. When non-empty the "Pause this site" link appears below the buttons.
    public System.Collections.Generic.IReadOnlyList<string> PauseModes
    {
        get => _pauseModes;
        // A null value is stored as an empty array. The link only exists after construction, and
        // then only in normal mode. An object initializer runs after the constructor, so setting
        // this property there is what makes the link, which starts collapsed, visible.
        set { _pauseModes = value ?? System.Array.Empty<string>(); if (_pauseLink is not null) _pauseLink.Visibility = _pauseModes.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
    }
    /// The mode the user chose to pause with when Result == Paused.
    public string PauseMode { get; private set; }
    /// <summary>
    /// Copies the checked state of the security item at the moment a pause mode is clicked, not
    /// when the item is toggled.
    /// </summary>
    public bool PauseSecurity { get; private set; }
    private FrameworkElement? _pauseLink;

    /// <summary>
    /// Rebuilt on each click of the pause link, so it always reflects the current _pauseModes. The
    /// first item is a disabled header naming the app.
    /// </summary>
    private ContextMenu PauseMenu(string appName)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Loc.T("sitePause.menu", string.IsNullOrEmpty(appName) ? "this app" : appName), IsEnabled = false });
        // StaysOpenOnClick lets the user tick this box without closing the menu. It is created
        // before the loop because each mode's click handler reads its state.
        var sec = new MenuItem { Header = Loc.T("sitePause.security"), IsCheckable = true, StaysOpenOnClick = true };
        foreach (var mode in _pauseModes)
        {
            var item = new MenuItem { Header = Loc.T("sitePause.mode." + mode) };
            // Each lambda captures its own mode from the foreach variable. Choosing a mode ends
            // the dialog with Paused.
            item.Click += (_, _) => { PauseMode = mode; PauseSecurity = sec.IsChecked; Close(AlertResult.Paused); };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(sec);
        return menu;
    }

    /// <summary>
    /// Gives the finding's detector five durations, headed by a disabled title item that names the
    /// finding and the app.
    /// </summary>
    private ContextMenu SnoozeMenu(Finding f, string appName)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Loc.T("snooze.title", RulesI18n.Name(f), string.IsNullOrEmpty(appName) ? "this app" : appName), IsEnabled = false });
        // Durations are in minutes: 60 = 1 h, 1440 = 24 × 60, 10080 = 7 × 1440. -1 stands for
        // forever.
        foreach (var (key, minutes) in new[] { ("snooze.15m", 15), ("snooze.1h", 60), ("snooze.1d", 1440), ("snooze.1w", 10080), ("snooze.forever", -1) })
        {
            var item = new MenuItem { Header = Loc.T(key) };
            // A pick appends one (detector, minutes) pair and closes the dialog, so one use of the
            // menu leaves exactly one entry.
            item.Click += (_, _) => { Snoozes.Add((f.DetectorId, minutes)); Close(AlertResult.Snoozed); };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// minutes per pick ("Snooze this" context menu on a chip): 15m / 1h / 1d / 1w / forever (-1). A snooze
    /// covers only the catching detector.
    public List<(string Detector, int Minutes)> Snoozes { get; } = new();
    /// <summary>
    /// Field initializers run before the constructor body, so the constructor sees this empty array
    /// and builds the pause link collapsed.
    /// </summary>
    private IReadOnlyList<string> _pauseModes = System.Array.Empty<string>();

    /// <summary>
    /// labelMode turns the dialog into a file-label warning. forceRedaction hides every way to send
    /// unmasked, and alwaysMaskByUser only chooses which forced note is shown.
    /// </summary>
    public AlertWindow(DetectionResult detection, RuleSet rules, string appName, bool forceRedaction, string windowTitle = "", AdminPolicy? policy = null, bool labelMode = false,
        bool offerMaskEdit = false, bool alwaysMaskByUser = false)
    {
        Title = "BravoVel";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF accepts AllowsTransparency only together with WindowStyle.None. The transparent
        // background lets the rounded card and its shadow show through.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The card has a fixed width of 500, so sizing to content mainly lets the height follow
        // the number of findings, up to the scroller's cap.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = Theme.UiFont;
        FontSize = 14;
        UseLayoutRounding = true;
        Theme.AddStyles(Resources);
        AutomationProperties.SetName(this, Loc.T(labelMode ? "label.alertTitle" : "alert.title"));

        var root = new Border
        {
            Background = Theme.BgBrush,
            BorderBrush = Theme.HighContrast ? Theme.TextBrush : Theme.ControlStrokeBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24, 22, 24, 20),
            Width = 500,
            Margin = new Thickness(18), // room for the shadow
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = Theme.IsDark ? 0.55 : 0.22, Color = Colors.Black }
        };
        var stack = new StackPanel();
        root.Child = stack;

        // Title row: icon tile + title + subtitle
        var head = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The tile's colour follows the highest severity across all findings.
        var tile = Ui.IconTile("\uEA18", Theme.SeverityColor(detection.MaxSeverity), 44);
        tile.Margin = new Thickness(0, 0, 14, 0);
        tile.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(tile);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var aTitle = new TextBlock { Text = Loc.T(labelMode ? "label.alertTitle" : "alert.title"), Foreground = Theme.TextBrush, FontFamily = Theme.DisplayFont, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetHeadingLevel(aTitle, AutomationHeadingLevel.Level1);
        titles.Children.Add(aTitle);
        titles.Children.Add(new TextBlock
        {
            Text = Loc.T("alert.subtitle", string.IsNullOrEmpty(appName) ? "this app" : appName),
            Foreground = Theme.MutedBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);
        stack.Children.Add(head);

        // Risk line
        var risk = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        risk.Children.Add(new TextBlock { Text = Loc.T("alert.risk") + ": ", Foreground = Theme.MutedBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
        risk.Children.Add(Chip(RulesI18n.Severity(detection.MaxSeverity), Theme.SeverityColor(detection.MaxSeverity)));
        // The count is every finding, not the number of category groups shown below it.
        risk.Children.Add(new TextBlock { Text = "  " + Loc.T("alert.items", detection.Findings.Count), Foreground = Theme.MutedBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        stack.Children.Add(risk);

        // Findings list (scrollable)
        var list = new StackPanel();
        var scroller = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 340, Focusable = false };
        // Groups are ordered by the highest severity inside each group, so a category holding one
        // critical finding comes before one holding many low ones.
        foreach (var group in detection.ByCategory().OrderByDescending(g => g.Max(f => f.Severity)))
        {
            // When the category has no definition in the rule set, def is null: a null label is
            // passed to Loc.Category and the dot falls back to the muted colour.
            var label = Loc.Category(group.Key, rules.Categories.TryGetValue(group.Key, out var def) ? def.Label : null);
            var color = def is not null ? Theme.Hex(def.Color) : Theme.Muted;
            var box = new StackPanel();
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            header.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Theme.Freeze(color), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(new TextBlock { Text = label, Foreground = Theme.TextBrush, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            box.Children.Add(header);

            // Within a group, findings are also ordered from most to least severe.
            foreach (var f in group.OrderByDescending(x => x.Severity))
            {
                // A finding row: chevron + severity chip + title + masked preview. Clicking it expands the
                // finding's detail in place — it doesn't snooze. Snoozing is the explicit "Snooze this" item
                // on its context menu, so a curious click can't accidentally silence a detection.
                var row = new DockPanel { Margin = new Thickness(18, 2, 0, 2), LastChildFill = true };
                var chevron = new TextBlock { Text = "▸", Foreground = Theme.MutedBrush, FontSize = 12, Width = 12, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(chevron, Dock.Left);
                row.Children.Add(chevron);
                var sevChip = Chip(RulesI18n.Severity(f.Severity), Theme.SeverityColor(f.Severity));
                sevChip.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(sevChip, Dock.Left);
                row.Children.Add(sevChip);
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
                text.Inlines.Add(new Run(RulesI18n.Name(f)) { Foreground = Theme.TextBrush });
                text.Inlines.Add(new Run("  "));
                text.Inlines.Add(new Run(f.MaskedPreview) { Foreground = Theme.MutedBrush, FontFamily = Theme.MonoFont, FontSize = 12 });
                row.Children.Add(text);

                // The detail under this row. It starts collapsed — clicking the row expands it — so the
                // panel stays compact until someone asks for more.
                var inlineDetail = FindingDetail(f, rules, appName, windowTitle, policy);
                inlineDetail.Visibility = Visibility.Collapsed;

                // Clickable row: a transparent background so the whole row takes clicks, plus a hover tint
                // + hover text + a chevron that flips.
                var clickable = new Border
                {
                    Child = row, Background = Brushes.Transparent, CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                    ToolTip = Loc.T(forceRedaction || labelMode ? "alert.findingHint" : "alert.findingHintSnooze")
                };
                clickable.MouseEnter += delegate { clickable.Background = Theme.HoverBrush; };
                clickable.MouseLeave += delegate { clickable.Background = Brushes.Transparent; };
                // "Snooze this" context menu — only when redaction isn't forced and not in label mode.
                if (!forceRedaction && !labelMode)
                    clickable.ContextMenu = SnoozeMenu(f, appName);
                // Screen readers get the name, severity and masked preview as one string, because
                // the row is a composite of several elements.
                AutomationProperties.SetName(clickable, RulesI18n.Name(f) + ", " + RulesI18n.Severity(f.Severity) + ", " + f.MaskedPreview);
                AutomationProperties.SetHelpText(clickable, Loc.T(forceRedaction || labelMode ? "alert.findingHint" : "alert.findingHintSnooze"));
                Ui.Activatable(clickable, () =>
                {
                    // The state is read from the detail's current visibility, so repeated
                    // activation alternates between open and closed, with the chevron following.
                    var opening = inlineDetail.Visibility != Visibility.Visible;
                    inlineDetail.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
                    chevron.Text = opening ? "▾" : "▸";
                });
                box.Children.Add(clickable);
                box.Children.Add(inlineDetail);
            }
            list.Children.Add(Theme.Card(box));
        }
        stack.Children.Add(scroller);

        // Label mode takes precedence over forced redaction for the footnote. A forced user
        // setting is shown in muted text, while admin-managed forcing is shown in amber.
        if (labelMode)
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("label.note"), Foreground = Theme.MutedBrush, FontSize = 12,
                Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap
            });
        else if (forceRedaction)
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T(alwaysMaskByUser ? "alert.alwaysMaskOn" : "alert.managed"),
                Foreground = alwaysMaskByUser ? Theme.MutedBrush : Theme.AmberBrush, FontSize = 12, Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

        // Buttons
        var buttons = new JustifiedWrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        var mask = Theme.MakeButton(Loc.T(labelMode ? "label.removeFile" : "alert.maskSend"), primary: true);
        // In label mode the primary action removes the labelled files instead of masking.
        mask.Click += (_, _) => Close(labelMode ? AlertResult.RemoveFile : AlertResult.Mask);
        var edit = Theme.MakeButton(Loc.T(labelMode ? "label.cancel" : "alert.edit"));
        edit.Click += (_, _) => Close(AlertResult.Edit);
        // In label mode the Send anyway button closes straight away, with no reason prompt and no
        // Not sensitive button.
        if (labelMode && !forceRedaction)
        {
            var sendAnyway = Theme.MakeButton(Loc.T("alert.sendAnyway"), danger: true);
            sendAnyway.Click += (_, _) => Close(AlertResult.SendAnyway);
            buttons.Children.Add(sendAnyway);
        }
        else if (!forceRedaction)
        {
            var sendAnyway = Theme.MakeButton(Loc.T("alert.sendAnyway"), danger: true);
            TextBox? reasonBox = null;
            TextBlock? reasonHint = null;
            // RequireReason is read on each click, so the caller may set it after construction.
            // With a reason required, the first click only inserts the prompt and returns; a later
            // click submits it.
            sendAnyway.Click += (_, _) =>
            {
                if (!RequireReason) { Close(AlertResult.SendAnyway); return; }
                if (reasonBox is null)
                {
                    reasonHint = new TextBlock { Text = Loc.T("alert.reasonLabel"), Foreground = Theme.MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) };
                    reasonBox = new TextBox { MaxLength = 200 };
                    reasonBox.AcceptsReturn = false;
                    AutomationProperties.SetName(reasonBox, Loc.T("alert.reasonLabel"));
                    // The hint and box are inserted just above the button row. reasonBox being
                    // non-null marks that this step has already run.
                    var at = stack.Children.IndexOf(buttons);
                    stack.Children.Insert(at, reasonHint); stack.Children.Insert(at + 1, reasonBox);
                    reasonBox.Focus();
                    return;
                }
                // Runs of whitespace become one space before trimming. For example, "  need\tit
                // \n" becomes "need it", and input made only of spaces becomes empty and is
                // rejected.
                var reason = Regex.Replace(reasonBox.Text ?? "", @"\s+", " ").Trim();
                if (reason.Length == 0) { reasonHint!.Text = Loc.T("alert.reasonNeeded"); reasonHint.Foreground = Theme.DangerTextBrush; reasonBox.Focus(); return; }
                if (ReasonScrubber is not null) reason = ReasonScrubber(reason);
                // MaxLength only limits typing, and the scrubber may lengthen the text. If it
                // returns 230 characters, only the first 200 are kept.
                OverrideReason = reason.Length <= 200 ? reason : reason[..200];
                Close(AlertResult.SendAnyway);
            };
            var notSensitive = Theme.MakeButton(Loc.T("alert.notSensitive"));
            notSensitive.ToolTip = Loc.T("alert.notSensitiveHint");
            notSensitive.Click += (_, _) => Close(AlertResult.NotSensitive);
            buttons.Children.Add(sendAnyway);
            buttons.Children.Add(notSensitive);
        }
        // Buttons are appended in this order — send/not-sensitive, edit, mask-and-edit, mask — so
        // the primary mask action always comes last.
        buttons.Children.Add(edit);
        if (offerMaskEdit && !labelMode)
        {
            var maskEdit = Theme.MakeButton(Loc.T("alert.maskEdit"));
            maskEdit.ToolTip = Loc.T("alert.maskEditHint");
            maskEdit.Click += (_, _) => Close(AlertResult.MaskEdit);
            buttons.Children.Add(maskEdit);
        }
        buttons.Children.Add(mask);
        // The buttons carry no margin of their own; the panel spaces them across the card.
        foreach (var b in buttons.Children.OfType<Button>()) b.Margin = new Thickness(0);
        stack.Children.Add(buttons);

        // The pause link exists only in normal mode. In forced or label mode _pauseLink stays
        // null, and the PauseModes setter has nothing to show.
        if (!forceRedaction && !labelMode)
        {
            // "Pause this site" link — shown only when there are pause modes to offer.
            Button? pauseLink = null;
            pauseLink = Ui.LinkButton(Loc.T("sitePause.alertLink", string.IsNullOrEmpty(appName) ? "this app" : appName),
                () => { var menu = PauseMenu(appName); menu.PlacementTarget = pauseLink; menu.IsOpen = true; });
            pauseLink.Foreground = Theme.MutedBrush;
            pauseLink.FontSize = 12.5;
            pauseLink.Margin = new Thickness(-4, 12, 0, 0);
            pauseLink.Visibility = _pauseModes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _pauseLink = pauseLink;
            stack.Children.Add(pauseLink);
        }

        Content = root;
        Loaded += (_, _) => Ui.Enter(root);                                // subtle open animation
        // The primary mask button gets focus when the window loads, before any other control.
        Loaded += (_, _) => { mask.Focus(); };
        // Escape gives the same result as the Edit/Cancel button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(AlertResult.Edit); };
    }

    /// One finding's detail, expanded under its row: what the detector catches, the masked match,
    /// "why this matters" + "what to do", and a "Full details" link that opens the event-detail popup.
    private FrameworkElement FindingDetail(Finding f, RuleSet rules, string appName, string windowTitle, AdminPolicy? policy)
    {
        // The explanation is looked up by a key built from the detector id and category. It
        // supplies the "why this matters" and "what to do" texts below.
        var ex = Explanations.For(Explanations.KeyForDetector(f.DetectorId, f.Category));
        var stack = new StackPanel();
        Brush accent = Theme.AccentBrush;
        // An unset mono flag uses the window's FontFamily, which the constructor sets to the UI
        // font before any detail is built.
        TextBlock line(string text, Brush fg, double size = 11.5, bool mono = false) => new()
        {
            Text = text, Foreground = fg, FontSize = size, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 3), FontFamily = mono ? Theme.MonoFont : FontFamily
        };

        // What this detector class catches (concrete examples in the active language) — gives the user a
        // concrete mental model for the alert.
        stack.Children.Add(line(Explanations.DescribeDetector(f.DetectorId, rules), Theme.MutedBrush, 11));

        var matchHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
        matchHeader.Children.Add(Chip(RulesI18n.Severity(f.Severity), Theme.SeverityColor(f.Severity)));
        matchHeader.Children.Add(new TextBlock
        {
            Text = "  " + f.MaskedPreview, Foreground = Theme.DangerTextBrush, FontFamily = Theme.MonoFont,
            FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(matchHeader);
        stack.Children.Add(line(Loc.T("alert.whyMatters").ToUpperInvariant(), accent, 10));
        stack.Children.Add(line(ex.WhatItMeans, Theme.TextBrush));
        stack.Children.Add(line(Loc.T("alert.whatToDo").ToUpperInvariant(), accent, 10));
        stack.Children.Add(line(ex.WhatToDo, Theme.TextBrush));

        var fullDetails = new TextBlock
        {
            Text = Loc.T("alert.fullDetails"), Foreground = accent, FontSize = 11.5, Cursor = Cursors.Hand,
            TextDecorations = TextDecorations.Underline, Margin = new Thickness(0, 2, 0, 0)
        };
        fullDetails.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it from bubbling further up to ancestor elements.
            // The popup is given this window along with the finding's event detail.
            e.Handled = true;
            EventDetailWindow.Open(EventDetail.FromFinding(f, rules, appName, windowTitle, policy), this, true);
        };
        stack.Children.Add(fullDetails);

        return new Border
        {
            Background = Theme.SurfaceBrush, BorderBrush = Theme.BorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(30, 2, 0, 6), Child = stack
        };
    }

    /// <summary>
    /// Result is recorded before DialogResult is set; with the window shown modally, setting
    /// DialogResult also closes it. Outside ShowDialog, WPF throws when DialogResult is set.
    /// </summary>
    private void Close(AlertResult r)
    {
        Result = r;
        DialogResult = true;
        Close();
    }

    private static Border Chip(string text, Color color) => Theme.Chip(text, color);
}
