using System.Net;
using BravoVel.Desktop.Services.ClipSync;
using BravoVel.Stubs;

namespace BravoVel.Desktop.Tests;

/// <summary>Clipboard sync with a phone (T12, C5), against the stand-in phone in stubs/PhonePeer, on loopback only.</summary>
public class ClipSyncTests
{
    [Fact]
    public void TestServerPairsWithThePhoneEchoesItsClipsAndEndsOnQuit()
    {
        using var dir = new TempDir();
        var payloadFile = Path.Combine(dir.Path, "payload.json");
        var text = new StringWriter();
        var output = TextWriter.Synchronized(text);
        string Output() { lock (output) return text.ToString(); }
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            int exit = -1;
            var run = new Thread(() => exit = ClipSyncTestServer.Run(payloadFile, 30));
            run.Start();
            Assert.True(SpinWait.SpinUntil(() => Output().Contains("READY port="), 10_000));

            using var phone = new PhonePeer("Test phone");
            Assert.Null(phone.Pair(File.ReadAllText(payloadFile), host: "127.0.0.1"));
            Assert.Equal("hello from the PC", phone.ReceiveClip());
            phone.SendClip("from the phone");
            Assert.Equal("pc:from the phone", phone.ReceiveClip());
            phone.SendClip("quit");

            Assert.True(run.Join(10_000));
            Assert.Equal(0, exit);
            Assert.Matches("^[0-9]{6}$", phone.Code);
            Assert.Contains("PAIRING Confirming Test phone " + phone.Code, Output());
            Assert.Contains("DONE received=2 quit=True", Output());
        }
        finally { Console.SetOut(previous); }
    }

    [Fact]
    public void PairingRefusesAWrongTokenAndADeclinedPhoneIsNotStored()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "clipsync.dat");
        using var server = Started(new ClipSyncStore(path) { Port = 0 });

        var session = Begin(server, accept: false);
        var forged = System.Text.Json.Nodes.JsonNode.Parse(session.Payload.Encode())!;
        forged["tok"] = SyncCrypto.B64(SyncCrypto.Random(16));
        using (var intruder = new PhonePeer("Intruder"))
            Assert.Equal("bad-token", intruder.Pair(forged.ToJsonString(), host: "127.0.0.1"));
        Assert.Equal(ClipSyncServer.PairState.AwaitingPhone, session.State);

        using var phone = new PhonePeer("Declined phone");
        Assert.Equal("declined", phone.Pair(session.Payload.Encode(), host: "127.0.0.1"));
        Assert.Equal(ClipSyncServer.PairState.Failed, session.State);
        Assert.Empty(server.Phones);
        Assert.Empty(new ClipSyncStore(path).Phones);
    }

    [Fact]
    public void PairedPhoneSurvivesAReloadAndClipsFromStrangersOrTamperedOnesAreRejected()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "clipsync.dat");
        using var phone = new PhonePeer("Test phone");
        using (var first = Started(new ClipSyncStore(path) { Port = 0 }))
            Assert.Null(phone.Pair(Begin(first, accept: true).Payload.Encode(), host: "127.0.0.1"));

        Assert.Equal("Test phone", Assert.Single(new ClipSyncStore(path).Phones).Name);
        var now = DateTime.UtcNow;
        using var server = Started(new ClipSyncStore(path) { Port = 0 }, () => now);
        var received = new List<string>();
        server.ItemReceived += (_, text) => { lock (received) received.Add(text); };

        // A clip the phone cannot take within three minutes is dropped.
        server.Send("stale");
        now += TimeSpan.FromMinutes(4);
        server.Send("fresh");
        Assert.Null(phone.Reconnect("127.0.0.1", server.Port, phone.Id!, phone.Key!));
        Assert.Equal("fresh", phone.ReceiveClip());
        phone.SendClip("one");
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count == 1; }, 10_000));

        using (var stranger = new PhonePeer("Stranger"))
            Assert.Equal("unknown", stranger.Reconnect("127.0.0.1", server.Port, SyncCrypto.B64(SyncCrypto.Random(16)), SyncCrypto.Random(32)));

        var tampered = phone.Clip("two");
        var sealedBytes = Convert.FromBase64String((string)tampered["c"]!);
        sealedBytes[0] ^= 1;
        tampered["c"] = SyncCrypto.B64(sealedBytes);
        phone.Write(tampered);
        Assert.Null(phone.ReceiveClip());
        Assert.True(SpinWait.SpinUntil(() => !server.IsConnected(phone.Id!), 10_000));
        lock (received) Assert.Equal(["one"], received);
    }

    [Theory]
    [InlineData("AKIAIOSFODNN7EXAMPLE", false, false, false, true, ClipSyncGate.Decision.Hold)]
    [InlineData("received from the phone", false, false, true, false, ClipSyncGate.Decision.Echo)]
    [InlineData("written by us", true, true, false, false, ClipSyncGate.Decision.Echo)]
    [InlineData("from a password manager", true, false, false, false, ClipSyncGate.Decision.Skip)]
    [InlineData("plain text", false, false, false, false, ClipSyncGate.Decision.Send)]
    public void GateHoldsSensitiveClipsSkipsEchoesAndSendsPlainOnes(string text, bool sensitive, bool ours, bool echo, bool hasFindings, ClipSyncGate.Decision expected) =>
        Assert.Equal(expected, ClipSyncGate.Decide(text, sensitive, ours, echo, hasFindings));

    private static ClipSyncServer Started(ClipSyncStore store, Func<DateTime>? clock = null)
    {
        var server = new ClipSyncServer(store, clock) { Bind = IPAddress.Loopback, DiscoveryPort = 0, Addresses = () => new[] { "127.0.0.1" } };
        server.Start();
        return server;
    }

    /// <summary>A pairing session that answers the phone's code as the PC user would.</summary>
    private static ClipSyncServer.PairingSession Begin(ClipSyncServer server, bool accept)
    {
        var session = server.BeginPairing(TimeSpan.FromMinutes(1));
        session.Changed += s => { if (s.State == ClipSyncServer.PairState.Confirming) server.ConfirmPairing(accept); };
        return session;
    }
}
