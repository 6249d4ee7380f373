namespace BravoVel.Desktop.Core;

/// <summary>
/// The --selftest run: every self-test section against the bundled rules, one line per check and
/// a summary. Program points the settings at a throwaway folder first.
/// </summary>
public static class SelfTest
{
    /// <summary>Returns 0 only when every check passed.</summary>
    public static int Run()
    {
        int passed = 0, failed = 0;
        void Check(string name, bool ok, string detail)
        {
            if (ok) passed++;
            else failed++;
            Console.WriteLine(ok ? "PASS  " + name : "FAIL  " + name + "  " + detail);
        }

        Detector? det = null;
        // A section that throws counts as one failed check; the sections after it still run.
        void Section(string name, Action run)
        {
            try { run(); }
            catch (Exception ex) { Check(name, false, ex.ToString()); }
        }
        Section("rules load", () => det = Detector.LoadDefault());
        if (det is { } rules)
        {
            Section("AI detection", () => SelfTestAi.Run(rules, Check));
            Section("guided setup & settings", () => SelfTestUx.Run(rules, Check));
        }
        Section("family protection", () => SelfTestAge.Run(Check));
        Section("site pause", () => SelfTestPause.Run(Check));
        Section("settings sync", () => SelfTestSync.Run(Check));
        Section("enrollment", () => SelfTestEnroll.Run(Check));
        Section("Outlook add-in", () => SelfTestOutlook.Run(Check));

        Console.WriteLine();
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
