using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CompanyConsole;

namespace BravoVel.Desktop.Tests;

public class CompanyTests : IDisposable
{
    private const string Company = "VG-7K2M-Q9XD-4HTP";
    private const string ExpiredCompany = "VG-AAAA-BBBB-CCCC";
    private const string Password = "open sesame";

    /// <summary>The stand-in console on a free loopback port, with one active and one expired company.</summary>
    private static CompanyConsoleServer StartConsole(TempDir dir)
    {
        var file = Path.Combine(dir.Path, "companies.json");
        File.WriteAllText(file, new JsonArray(
            new JsonObject
            {
                ["id"] = Company, ["name"] = "Rollout Ltd", ["plan"] = "team", ["status"] = "active",
                ["settings"] = new JsonObject
                {
                    ["minimumSeverity"] = "high", ["allowlist"] = new JsonArray("example.com"),
                    ["forceRedaction"] = true, ["offlineMode"] = true, ["monitoredApps"] = new JsonArray("slack"),
                },
                ["settingsUpdatedAt"] = 1760000000000, ["overridePassword"] = Password,
            },
            new JsonObject { ["id"] = ExpiredCompany, ["name"] = "Lapsed Inc", ["status"] = "expired", ["settings"] = new JsonObject() }
        ).ToJsonString());
        return CompanyConsoleServer.Start(FreePort(), file);
    }

    /// <summary>A loopback port that was free a moment ago.</summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A link leaves the console's host allowed through the offline guard; other tests start without it.</summary>
    public void Dispose() => NetworkGuard.DisallowHost("127.0.0.1");

    [Fact]
    public void The_enrollment_self_test_passes()
    {
        using var dir = new TempDir();
        var failed = new List<string>();
        SelfTestEnroll.Run((name, ok, detail) => { if (!ok) failed.Add(name + ": " + detail); });
        Assert.Empty(failed);
    }

    [Fact]
    public async Task Linking_by_id_stores_the_company_and_refusals_carry_their_error()
    {
        using var dir = new TempDir();
        using var console = StartConsole(dir);
        var link = new CompanyLink();

        Assert.Equal("unknown_company", (await link.LinkAsync("VG-0000-0000-0000", console.Url)).Error);
        Assert.Equal("expired", (await link.LinkAsync(ExpiredCompany, console.Url)).Error);
        Assert.False(link.IsLinked);

        var result = await link.LinkAsync(Company, console.Url);
        Assert.True(result.Ok, result.Error);
        var reloaded = new CompanyLink();
        Assert.Equal(Company, reloaded.State.Id);
        Assert.Equal("Rollout Ltd", reloaded.State.Name);
        Assert.Equal(console.Url, reloaded.State.Server);
    }

    [Fact]
    public async Task A_sync_applies_the_company_settings_through_the_policy_and_the_merge()
    {
        using var dir = new TempDir();
        using var console = StartConsole(dir);
        var link = new CompanyLink();
        Assert.True((await link.LinkAsync(Company, console.Url)).Ok);
        Assert.True((await link.SyncAsync()).Ok);

        var now = DateTime.UtcNow;
        var policy = link.EffectivePolicy(now)!;
        var merged = AdminPolicy.Merge(AdminPolicy.FromValues(), policy);
        Assert.True(merged.ForceRedaction);
        Assert.True(merged.LockSettings);
        Assert.True(merged.OfflineMode);
        Assert.Equal(["slack"], merged.MonitoredApps!);
        Assert.Equal("Rollout Ltd", merged.ManagedBy);
        // A value the seat's own registry policy sets wins over the company's.
        Assert.False(AdminPolicy.Merge(AdminPolicy.FromValues(forceRedaction: false), policy).ForceRedaction);

        Assert.True(link.ShouldApplyValues(now));
        var (settings, keys) = policy.ApplyValues(new AppSettings());
        Assert.Equal("high", settings.MinSeverity);
        Assert.Equal(["example.com"], settings.Allowlist);
        Assert.True(settings.OfflineMode);
        Assert.NotEmpty(keys);
        link.MarkValuesApplied();
        Assert.False(link.ShouldApplyValues(now));
    }

    [Fact]
    public async Task The_statistics_report_reaches_the_console()
    {
        using var dir = new TempDir();
        using var console = StartConsole(dir);
        var link = new CompanyLink();
        Assert.True((await link.LinkAsync(Company, console.Url)).Ok);
        var at = DateTime.UtcNow.AddSeconds(1);
        link.UtcNow = () => at.AddMinutes(1);
        link.Events = () => [new HistoryEvent
        {
            Ts = at.ToLocalTime().ToString("o"), App = "slack", Action = "masked", Severity = "High", Count = 2,
            DetectorIds = ["email"], Categories = ["pii"],
        }];

        var result = await link.ReportAsync();
        Assert.True(result.Ok, result.Error);
        var report = Assert.Single(console.Reports);
        Assert.Equal(link.State.MachineId, report["machineId"]!.GetValue<string>());
        var row = Assert.Single(report["stats"]!.AsArray())!;
        Assert.Equal("email", row["detector"]!.GetValue<string>());
        Assert.Equal(2, row["count"]!.GetValue<int>());
    }

    [Fact]
    public async Task The_override_password_unlocks_and_unlinks_and_a_wrong_one_does_not()
    {
        using var dir = new TempDir();
        using var console = StartConsole(dir);
        var link = new CompanyLink();
        Assert.True((await link.LinkAsync(Company, console.Url)).Ok);

        Assert.Equal("wrong_password", link.Unlock("open sesame!").Error);
        Assert.False(link.IsUnlocked(DateTime.UtcNow));
        Assert.True(link.Unlock(Password).Ok);
        Assert.True(link.IsUnlocked(DateTime.UtcNow));
        Assert.False(link.EffectivePolicy(DateTime.UtcNow)!.LockSettings);
        link.Lock();
        Assert.True(link.IsLocked(DateTime.UtcNow));

        Assert.Equal("wrong_password", link.Unlink("guess").Error);
        Assert.True(link.IsLinked);
        Assert.True(link.Unlink(Password).Ok);
        Assert.False(link.IsLinked);
    }

    /// <summary>Answers every request with one status and body, as a gateway in front of the console may.</summary>
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task Only_the_consoles_own_unknown_company_answer_marks_a_locked_link_deleted()
    {
        using var dir = new TempDir();
        using (var console = StartConsole(dir))
            Assert.True((await new CompanyLink().LinkAsync(Company, console.Url)).Ok);

        var gateway = new CompanyLink(null, new HttpClient(new Reply(HttpStatusCode.NotFound, "<html><body>404 Not Found</body></html>")));
        Assert.Equal("server", (await gateway.SyncAsync()).Error);
        Assert.Equal("active", gateway.State.Status);
        Assert.Equal("wrong_password", gateway.Unlink("guess").Error);

        var deleted = new CompanyLink(null, new HttpClient(new Reply(HttpStatusCode.NotFound, """{"ok":false,"error":"unknown_company"}""")));
        Assert.Equal("unknown_company", (await deleted.SyncAsync()).Error);
        Assert.Equal("deleted", deleted.State.Status);
        Assert.True(deleted.Unlink(null).Ok);
    }

    [Fact]
    public void An_OutlookAddin_policy_survives_the_merge_with_or_without_a_company()
    {
        var registry = AdminPolicy.FromValues();
        typeof(AdminPolicy).GetProperty(nameof(AdminPolicy.OutlookAddin))!.SetValue(registry, true);
        Assert.True(AdminPolicy.Merge(registry, null).OutlookAddin);
        Assert.True(AdminPolicy.Merge(registry, CompanyPolicy.Parse(new JsonObject(), "Acme")).OutlookAddin);
    }

    [Fact]
    public async Task The_offline_guard_checks_every_redirect_hop()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                if (ctx.Request.Url!.AbsolutePath == "/moved") ctx.Response.Redirect($"http://localhost:{port}/ok");
                else ctx.Response.OutputStream.Write("ok"u8);
                ctx.Response.Close();
            }
        });
        NetworkGuard.OfflineMode = true;
        NetworkGuard.AllowHost("127.0.0.1", "test");
        using var http = NetworkGuard.CreateHttpClient(TimeSpan.FromSeconds(10));
        try
        {
            await Assert.ThrowsAsync<OfflineModeException>(() => http.GetStringAsync($"http://127.0.0.1:{port}/moved"));
            NetworkGuard.AllowHost("localhost", "test");
            Assert.Equal("ok", await http.GetStringAsync($"http://127.0.0.1:{port}/moved"));
        }
        finally { NetworkGuard.DisallowHost("localhost"); }
    }

    [Fact]
    public async Task The_Outlook_add_in_writes_only_a_fetched_manifest_that_passes_its_checks()
    {
        using var dir = new TempDir();
        const string good =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<OfficeApp xmlns=\"http://schemas.microsoft.com/office/appforoffice/1.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"MailApp\">\n"
            + "  <Id>" + OutlookAddin.AddinId + "</Id><Version>1.0.0.0</Version><ProviderName>ObroTia</ProviderName><DefaultLocale>en-US</DefaultLocale>\n"
            + "  <DisplayName DefaultValue=\"BravoVel\"/><SupportUrl DefaultValue=\"https://github.com/seldebex/bravovel-releases/issues\"/>\n"
            + "  <AppDomains><AppDomain>https://www.bravovel.example</AppDomain></AppDomains>\n"
            + "  <FormSettings><Form xsi:type=\"ItemEdit\"><DesktopSettings><SourceLocation DefaultValue=\"https://www.bravovel.example/office/taskpane.html\"/></DesktopSettings></Form></FormSettings>\n"
            + "</OfficeApp>\n";
        var served = good.Replace("https://www.bravovel.example/office/taskpane.html", "https://evil.example/x.html");
        var fetches = 0;
        var addin = new OutlookAddin
        {
            RegistryPath = @"Software\BravoVel-Test\" + Guid.NewGuid().ToString("N"),
            Dir = Path.Combine(dir.Path, "office"),
            WefCacheDir = Path.Combine(dir.Path, "Wef"),
            Fetch = (url, _) =>
            {
                fetches++;
                return Task.FromResult(url.EndsWith(".sha256") ? OutlookAddin.Sha256(served) + "  manifest.xml\n" : served);
            },
        };

        Assert.Equal("offline_policy", (await addin.InstallAsync("test", enforcedOffline: true)).Error);
        Assert.Equal(0, fetches);
        // Tampered, with a checksum that matches it: the host rule refuses it.
        Assert.Equal("verify", (await addin.InstallAsync("test")).Error);
        Assert.False(File.Exists(addin.ManifestPath));

        served = good;
        var result = await addin.InstallAsync("test");
        Assert.NotEqual("verify", result.Error);   // the registry step that follows needs Windows
        Assert.Equal(good, File.ReadAllText(addin.ManifestPath));
    }

    [Fact]
    public async Task Update_and_breach_checks_stay_offline_and_parse_versions_and_hash_prefixes()
    {
        NetworkGuard.OfflineMode = true;
        Assert.True((await UpdateChecker.CheckAsync(allowOnceWhileOffline: false)).Blocked);
        var breach = await new HibpClient().CheckAsync("password");
        Assert.True(breach.Blocked);
        Assert.False(breach.Ok);

        Assert.Equal(new Version(1, 2, 0), UpdateChecker.ParseVersion("v1.2-rc1"));
        Assert.Null(UpdateChecker.ParseVersion("latest"));
        Assert.Equal(1, UpdateChecker.Compare("v1.0.1", "1.0.0"));
        Assert.Equal(0, UpdateChecker.Compare("1.0", "1.0.0"));
        Assert.Null(UpdateChecker.Compare("nightly", "1.0.0"));
        Assert.Equal("5BAA6", HibpClient.PrefixFor("password"));
    }
}
