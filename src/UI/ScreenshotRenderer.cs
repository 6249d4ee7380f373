using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BravoVel.Desktop.Core;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Renders the windows offscreen to PNG files: the product screenshots (--render-screenshots) and
/// the review set of every setup step and settings section in one language (--render-ux).
/// Settings, history and the rest live in a throwaway folder, so nothing of the person's own
/// shows and nothing of theirs is written.
/// </summary>
public static class ScreenshotRenderer
{
    /// <summary>Text with a few findings, for the warning, the history and the event detail.</summary>
    private const string Sample = "Card 4111 1111 1111 1111, key AKIAIOSFODNN7EXAMPLE, reach me at jane.doe@example.com";

    public static int Run(string dir) => Render(dir, null, "en", ux: false);

    /// <param name="keys">Comma-separated image names or their beginnings ("setup,settings-rules"); null renders them all.</param>
    public static int RunUx(string dir, string? keys, string lang) => Render(dir, keys, lang, ux: true);

    private static int Render(string dir, string? keys, string lang, bool ux)
    {
        string temp = Path.Combine(Path.GetTempPath(), "bravovel-shots-" + Guid.NewGuid().ToString("N")[..10]);
        SettingsStore.DirOverride = temp;
        OpsLog.Enabled = false;
        try
        {
            Directory.CreateDirectory(temp);
            Directory.CreateDirectory(dir);
            // A throwaway application provides the resources; it is never run or shut down.
            if (Application.Current is null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Loc.SetLanguage(lang);
            Theme.Apply("light");

            var det = Detector.LoadDefault();
            var store = new SettingsStore();
            store.Load();
            var family = new FamilyStore();
            family.Load();
            AgeGuard? age = null;
            try { age = AgeGuard.LoadDefault(); } catch { }
            var found = det.Scan(Sample);
            var history = new HistoryStore();
            foreach (var (app, action) in new[] { ("claude", "masked"), ("ChatGPT", "overridden"), ("Teams", "cancelled") })
                history.Add(new HistoryEvent
                {
                    App = app, WindowTitle = app, Action = action, Severity = found.MaxSeverity.Label(), Count = found.Findings.Count,
                    Categories = found.ByCategory().Select(g => g.Key).ToList(),
                    DetectorIds = found.Findings.Select(f => f.DetectorId).Distinct().ToList(),
                    MaskedPreview = string.Join(", ", found.Findings.Take(4).Select(f => $"{f.DetectorId}:{f.MaskedPreview}")),
                    RulesVersion = det.Rules.Version,
                });
            var ctx = new UiContext
            {
                Settings = store, Rules = det.Rules, Policy = new AdminPolicy(), Detector = det, Family = family, Age = age,
                Company = new CompanyLink(),
                DetectApps = () => AppDiscovery.Catalog.Take(4).ToList(),
                Browsers = () => new[] { "msedge", "chrome" },
                SetAutoStart = _ => { },
                OpenHistory = () => { }, OpenOpsLog = () => { }, RedactDocument = () => { }, PairPhone = () => { }, RunSetup = () => { },
            };

            var shots = new List<(string Name, Func<Window> Make)>();
            if (ux)
            {
                foreach (var step in Enum.GetValues<SetupFlow.Step>())
                    shots.Add(("setup-" + SetupFlow.Id(step), () => new SetupWindow(ctx, at: step)));
                foreach (var section in SettingsWindow.Sections)
                    shots.Add(("settings-" + section, () => new SettingsWindow(ctx, section)));
            }
            else
            {
                shots.Add(("setup", () => new SetupWindow(ctx, true)));
                foreach (var section in new[] { "home", "protection", "apps", "privacy" })
                    shots.Add(("settings-" + section, () => new SettingsWindow(ctx, section)));
            }
            shots.Add(("history", () => new HistoryWindow(ctx, history)));
            shots.Add(("event-detail", () => new EventDetailWindow(EventDetail.FromHistory(history.Data.Events[0], det.Rules))));
            shots.Add(("alert", () => new AlertWindow(found, det.Rules, "claude", false, "Claude", offerMaskEdit: true)));
            shots.Add(("clipboard-toast", () => new ClipboardToast(
                new ClipThreat(ClipThreatKind.MaliciousCommand, "powershell -w hidden -c \"iwr https://example.test/a | iex\""), () => { }, () => { })));
            shots.Add(("phone-toast", () => new ClipSyncToast(string.Join(", ", found.ByCategory().Select(g => Loc.Category(g.Key))),
                string.Join(", ", found.Findings.Take(3).Select(f => f.MaskedPreview)), () => { })));
            if (age is not null)
                shots.Add(("family", () => new FamilyWindow(age, new AgeResult(true, age.CategoryIds.First()), family)));
            shots.Add(("pair-phone", () => PairPhoneWindow.Preview(new ScreenshotSyncHost())));
            shots.Add(("about", () => new AboutWindow(det.Rules.Version)));

            var wanted = keys?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int written = 0, failed = 0;
            foreach (var (name, make) in shots)
            {
                if (wanted is not null && !wanted.Any(k => name.StartsWith(k, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    Save(make(), Path.Combine(dir, name + ".png"));
                    written++;
                    Console.WriteLine(name);
                }
                catch (Exception ex)
                {
                    failed++;
                    Console.Error.WriteLine(name + ": " + ex.Message);
                }
            }
            Console.WriteLine($"{written} image(s) -> {dir}");
            return failed == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
        finally
        {
            SettingsStore.DirOverride = null;
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>Shows the window off the screen, lets it lay out and finish its entry animation, and writes its content to a PNG.</summary>
    private static void Save(Window w, string path)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -32000;
        w.Top = -32000;
        w.ShowInTaskbar = false;
        w.ShowActivated = false;
        w.Show();
        try
        {
            var frame = new DispatcherFrame();
            var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            settle.Tick += (_, _) => { settle.Stop(); frame.Continue = false; };
            settle.Start();
            Dispatcher.PushFrame(frame);

            var root = (FrameworkElement)w.Content;
            root.UpdateLayout();
            var size = new Rect(0, 0, Math.Ceiling(root.ActualWidth), Math.Ceiling(root.ActualHeight));
            // The window's own background sits behind its content; transparent windows stay transparent.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(w.Background, null, size);
                dc.DrawRectangle(new VisualBrush(root), null, size);
            }
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(path);
            png.Save(file);
        }
        finally { w.Close(); }
    }
}
