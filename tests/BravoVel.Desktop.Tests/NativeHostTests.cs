using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Tests;

public class NativeHostTests
{
    [Theory]
    [InlineData("pause")]
    [InlineData("sync")]
    public void The_built_in_pause_and_sync_checks_pass(string section)
    {
        var failed = new List<string>();
        // Collects every failing check instead of stopping at the first.
        Action<string, bool, string> check = (name, ok, detail) => { if (!ok) failed.Add(name + ": " + detail); };
        if (section == "pause") SelfTestPause.Run(check);
        else SelfTestSync.Run(check);
        Assert.Empty(failed);
    }

    [Fact]
    public void The_browser_hands_over_its_company_link_and_its_events()
    {
        using var dir = new TempDir();
        string Push(long at) => NativeHost.Handle("""{"type":"pushCompanyLink","link":{"id":"VG-ABCD-EFGH-JKMN","server":"http://127.0.0.1:5178","updatedAt":""" + at + ""","source":"desktop","linked":true}}""");
        Assert.True(JsonNode.Parse(Push(2000))!["applied"]!.GetValue<bool>());
        Assert.False(JsonNode.Parse(Push(1000))!["applied"]!.GetValue<bool>());    // an older link never wins
        // The stored Source is "browser" although the payload says "desktop", so the host records
        // where the link came from.
        Assert.Equal("browser", SharedCompanyLink.Read()!.Source);

        var reply = JsonNode.Parse(NativeHost.Handle("""{"type":"pushEvents","events":[{"at":1,"hash":"a","site":"chat.example","kind":"prompt","action":"masked"},{"at":2,"hash":"b","site":"chat.example","kind":"prompt","action":"sent"}]}"""))!;
        // Both pushed events are reported as added.
        Assert.Equal(2, reply["added"]!.GetValue<int>());
        Assert.All(BrowserEventStore.ReadAsHistory(), e => Assert.True(e.IsBrowser));

        // While another program holds the events file, a push fails and the stored events stay.
        using (new FileStream(BrowserEventStore.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(JsonNode.Parse(NativeHost.Handle("""{"type":"pushEvents","events":[{"at":3,"hash":"c","site":"chat.example"}]}"""))!["ok"]!.GetValue<bool>());
        // The failed push neither added nor removed stored events.
        Assert.Equal(2, BrowserEventStore.ReadObjects().Count);
    }

    /// <summary>
    /// Each frame is a 4-byte little-endian length followed by that many UTF-8 bytes.
    /// </summary>
    private static void Frame(Stream s, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)bytes.Length);
        s.Write(header);
        s.Write(bytes);
    }

    [Fact]
    public void Run_answers_each_framed_request_and_stops_when_input_ends()
    {
        using var dir = new TempDir();
        var input = new MemoryStream();
        Frame(input, """{"type":"hello","version":"1.9.0","protocol":2}""");
        // A message past NativeFraming.MaxIncoming is drained and answered with an error.
        var header = new byte[4];
        // The header claims MaxIncoming + 1 bytes and they follow. The reader must skip all of
        // them to stay in step with the next frame.
        BinaryPrimitives.WriteUInt32LittleEndian(header, NativeFraming.MaxIncoming + 1);
        input.Write(header);
        input.Write(new byte[NativeFraming.MaxIncoming + 1]);
        Frame(input, """{"type":"heartbeat","version":"1.9.0","browser":"chrome","profile":"p1"}""");
        input.Position = 0;
        var output = new MemoryStream();

        // Returns 0 when input ends cleanly, with the first allowed origin as the only argument.
        Assert.Equal(0, NativeHost.Run([NativeHost.AllowedOrigins[0]], input, output));

        output.Position = 0;
        var replies = new List<JsonObject>();
        while (NativeFraming.Read(output) is { } reply) replies.Add(JsonNode.Parse(reply)!.AsObject());
        // Three frames give three replies, the oversized one included.
        Assert.Equal(3, replies.Count);
        Assert.Equal(2, (int?)replies[0]["protocol"]);
        Assert.False(string.IsNullOrEmpty((string?)replies[0]["rulesVersion"]));
        Assert.Equal("too-large", (string?)replies[1]["error"]);
        Assert.True((bool?)replies[2]["ok"]);
        Heartbeat.Invalidate();
        Assert.Contains(Heartbeat.ReadAll(), e => e.Browser == "chrome" && e.Profile == "p1");
    }

    [Fact]
    public void Run_refuses_an_origin_that_is_not_allowed_and_Handle_refuses_an_unknown_type()
    {
        using var dir = new TempDir();
        var input = new MemoryStream();
        Frame(input, """{"type":"hello"}""");
        input.Position = 0;
        var output = new MemoryStream();
        // An origin that is not allowed exits non-zero and writes nothing.
        Assert.NotEqual(0, NativeHost.Run(["chrome-extension://" + new string('a', 32) + "/"], input, output));
        Assert.Equal(0, output.Length);
        // An extension origin as the first argument counts as a host call, even with extra
        // arguments after it.
        Assert.True(NativeHost.IsHostInvocation(["chrome-extension://" + new string('a', 32) + "/", "--parent-window=0"]));
        Assert.False(NativeHost.IsHostInvocation(["--selftest"]));

        // An unknown type and unparseable input both get an error reply instead of an exception.
        var unknown = JsonNode.Parse(NativeHost.Handle("""{"type":"format-disk"}"""))!;
        Assert.Equal("unknown-type", (string?)unknown["error"]);
        Assert.False((bool?)JsonNode.Parse(NativeHost.Handle("not json"))!["ok"]);
    }

    [Fact]
    public void PullEvents_pages_through_every_event_without_splitting_equal_times()
    {
        using var dir = new TempDir();
        var store = new HistoryStore();
        store.Load();
        // Events 3..6 share one time, across the first page's limit of 5.
        int[] minutes = [0, 1, 2, 3, 3, 3, 3, 4, 5, 6, 7, 8];
        foreach (var m in minutes)
            store.Add(new HistoryEvent
            {
                Ts = new DateTime(2026, 3, 1, 9, m, 0, DateTimeKind.Utc).ToString("o"), App = "claude", Action = "masked",
                Severity = "High", Count = 1, Categories = ["secret"], DetectorIds = ["aws_access_key"],
            });

        var seen = new List<string>();
        long since = 0;
        var pages = 0;
        JsonObject page;
        do
        {
            page = JsonNode.Parse(NativeHost.Handle($$"""{"type":"pullEvents","since":{{since}},"limit":5,"order":"asc"}"""))!.AsObject();
            var events = page["events"]!.AsArray();
            seen.AddRange(events.Select(e => (string)e!["hash"]!));
            // The next page starts after the last time seen. A page ending inside a group of equal
            // times would skip the rest of that group.
            since = (long)events[^1]!["at"]!;
            pages++;
        } while ((bool?)page["more"] == true && pages < 10);

        Assert.Equal(store.Data.Events.Select(e => e.Hash), seen);
        Assert.Equal(2, pages);
        // With no since or order, the newest event comes first.
        var newest = JsonNode.Parse(NativeHost.Handle("""{"type":"pullEvents","limit":2}"""))!;
        Assert.Equal("desc", (string?)newest["order"]);
        Assert.Equal(store.Data.Events[^1].Hash, (string?)newest["events"]![0]!["hash"]);
        Assert.True((bool?)newest["more"]);
    }

    [Fact]
    public void Exports_hold_the_events_and_the_exported_chain_verifies()
    {
        using var dir = new TempDir();
        var store = new HistoryStore();
        store.Load();
        foreach (var app in new[] { "slack", "teams", "claude" })
            store.Add(new HistoryEvent { App = app, WindowTitle = "Chat, general", Action = "masked", Severity = "High", Count = 1, Categories = ["secret"], DetectorIds = ["aws_access_key"], MaskedPreview = "key AKIA****" });

        var csv = Path.Combine(dir.Path, "h.csv");
        Exporter.HistoryCsv(store.Data, csv);
        var csvBytes = File.ReadAllBytes(csv);
        // The CSV starts with a UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], csvBytes[..3]);
        var lines = Encoding.UTF8.GetString(csvBytes[3..]).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // One header line plus three events.
        Assert.Equal(4, lines.Length);
        // Each row starts with "desktop" and the seq and ends with the hash. TrimEnd allows CRLF
        // line endings.
        Assert.All(store.Data.Events, e => Assert.Contains(lines, l => l.StartsWith("desktop," + e.Seq + ",") && l.TrimEnd('\r').EndsWith(e.Hash)));
        // A title containing a comma is quoted.
        Assert.Contains("\"Chat, general\"", lines[1]);

        var json = Path.Combine(dir.Path, "h.json");
        Exporter.HistoryJson(store.Data, json);
        var doc = JsonNode.Parse(File.ReadAllText(json))!;
        var events = doc["events"].Deserialize<List<HistoryEvent>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal(3, events.Count);
        // The exported chain verifies on its own, given its anchorHash and prunedCount.
        Assert.True(HistoryChain.Verify(events, (string)doc["anchorHash"]!, (long)doc["prunedCount"]!).Ok);

        var pack = Path.Combine(dir.Path, "evidence.json");
        Exporter.EvidencePack(store.Data, store.Verify(), Detector.LoadDefault().Rules, new AppSettings(), AdminPolicy.FromValues(), pack);
        var evidence = JsonNode.Parse(File.ReadAllText(pack))!;
        Assert.Equal("OK", (string?)evidence["verification"]!["result"]);
        Assert.Equal(3, evidence["eventLog"]!["events"]!.AsArray().Count);
        Assert.Equal(store.Data.Events[^1].Hash, (string?)evidence["verification"]!["headHash"]);
    }
}
