/*
 * Downloads an Outlook add-in manifest and its published SHA-256 over HTTPS, verifies both, writes
 * the manifest atomically into a per-user folder and points a current-user registry value named by
 * the add-in id at that file. InstallAsync runs the download, Verify and the registry write in
 * that order, and records in install.json whether it created the developer key. Remove reads that
 * record to decide how much to undo. GetStatus compares the registry value with the local path,
 * re-checks the saved file and scans Outlook's add-in cache for the id. RunCommandLine exposes all
 * three to scripts.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace BravoVel.Desktop.Services;

/// <summary>
/// BravoVel for Outlook: sets up the add-in for classic Outlook.
///
/// This class fetches the add-in manifest over HTTPS, checks it (the add-in
/// id, a matching published SHA-256 beside it, no URLs outside the allowed
/// ones, XML without DTDs) before anything is written, then registers it per
/// user under
///     HKCU\Software\Microsoft\Office\16.0\WEF\Developer
/// (value name = the add-in GUID, value data = full manifest path, REG_SZ).
/// No admin rights and nothing outside the user profile are involved.
/// </summary>
public sealed class OutlookAddin
{
    // Keep in sync with manifest.xml.
    public const string AddinId = "11ae8547-d1c5-41c4-a45b-57582088c966";
    public const string Host = "www.bravovel.example";
    public const string Origin = "https://" + Host;
    public const string Base = Origin + "/office";
    public const string ManifestUrl = Base + "/manifest.xml";
    public const string ShaUrl = Base + "/manifest.xml.sha256";
    public const string SideloadPage = "https://aka.ms/olksideload";          // classic Outlook, "Add from file"
    public const string InfoPage = Base + "/";
    public const string DefaultRegistryPath = @"Software\Microsoft\Office\16.0\WEF\Developer";

    /// <summary>
    /// These init-only settings let callers redirect the registry key, the storage folder and the
    /// cache folder, for example to isolated locations.
    /// </summary>
    public string RegistryPath { get; init; } = DefaultRegistryPath;
    public string Dir { get; init; } = Path.Combine(SettingsStore.Dir, "office");
    public string WefCacheDir { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Office\16.0\Wef");
    /// <summary>
    /// When Fetch is set, Download returns its result directly, so the host allowance, redirect
    /// check and response size check there do not apply to it.
    /// </summary>
    public Func<string, CancellationToken, Task<string>> Fetch { get; init; }

    public string ManifestPath => Path.Combine(Dir, "manifest.xml");
    private string StatePath => Path.Combine(Dir, "install.json");

    /// <summary>
    /// The same 64 KiB limit is applied twice: to raw response bytes in Download and to the UTF-8
    /// byte count in Verify.
    /// </summary>
    private const int MaxManifestBytes = 64 * 1024;

    // No stray URLs: the only ones the manifest may mention are our Info page,
    // its origin, and our support issues page.
    private static readonly Regex UrlRe = new(@"https?://[^\s""'<>]+", RegexOptions.Compiled);
    /// <summary>
    /// Entries here must match a found URL exactly, whereas InfoPage is matched as a prefix.
    /// </summary>
    private static readonly string[] AllowedOther =
    {
        "https://github.com/seldebex/bravovel-releases/issues",
    };

    /// <summary>
    /// Error is a short code ("offline_policy", "network", "verify" or "write") and stays null on
    /// success.
    /// </summary>
    public sealed record Result(bool Ok, string Message, string? Error = null);

    public sealed record Status(
        bool Registered,
        bool ManifestOk,
        bool SeenByOutlook,
        bool ClassicOutlookInstalled,
        bool NewOutlookPresent,
        DateTimeOffset? InstalledAt,
        string Summary);

    /// <summary>Installs (or repairs) the per-user registration after downloading and verifying the manifest.</summary>
    public async Task<Result> InstallAsync(string reason, bool enforcedOffline = false, CancellationToken ct = default)
    {
        // This is checked before any network access, so an enforced offline policy never triggers
        // a download.
        if (enforcedOffline)
            return new Result(false, "Offline mode is enforced by your administrator, so the add-in manifest can't be downloaded.", "offline_policy");

        string xml;
        string shaFile;
        try
        {
            // The manifest is fetched before its hash file, and a failure in either aborts the
            // install. Only the exception's type name is logged.
            xml = await Download(ManifestUrl, ct);
            shaFile = await Download(ShaUrl, ct);
        }
        catch (Exception e)
        {
            OpsLog.Warn("outlookAddin.downloadFailed", new { reason, error = e.GetType().Name });
            return new Result(false,
                "Could not download the add-in manifest from " + Host + ".",
                "network");
        }

        // Only the first space- or tab-separated token is kept, so a line such as "<hex>
        // manifest.xml" yields just the hex digest.
        var expectedSha = shaFile.Trim().Split(new[] { ' ', '\t' })[0];
        var err = Verify(xml, expectedSha);
        if (err is not null)
        {
            OpsLog.Warn("outlookAddin.rejected", new { reason, error = err });
            return new Result(false, "The downloaded manifest was rejected: " + err, "verify");
        }

        try
        {
            // The manifest is written to a .tmp file and then moved over the target, so
            // ManifestPath never holds a half-written file.
            Directory.CreateDirectory(Dir);
            var tmp = ManifestPath + ".tmp";
            File.WriteAllText(tmp, xml, new UTF8Encoding(false));
            File.Move(tmp, ManifestPath, overwrite: true);

            // Write (or repair) the sideload value. Remember whether we created the
            // developer key so Remove() can restore the machine to "no key".
            var existing = ReadState();
            // CreateSubKey opens an existing key or creates a missing one, so a separate probe
            // beforehand is the only way to learn whether the key already existed.
            var createdKey = false;
            using (var probe = Registry.CurrentUser.OpenSubKey(RegistryPath))
                createdKey = probe is null;
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true))
                key!.SetValue(AddinId, ManifestPath, RegistryValueKind.String);

            // State is written after the registry value. If writing it throws, the value stays in
            // place but the result reports a write failure.
            WriteState(new InstallState
            {
                InstalledAt = DateTimeOffset.UtcNow,
                Sha256 = Sha256(xml),
                RegistryPath = RegistryPath,
                CreatedDeveloperKey = createdKey || (existing?.CreatedDeveloperKey ?? false),
                Reason = reason,
            });

            OpsLog.Info("outlookAddin.installed", new { reason, value = @"HKCU\" + RegistryPath + "!" + AddinId, manifest = ManifestPath });
            return new Result(true,
                "Registered for classic Outlook. Restart Outlook, then check the status: Outlook may only load add-ins installed in your mailbox.");
        }
        catch (Exception e)
        {
            OpsLog.Error("outlookAddin.installFailed", e, new { reason });
            return new Result(false, "Could not register the add-in: " + e.Message, "write");
        }
    }

    /// <summary>Removes only our registration and our local manifest (and any empty developer key we created).</summary>
    public Result Remove(string reason)
    {
        // ReadState returns null both when no record exists and when the record cannot be parsed.
        var state = ReadState();
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true))
            {
                // The value is deleted if it points at our manifest, or at any path once an
                // install record exists. The false argument keeps DeleteValue from throwing if the
                // value is already gone.
                if (key?.GetValue(AddinId) is string value &&
                    (PathsEqual(value, ManifestPath) || state is not null))
                {
                    key.DeleteValue(AddinId, false);
                }
            }

            // The key is deleted only if our install created it and it now holds no values or
            // subkeys, so other sideloaded add-ins under it survive.
            if (state?.CreatedDeveloperKey == true)
            {
                bool empty;
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    empty = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
                if (empty)
                    Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
            }

            // The .tmp name is included to clean up after an install interrupted between write and
            // move. The folder is removed only if nothing else remains in it.
            foreach (var path in new[] { ManifestPath, ManifestPath + ".tmp", StatePath })
                if (File.Exists(path)) File.Delete(path);
            if (Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any())
                Directory.Delete(Dir);

            OpsLog.Info("outlookAddin.removed", new { reason });
            return new Result(true, "Removed. Restart Outlook to unload it.");
        }
        catch (Exception e)
        {
            OpsLog.Error("outlookAddin.removeFailed", e, new { reason });
            return new Result(false, "Could not remove the add-in registration: " + e.Message, "write");
        }
    }

    public Status GetStatus()
    {
        bool registered;
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
        {
            var value = key?.GetValue(AddinId) as string;
            // A value that points anywhere other than ManifestPath counts as not registered.
            registered = value is not null && PathsEqual(value, ManifestPath);
        }

        var manifestOk = false;
        try
        {
            // With a null hash, Verify still runs the size, XML, root, id and URL checks. A read
            // error leaves manifestOk false.
            manifestOk = File.Exists(ManifestPath) && Verify(File.ReadAllText(ManifestPath), null) is null;
        }
        catch { }

        var state = ReadState();
        var seen = SeenInCache(WefCacheDir, AddinId);
        var classicOutlook = ClassicOutlookInstalled();
        var newOutlook = NewOutlookPresent();
        // Order of precedence: a cache hit wins, then registered with a valid manifest, then
        // registered alone, then not installed.
        var summary = seen
            ? "Outlook has loaded BravoVel for Outlook on this PC."
            : registered && manifestOk
                ? "Registered for classic Outlook, but Outlook hasn't loaded it yet. Restart Outlook. If it still doesn't appear, add it with \"Add from file\" (aka.ms/olksideload) or ask IT to deploy it."
                : registered
                    ? "Registered, but the local manifest is missing or changed. Install again."
                    : "Not installed by BravoVel on this PC.";
        // The Outlook-edition note is appended only when classic Outlook is missing and the cache
        // shows no sign of the add-in.
        if (!classicOutlook && !seen)
            summary += newOutlook
                ? " New Outlook was found: it can't be set up silently; use \"Add from file\" or admin deployment."
                : " Classic Outlook was not found on this PC.";

        return new Status(registered, manifestOk, seen, classicOutlook, newOutlook, state?.InstalledAt, summary);
    }

    // ---- Verification -------------------------------------------------------

    /// <summary>Returns null if the manifest content is safe to load, otherwise a short reason.</summary>
    public static string? Verify(string xml, string? expectedSha256)
    {
        if (string.IsNullOrEmpty(xml)) return "empty manifest";
        // Bytes are counted, not characters. For example, 33,000 two-byte characters make 66,000
        // bytes, which exceeds the 65,536 limit.
        if (Encoding.UTF8.GetByteCount(xml) > MaxManifestBytes) return "manifest too large";
        // The hash covers the UTF-8 bytes of the string as given, which Download has already
        // stripped of a leading BOM. The hex comparison ignores case and surrounding whitespace in
        // the expected value.
        if (expectedSha256 is not null &&
            !string.Equals(Sha256(xml), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return "manifest does not match its published SHA-256";

        // With DTDs prohibited and no resolver, any DOCTYPE makes loading throw, and that is
        // reported below as invalid XML.
        var doc = new XmlDocument { XmlResolver = null };
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            doc.Load(reader);
        }
        catch (Exception e)
        {
            return "not valid XML: " + e.Message;
        }

        var root = doc.DocumentElement;
        // Only the local name is compared, so any namespace prefix on the root is accepted.
        if (root is null || root.LocalName != "OfficeApp") return "not an Office add-in manifest";
        // The attribute must equal "MailApp" exactly. A prefixed value such as "x:MailApp" is
        // rejected.
        if (root.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance") != "MailApp")
            return "not an Outlook (mail) add-in";

        // Only direct children of the root are searched, and the first Id element wins. A missing
        // Id gives null, which fails the comparison.
        var id = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Id")?.InnerText.Trim();
        if (!string.Equals(id, AddinId, StringComparison.OrdinalIgnoreCase))
            return "unexpected add-in id " + id;

        // Every attribute value and text node in the document is scanned. Namespace declarations
        // are skipped because their URIs are identifiers, not links.
        foreach (XmlNode text in doc.SelectNodes("//@*|//text()")!)
        {
            if (text is XmlAttribute attr && (attr.Name == "xmlns" || attr.Name.StartsWith("xmlns:"))) continue;
            foreach (Match m in UrlRe.Matches(text.Value ?? ""))
            {
                var url = m.Value;
                // InfoPage ends with a slash, so Base without that slash fails: it neither starts
                // with InfoPage nor equals Origin. The regex stops a URL at whitespace, quotes or
                // angle brackets.
                if (!(url.StartsWith(InfoPage, StringComparison.Ordinal) || url == Origin ||
                      AllowedOther.Contains(url)))
                    return "manifest points outside " + Base + ": " + url;
            }
        }

        return null;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, which is the form Verify compares against.
    /// </summary>
    public static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    // ---- Internals ----------------------------------------------------------

    private async Task<string> Download(string url, CancellationToken ct)
    {
        if (Fetch is not null) return await Fetch(url, ct);

        // The host is allowed only if it was not already allowed, and the finally block revokes
        // only an allowance made here, so an existing allowance survives.
        var added = !NetworkGuard.IsHostAllowed(Host);
        if (added) NetworkGuard.AllowHost(Host, "outlook add-in install");
        try
        {
            OpsLog.Info("egress", new { source = "outlookAddin", host = Host, request = "GET " + new Uri(url).AbsolutePath });
            using var http = NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(20));
            using var resp = await http.GetAsync(url, ct);
            // After redirects are followed, RequestMessage.RequestUri holds the final address, so
            // a hop to another host or to plain HTTP is refused.
            var final = resp.RequestMessage?.RequestUri;
            if (final is not null && (final.Scheme != "https" || !string.Equals(final.Host, Host, StringComparison.OrdinalIgnoreCase)))
                throw new HttpRequestException("redirected to " + final.Host);
            resp.EnsureSuccessStatusCode();
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // The whole body is read before its length is checked against the limit.
            if (bytes.Length > MaxManifestBytes) throw new HttpRequestException("response too large");
            // The BOM is trimmed, so the published hash must be computed over content without a
            // BOM.
            return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        }
        finally
        {
            if (added) NetworkGuard.DisallowHost(Host);
        }
    }

    private InstallState? ReadState()
    {
        try
        {
            // A corrupt record is treated like none. Remove then deletes the value only when its
            // path matches, and never deletes the key.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath))
                : null;
        }
        catch { return null; }
    }

    private void WriteState(InstallState s) =>
        File.WriteAllText(StatePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));

    private static bool PathsEqual(string a, string b)
    {
        // Both paths are made absolute, stripped of trailing backslashes and compared ignoring
        // case. Paths that cannot be resolved compare as unequal.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // ---- WEF cache ("did Outlook really do anything?") ----------------------

    /// <summary>
    /// True if any file under the given directory mentions the add-in id in its
    /// path or (for small files) its content. Used only to distinguish
    /// "Office asked for this id" from "the key sits there unused".
    /// </summary>
    public static bool SeenInCache(string dir, string id, int maxFiles = 5000)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var n = 0;
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 8 };
            foreach (var path in Directory.EnumerateFiles(dir, "*", opts))
            {
                // The counter includes files skipped for size, so at most maxFiles entries are
                // examined in total.
                if (++n > maxFiles) break;
                // A match in the file path is checked first, so cache entries named by the id are
                // found without being read.
                if (path.Contains(id, StringComparison.OrdinalIgnoreCase)) return true;
                var fi = new FileInfo(path);
                // Only files from 1 byte up to just under 256 KiB are read as text.
                if (fi.Length <= 0 || fi.Length >= 256 * 1024) continue;
                try { if (File.ReadAllText(path).Contains(id, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { /* binary / locked */ }
            }
        }
        catch { /* best effort */ }
        return false;
    }

    public static bool ClassicOutlookInstalled()
    {
        // HKLM is checked before HKCU. A non-empty default value under OUTLOOK.EXE's App Paths
        // entry counts as installed.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE");
                var path = key?.GetValue(null) as string;
                if (!string.IsNullOrEmpty(path)) return true;
            }
            catch { }
        }
        return false;
    }

    public static bool NewOutlookPresent()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Only the existence of the folder is checked, not its contents.
        return Directory.Exists(Path.Combine(local, @"Microsoft\Olk"));
    }

    // install.json — records whether the developer key was created by us.
    private sealed class InstallState
    {
        public DateTimeOffset InstalledAt { get; set; }
        public string Sha256 { get; set; } = "";
        public string RegistryPath { get; set; } = "";
        /// <summary>
        /// Remove reads only this field and GetStatus only InstalledAt. The other fields are
        /// written but never read back by this class.
        /// </summary>
        public bool CreatedDeveloperKey { get; set; }
        public string Reason { get; set; } = "";
    }

    // ---- Command line -------------------------------------------------------

    /// <summary>
    /// `--install-outlook-addin` / `--remove-outlook-addin` / `--outlook-addin-status`.
    /// Returns null when these switches are absent so the normal app flow can
    /// handle the run; otherwise returns the process exit code after printing the
    /// result (for silent IT scripts).
    /// </summary>
    public static int? RunCommandLine(string[] args)
    {
        // Switches match whole arguments and ignore case.
        bool Has(string a) => args.Any(x => x.Equals(a, StringComparison.OrdinalIgnoreCase));
        if (!Has("--install-outlook-addin") && !Has("--remove-outlook-addin") && !Has("--outlook-addin-status"))
            return null;

        var svc = new OutlookAddin();
        // Removal takes precedence when several switches are given, and it returns without
        // printing status.
        if (Has("--remove-outlook-addin"))
        {
            var r = svc.Remove("cli");
            Console.WriteLine(r.Message);
            return r.Ok ? 0 : 1;
        }

        if (Has("--install-outlook-addin"))
        {
            var admin = AdminPolicy.Read();
            // A null OfflineMode counts as not enforced. The install is awaited synchronously
            // because this entry point is not async.
            var r = svc.InstallAsync("cli", admin.OfflineMode == true).GetAwaiter().GetResult();
            Console.WriteLine(r.Message);
            if (!r.Ok) return 1;
        }

        // Status is printed after a successful install or for the status switch alone. The exit
        // code is 0 whatever the status shows.
        var st = svc.GetStatus();
        Console.WriteLine("Registered for classic Outlook: " + (st.Registered ? "yes" : "no"));
        Console.WriteLine("Local manifest OK: " + (st.ManifestOk ? "yes" : "no"));
        Console.WriteLine("Loaded by Outlook: " + (st.SeenByOutlook ? "yes" : "not yet"));
        Console.WriteLine("Classic Outlook installed: " + (st.ClassicOutlookInstalled ? "yes" : "no")
            + "; new Outlook found: " + (st.NewOutlookPresent ? "yes" : "no"));
        Console.WriteLine(st.Summary);
        return 0;
    }
}
