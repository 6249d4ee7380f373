/*
 * Runs self-checks of the Outlook add-in logic in OutlookAddin and reports each result through the
 * caller's check callback as a name, a pass flag and a detail. It first gives Verify hand-built
 * manifests, then the manifest found under site/office. It then drives install, status and removal
 * against a per-run key under HKCU and a temp folder, using a fake fetch delegate in place of the
 * network. The served manifest and checksum are locals that the fake fetch reads when called, so
 * changing them between InstallAsync calls changes what the next install downloads.
 */
using Microsoft.Win32;
using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Checks for the Outlook add-in: the manifest must be checksum-checked, pinned to our own add-in id and our host, and installed
/// under HKCU only — and the Office *developer* key must never be touched while checking (the app's real one included).
/// </summary>
public static class SelfTestOutlook
{
    /// <summary>
    /// Builds a valid manifest from a fixed template; each optional argument changes just one field
    /// (id, source URL or xsi:type), so a rejection can be tied to that field.
    /// </summary>
    private static string Manifest(string id = OutlookAddin.AddinId, string url = "https://www.bravovel.example/office/taskpane.html",
                                   string type = "MailApp")
        => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
         + "<OfficeApp xmlns=\"http://schemas.microsoft.com/office/appforoffice/1.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"" + type + "\">\n"
         + "  <Id>" + id + "</Id><Version>1.0.0.0</Version><ProviderName>ObroTia</ProviderName><DefaultLocale>en-US</DefaultLocale>\n"
         + "  <DisplayName DefaultValue=\"BravoVel\"/><SupportUrl DefaultValue=\"https://github.com/seldebex/bravovel-releases/issues\"/>\n"
         + "  <AppDomains><AppDomain>https://www.bravovel.example</AppDomain></AppDomains>\n"
         + "  <FormSettings><Form xsi:type=\"ItemEdit\"><DesktopSettings><SourceLocation DefaultValue=\"" + url + "\"/></DesktopSettings></Form></FormSettings>\n"
         + "</OfficeApp>\n";

    public static void Run(Action<string, bool, string> check)
    {
        const string devKeySeg = "WEF\\Developer";

        // ---- the pure manifest rules, against representative manifests -----------------------------------------------------
        string good = Manifest();
        // Verify returns null for success and a reason string otherwise; this hash of the good
        // manifest must produce null.
        string goodSha = OutlookAddin.Sha256(good);
        // Verify is called a second time so a failure can carry its reason as the detail.
        check("Outlook add-in: good manifest verifies", OutlookAddin.Verify(good, goodSha) == null, OutlookAddin.Verify(good, goodSha) ?? "");
        check("Outlook add-in: SHA-256 mismatch rejected", OutlookAddin.Verify(good, new string('0', 64)) != null, "");
        check("Outlook add-in: other add-in id rejected", OutlookAddin.Verify(Manifest(id: "00000000-0000-0000-0000-000000000000"), null) is not null, "");
        check("Outlook add-in: URL on another host rejected", OutlookAddin.Verify(Manifest(url: "https://evil.example/taskpane.html"), null) != null, "");
        // The host starts with the real host name but ends in another domain, so a prefix or
        // substring test on the host would wrongly accept it.
        check("Outlook add-in: look-alike host rejected", OutlookAddin.Verify(Manifest(url: "https://www.bravovel.example.evil.example/office/x.html"), null) != null, "");
        check("Outlook add-in: http (not https) rejected", OutlookAddin.Verify(Manifest(url: "http://www.bravovel.example/office/taskpane.html"), null) != null, "");
        check("Outlook add-in: non-mail add-in rejected", OutlookAddin.Verify(Manifest(type: "TaskPaneApp"), null) != null, "");
        // Drops the XML declaration, keeps the good body from "<OfficeApp" onward and puts a
        // DOCTYPE with an external entity in front of it.
        check("Outlook add-in: DTD (XXE) rejected", OutlookAddin.Verify(
            "<!DOCTYPE x [<!ENTITY e SYSTEM \"file:///c:/windows/win.ini\">]>" + good[good.IndexOf("<OfficeApp", StringComparison.Ordinal)..], null) != null, "");

        // the manifest actually in site/office/ — the one that will be served and bundled — must pass those same rules
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
        {
            // Walks up from the base directory and stops at the first folder that has both
            // site/office/manifest.xml and its .sha256 file; if none is found, no check is
            // reported.
            var siteManifest = Path.Combine(d.FullName, "site", "office", "manifest.xml");
            if (File.Exists(siteManifest) && File.Exists(siteManifest + ".sha256"))
            {
                // CRLF is turned into LF before hashing, so the text is hashed with the same line
                // endings the template uses.
                var xml = File.ReadAllText(siteManifest).Replace("\r\n", "\n");
                // The .sha256 file follows the "hash  filename" layout, and only the first
                // space-separated token is kept.
                var sha = File.ReadAllText(siteManifest + ".sha256").Trim().Split(' ')[0];
                var why = OutlookAddin.Verify(xml, sha);
                check("Outlook add-in: site/office/manifest.xml passes the app's checks", why is null, why ?? "");
                break;
            }
        }

        // ---- register / unregister against a throwaway key + temp folder --------------------------------------------------
        var testKey = "Software\\BravoVel-SelfTest\\" + Guid.NewGuid().ToString("N");
        // The test path ends in the same WEF\Developer segment as Office's key but sits under a
        // new GUID key that the finally block deletes.
        var testDevKey = testKey + "\\" + devKeySeg;
        var temp = Path.Combine(Path.GetTempPath(), "vg-selftest-outlook-" + Guid.NewGuid().ToString("N"));
        // Snapshot of the real key, compared after cleanup at the very end.
        var realBefore = ReadReal();
        var fetches = 0;
        var served = good;
        // The checksum text includes two spaces and a filename, so install has to pull the hash
        // out of that format itself.
        var servedSha = goodSha + "  manifest.xml\n";
        // Counts calls and answers any URL ending in ".sha256" with the checksum text and any
        // other URL with the manifest, reading both captured variables at call time.
        Task<string> fetch(string url, CancellationToken ct) { fetches++; return Task.FromResult(url.EndsWith(".sha256", StringComparison.Ordinal) ? servedSha : served); }

        var oa = new OutlookAddin
        {
            RegistryPath = testDevKey,
            Dir = Path.Combine(temp, "office"),
            WefCacheDir = Path.Combine(temp, "Wef"),   // empty: Outlook's cache is disjoint (not Dir), so it must not panic
            Fetch = fetch,
        };

        try
        {
            // Guards against the test deleting or writing the real developer key through a wrong
            // RegistryPath.
            check("Outlook add-in: self-test never uses the real Office key", !string.Equals(oa.RegistryPath, "Software\\Microsoft\\Office\\16.0\\WEF\\Developer", StringComparison.OrdinalIgnoreCase), "");
            check("Outlook add-in: status before install = not registered", oa.GetStatus() is { Registered: false, SeenByOutlook: false }, "");

            // the user blocked downloads → nothing is fetched, nothing is written
            var blocked = oa.InstallAsync("selftest", enforcedOffline: true).GetAwaiter().GetResult();
            // fetches == 0 shows that offline mode stops the install before any download, not just
            // before writing.
            check("Outlook add-in: enforced Offline mode → no download, no registration", !blocked.Ok && fetches == 0 && !Exists(testDevKey), blocked.Message);

            // a manifest that fails its checks is never written
            served = Manifest(url: "https://evil.example/x.html"); servedSha = OutlookAddin.Sha256(served);
            // The tampered manifest comes with its own matching hash, so only the host rule can
            // reject it.
            var bad = oa.InstallAsync("selftest", enforcedOffline: false).GetAwaiter().GetResult();
            check("Outlook add-in: tampered manifest → nothing written", !bad.Ok && !Exists(testDevKey) && !File.Exists(oa.ManifestPath), bad.Message);

            // Restores the good manifest and checksum for the later installs.
            served = good; servedSha = goodSha + "  manifest.xml\n";
            var ok = oa.InstallAsync("selftest", enforcedOffline: false).GetAwaiter().GetResult();
            using (var k = Registry.CurrentUser.OpenSubKey(testDevKey))
            {
                var v = k?.GetValue(OutlookAddin.AddinId) as string;
                // The value named by the add-in id must be the local manifest path, and the file
                // must hold exactly the served text.
                check("Outlook add-in: install writes one value (id → local manifest path)", ok.Ok && v == oa.ManifestPath && File.ReadAllText(oa.ManifestPath) == good, ok.Message + " | " + v);
            }
            using (var k = Registry.CurrentUser.OpenSubKey(testDevKey))
                check("Outlook add-in: nothing else written to the key", k is not null && k.ValueCount == 1 && k.SubKeyCount == 0, "");

            var st = oa.GetStatus();
            check("Outlook add-in: status registered, manifest OK, not yet loaded", st is { Registered: true, ManifestOk: true, SeenByOutlook: false }, st.Summary);

            // Outlook caches it under the user's own id after loading it — so the list shows it as installed in Outlook
            var wef = new[] { temp, "Wef", "{ABC}", "abc", "Manifests" };
            // Path.Combine over the array creates temp\Wef\{ABC}\abc\Manifests, a nested folder
            // under WefCacheDir that GetStatus must search.
            Directory.CreateDirectory(Path.Combine(wef));
            // The cached file, named x_1.0, holds only an Id element with our id, which GetStatus
            // must recognise.
            File.WriteAllText(Path.Combine(wef.Concat(new[] { "x_1.0" }).ToArray()), "<OfficeApp><Id>" + OutlookAddin.AddinId + "</Id></OfficeApp>");
            check("Outlook add-in: detects that Outlook loaded it", oa.GetStatus().SeenByOutlook, "");

            // reinstalling is idempotent
            var again = oa.InstallAsync("selftest", enforcedOffline: false).GetAwaiter().GetResult();
            // A second install over an existing registration must still succeed and leave it
            // registered.
            check("Outlook add-in: install is idempotent", again.Ok && oa.GetStatus().Registered, "");

            // unregister removes only ours, then the key (which we created) and our files
            var removed = oa.Remove("selftest");
            // Dir itself must be gone, not only the manifest file inside it.
            check("Outlook add-in: remove deletes the value, the key it created and its files", removed.Ok && !Exists(testDevKey) && !File.Exists(oa.ManifestPath) && !Directory.Exists(oa.Dir), removed.Message);
            // A second Remove, with nothing installed, must still report success.
            check("Outlook add-in: remove when not installed is fine", oa.Remove("selftest").Ok, "");

            // and it leaves other developer registrations alone
            using (var k = Registry.CurrentUser.CreateSubKey(testDevKey)) k.SetValue("other-addin", @"C:\dev\other.xml");
            // The key already holds a foreign value before install, so Remove must delete only our
            // value and keep the key.
            oa.InstallAsync("selftest", enforcedOffline: false).GetAwaiter().GetResult();
            oa.Remove("selftest");
            using (var k = Registry.CurrentUser.OpenSubKey(testDevKey))
                check("Outlook add-in: other developer registrations are left alone",
                      k is not null && (k.GetValue("other-addin") as string) == @"C:\dev\other.xml" && k.GetValue(OutlookAddin.AddinId) == null, "");
        }
        catch (Exception ex) { check("Outlook add-in: self-test ran", false, ex.Message); }
        finally
        {
            // Deletes the whole per-run tree; false means a missing key is not an error, and any
            // exception is swallowed so the other cleanup steps still run.
            try { Registry.CurrentUser.DeleteSubKeyTree(testKey, false); } catch { }
            // The shared parent key is deleted only when it is empty, so other runs' subkeys or
            // values stay.
            try { using var k = Registry.CurrentUser.OpenSubKey("Software\\BravoVel-SelfTest"); if (k is not null && k.SubKeyCount == 0 && k.ValueCount == 0) Registry.CurrentUser.DeleteSubKey("Software\\BravoVel-SelfTest", false); } catch { }
            // Recursive delete of the temp folder, including the fake Wef cache.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }

        // Runs after the finally block, so it also covers the cleanup steps.
        check("Outlook add-in: the real Office developer key is unchanged", ReadReal() == realBefore, "");
    }

    /// <summary>
    /// True if the key can be opened under HKCU; the handle is disposed at once.
    /// </summary>
    private static bool Exists(string path) { using var k = Registry.CurrentUser.OpenSubKey(path); return k is not null; }

    private static string? ReadReal()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\WEF\\Developer");
            return k is null ? "<none>" : string.Join("|", k.GetValueNames().OrderBy(x => x).Select(n => n + "=" + (k.GetValue(n)?.ToString() ?? "")));
        }
        catch { return null; }
    }
}
