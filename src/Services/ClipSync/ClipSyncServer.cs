using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BravoVel.Desktop.Services.ClipSync;

/// <summary>
/// Clipboard sync with paired phones over the local network. The phone dials this PC over TCP;
/// each message is one <see cref="NativeFraming"/> frame (u32 LE length, UTF-8 JSON) with a "type".
/// <para>Pairing. The QR holds <see cref="PairingPayload.Encode"/>: {pc, a: addresses, p: port,
/// tok: one-time token, pin: Base64 SHA-256 of the PC's pairing public key}.
/// phone → {type:"pair", tok, name, pub: its P-256 public key (SubjectPublicKeyInfo, Base64)};
/// PC → {type:"pairAck", pub: the PC's public key}. Both take s = the ECDH secret and
/// t = SHA-256(UTF-8 tok ‖ PC pub ‖ phone pub); the phone's key is HKDF(s, t, "key", 32 bytes) and
/// the code both screens show is u32be(HKDF(s, t, "code", 4 bytes)) mod 10^6 in six digits; the
/// phone checks SHA-256(PC pub) == pin. Once the user confirms, PC → {type:"paired", id}.</para>
/// <para>Session, on the pairing connection or any later one: phone → {type:"hello", id, n: 16
/// random bytes}; PC → {type:"hello", n: 16 random bytes}. The connection key is
/// HKDF(key, n phone ‖ n PC, "conn", 32 bytes). Then either side sends {type:"clip", c}: the text
/// in UTF-8 sealed with AES-256-GCM (ciphertext ‖ tag), associated data the phone Id, nonce
/// <see cref="SyncCrypto.Nonce"/>(1 from the PC or 2 from the phone, the sender's message number
/// from 0). A clip that does not open ends the connection.</para>
/// <para>Refusals are {type:"error", reason}: bad-token, expired, busy, declined, unknown; the PC
/// then closes the connection.</para>
/// <para>Discovery, on UDP <see cref="DiscoveryPort"/>: a paired phone sends {type:"discover", id}
/// and the PC answers {type:"here", pc, p}.</para>
/// </summary>
public sealed class ClipSyncServer : IDisposable
{
    public enum PairState { AwaitingPhone, Confirming, Paired, Failed, Expired }

    public const int DefaultDiscoveryPort = 47322;

    /// <summary>Clips not delivered to a phone within this time are dropped.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(3);

    private const byte FromPc = 1, FromPhone = 2;

    private readonly ClipSyncStore _store;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    private readonly object _sendGate = new();
    private readonly Dictionary<string, Link> _links = new();
    private readonly List<Queued> _queue = new();
    private PairingSession? _session;
    private TcpListener? _listener;
    private UdpClient? _udp;
    private bool _disposed;

    public ClipSyncServer(ClipSyncStore store, Func<DateTime>? clock)
    {
        _store = store;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public IPAddress Bind { get; set; } = IPAddress.Any;

    /// <summary>The UDP port that answers a paired phone looking for this PC; 0 turns it off.</summary>
    public int DiscoveryPort { get; set; } = DefaultDiscoveryPort;

    public string PcName { get; set; } = Environment.MachineName;

    /// <summary>The addresses the pairing payload offers the phone.</summary>
    public Func<IReadOnlyList<string>> Addresses { get; set; } = LocalAddresses;

    /// <summary>The TCP port listened on, known after <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    public IReadOnlyList<PairedPhone> Phones => _store.Phones;

    /// <summary>A clip from a paired phone; raised on that phone's connection thread.</summary>
    public event Action<PairedPhone, string>? ItemReceived;

    /// <summary>A phone was paired, unpaired, connected or disconnected.</summary>
    public event Action? Changed;

    /// <summary>Listens on <see cref="Bind"/> at the store's port; throws when the port is taken.</summary>
    public void Start()
    {
        if (_listener != null) return;
        var listener = new TcpListener(Bind, _store.Port);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "ClipSync accept" }.Start();
        if (DiscoveryPort != 0)
        {
            var udp = new UdpClient(new IPEndPoint(Bind, DiscoveryPort));
            _udp = udp;
            new Thread(() => Discover(udp)) { IsBackground = true, Name = "ClipSync discovery" }.Start();
        }
    }

    /// <summary>Queues the text for every paired phone and delivers it to those connected.</summary>
    public void Send(string text)
    {
        lock (_gate)
        {
            var now = _clock();
            foreach (var p in _store.Phones) _queue.Add(new Queued(p.Id, now, text));
        }
        Flush();
    }

    /// <summary>A new pairing code; the session it replaces can no longer pair.</summary>
    public PairingSession BeginPairing(TimeSpan validity)
    {
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var pub = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var payload = new PairingPayload(PcName, Addresses(), Port, SyncCrypto.B64(SyncCrypto.Random(16)), SyncCrypto.B64(SyncCrypto.Sha256(pub)));
        var session = new PairingSession(payload, ecdh, pub, _clock() + validity);
        PairingSession? old;
        lock (_gate) { old = _session; _session = session; }
        old?.Decision.TrySetResult(false);
        return session;
    }

    /// <summary>The user's answer to the current session's code; ignored unless it is Confirming.</summary>
    public void ConfirmPairing(bool accept)
    {
        PairingSession? s;
        lock (_gate) s = _session;
        if (s?.State == PairState.Confirming) s.Decision.TrySetResult(accept);
    }

    /// <summary>Ends the current session; a phone still waiting for confirmation is declined.</summary>
    public void EndPairing()
    {
        PairingSession? s;
        lock (_gate) { s = _session; _session = null; }
        s?.Decision.TrySetResult(false);
    }

    public bool IsConnected(string phoneId)
    {
        lock (_gate) return _links.ContainsKey(phoneId);
    }

    /// <summary>Forgets the phone and its key, drops its queued clips and closes its connection.</summary>
    public Task UnpairAsync(string phoneId) => Task.Run(() =>
    {
        _store.Remove(phoneId);
        Link? link;
        lock (_gate)
        {
            _links.Remove(phoneId, out link);
            _queue.RemoveAll(q => q.PhoneId == phoneId);
        }
        link?.Close();
        Changed?.Invoke();
    });

    public void Dispose()
    {
        List<Link> links;
        PairingSession? s;
        lock (_gate)
        {
            _disposed = true;
            links = _links.Values.ToList();
            _links.Clear();
            s = _session;
            _session = null;
        }
        _listener?.Stop();
        _udp?.Dispose();
        foreach (var l in links) l.Close();
        s?.Decision.TrySetResult(false);
    }

    private void Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true, Name = "ClipSync connection" }.Start();
            }
        }
        catch { } // the listener was stopped
    }

    /// <summary>One phone connection: pairing and/or hello, then clips until it closes or a clip fails to open.</summary>
    private void Serve(TcpClient client)
    {
        Link? link = null;
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            while (NativeFraming.Read(stream) is { } frame)
            {
                var msg = JsonNode.Parse(frame)!.AsObject();
                switch ((string?)msg["type"])
                {
                    case "pair" when link == null:
                        if (!Pair(stream, msg)) return;
                        break;
                    case "hello" when link == null:
                        link = Hello(client, stream, msg);
                        if (link == null) return;
                        Flush();
                        break;
                    case "clip" when link != null:
                        var text = Encoding.UTF8.GetString(SyncCrypto.Open(link.Key, SyncCrypto.Nonce(FromPhone, link.Received++),
                            Convert.FromBase64String((string)msg["c"]!), Encoding.UTF8.GetBytes(link.Phone.Id)));
                        ItemReceived?.Invoke(link.Phone, text);
                        break;
                    default:
                        return;
                }
            }
        }
        catch { } // a closed connection, a malformed message or a clip that does not open
        finally { if (link != null) Drop(link); }
    }

    /// <summary>Runs the pairing exchange; true once the phone is stored and told its Id.</summary>
    private bool Pair(Stream stream, JsonObject msg)
    {
        PairingSession? s;
        lock (_gate) s = _session;
        if (s == null) return Refuse(stream, "expired");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes((string?)msg["tok"] ?? ""), Encoding.UTF8.GetBytes(s.Payload.Token)))
            return Refuse(stream, "bad-token");
        if (_clock() > s.ExpiresUtc)
        {
            bool expire;
            lock (_gate) { expire = s.State == PairState.AwaitingPhone; if (expire) s.Set(PairState.Expired); }
            if (expire) s.Raise();
            return Refuse(stream, "expired");
        }
        var phonePub = Convert.FromBase64String((string)msg["pub"]!);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(phonePub, out _);
        var secret = s.Ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        var t = SyncCrypto.Sha256([.. Encoding.UTF8.GetBytes(s.Payload.Token), .. s.PublicKey, .. phonePub]);
        var key = SyncCrypto.Derive(secret, t, "key", 32);
        var code = (BinaryPrimitives.ReadUInt32BigEndian(SyncCrypto.Derive(secret, t, "code", 4)) % 1_000_000).ToString("D6");
        bool taken;
        lock (_gate)
        {
            // Only one phone can take a session.
            taken = s.State != PairState.AwaitingPhone || _session != s;
            if (!taken) s.Set(PairState.Confirming, (string?)msg["name"] ?? "?", code);
        }
        if (taken) return Refuse(stream, "busy");
        Write(stream, new JsonObject { ["type"] = "pairAck", ["pub"] = SyncCrypto.B64(s.PublicKey) });
        s.Raise();

        if (!s.Decision.Task.GetAwaiter().GetResult())
        {
            s.Set(PairState.Failed, failReason: "declined");
            s.Raise();
            return Refuse(stream, "declined");
        }
        var phone = new PairedPhone { Id = SyncCrypto.B64(SyncCrypto.Random(16)), Name = s.PhoneName!, Key = SyncCrypto.B64(key), PairedUtc = _clock() };
        try { Write(stream, new JsonObject { ["type"] = "paired", ["id"] = phone.Id }); }
        catch
        {
            s.Set(PairState.Failed, failReason: "disconnected");
            s.Raise();
            return false;
        }
        _store.Add(phone);
        s.Set(PairState.Paired);
        s.Raise();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Answers a paired phone's hello and makes its connection the phone's link.</summary>
    private Link? Hello(TcpClient client, Stream stream, JsonObject msg)
    {
        var id = (string?)msg["id"];
        var phone = _store.Phones.FirstOrDefault(p => p.Id == id);
        if (phone == null) { Refuse(stream, "unknown"); return null; }
        var nPhone = Convert.FromBase64String((string)msg["n"]!);
        var nPc = SyncCrypto.Random(16);
        Write(stream, new JsonObject { ["type"] = "hello", ["n"] = SyncCrypto.B64(nPc) });
        var link = new Link(client, stream, phone, SyncCrypto.Derive(Convert.FromBase64String(phone.Key), [.. nPhone, .. nPc], "conn", 32));
        Link? old;
        lock (_gate)
        {
            if (_disposed) return null;
            _links.Remove(phone.Id, out old);
            _links[phone.Id] = link;
        }
        old?.Close();
        Changed?.Invoke();
        return link;
    }

    /// <summary>Writes the queued clips of the connected phones, in order; drops those past <see cref="Keep"/>.</summary>
    private void Flush()
    {
        lock (_sendGate)
        {
            var due = new List<(Link Link, Queued Item)>();
            lock (_gate)
            {
                var now = _clock();
                _queue.RemoveAll(q => now - q.At > Keep);
                foreach (var q in _queue)
                    if (_links.TryGetValue(q.PhoneId, out var l)) due.Add((l, q));
                _queue.RemoveAll(q => _links.ContainsKey(q.PhoneId));
            }
            foreach (var (link, item) in due)
            {
                try
                {
                    lock (link.WriteLock)
                    {
                        var c = SyncCrypto.Seal(link.Key, SyncCrypto.Nonce(FromPc, link.Sent++), Encoding.UTF8.GetBytes(item.Text), Encoding.UTF8.GetBytes(link.Phone.Id));
                        Write(link.Stream, new JsonObject { ["type"] = "clip", ["c"] = SyncCrypto.B64(c) });
                    }
                }
                catch
                {
                    // Kept for the phone's next connection, within Keep.
                    link.Close();
                    lock (_gate) _queue.Add(item);
                }
            }
        }
    }

    private void Drop(Link link)
    {
        bool removed;
        lock (_gate) removed = _links.TryGetValue(link.Phone.Id, out var current) && current == link && _links.Remove(link.Phone.Id);
        link.Close();
        if (removed) Changed?.Invoke();
    }

    private void Discover(UdpClient udp)
    {
        while (true)
        {
            IPEndPoint? from = null;
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (SocketException) when (!_disposed) { continue; }
            catch { return; }
            try
            {
                var msg = JsonNode.Parse(data)?.AsObject();
                if ((string?)msg?["type"] != "discover" || !Phones.Any(p => p.Id == (string?)msg["id"])) continue;
                var reply = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = "here", ["pc"] = PcName, ["p"] = Port }.ToJsonString());
                udp.Send(reply, reply.Length, from);
            }
            catch { }
        }
    }

    private static bool Refuse(Stream stream, string reason)
    {
        Write(stream, new JsonObject { ["type"] = "error", ["reason"] = reason });
        return false;
    }

    private static void Write(Stream stream, JsonObject msg) => NativeFraming.Write(stream, msg.ToJsonString());

    /// <summary>The IPv4 addresses of the network interfaces that are up, loopback left out.</summary>
    private static IReadOnlyList<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .ToArray();

    /// <summary>What the pairing QR carries.</summary>
    public sealed record PairingPayload(string PcName, IReadOnlyList<string> Addresses, int Port, string Token, string Pin)
    {
        public string Encode() => new JsonObject
        {
            ["pc"] = PcName,
            ["a"] = new JsonArray(Addresses.Select(a => (JsonNode?)a).ToArray()),
            ["p"] = Port,
            ["tok"] = Token,
            ["pin"] = Pin
        }.ToJsonString();
    }

    /// <summary>One pairing code. Changed is raised on a connection thread, with no lock held.</summary>
    public sealed class PairingSession
    {
        internal PairingSession(PairingPayload payload, ECDiffieHellman ecdh, byte[] publicKey, DateTime expiresUtc)
        {
            Payload = payload;
            Ecdh = ecdh;
            PublicKey = publicKey;
            ExpiresUtc = expiresUtc;
        }

        internal ECDiffieHellman Ecdh { get; }
        internal byte[] PublicKey { get; }

        /// <summary>Set by ConfirmPairing, or to false when the session is ended or replaced.</summary>
        internal TaskCompletionSource<bool> Decision { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PairState State { get; private set; } = PairState.AwaitingPhone;

        /// <summary>The six digits both screens show, once a phone has connected.</summary>
        public string Code { get; private set; } = "";

        public string? PhoneName { get; private set; }
        public string? FailReason { get; private set; }
        public DateTime ExpiresUtc { get; }
        public PairingPayload Payload { get; }

        public event Action<PairingSession>? Changed;

        internal void Set(PairState state, string? phoneName = null, string? code = null, string? failReason = null)
        {
            State = state;
            PhoneName = phoneName ?? PhoneName;
            Code = code ?? Code;
            FailReason = failReason;
        }

        internal void Raise() => Changed?.Invoke(this);
    }

    private sealed record Queued(string PhoneId, DateTime At, string Text);

    private sealed class Link
    {
        public Link(TcpClient client, Stream stream, PairedPhone phone, byte[] key)
        {
            Client = client;
            Stream = stream;
            Phone = phone;
            Key = key;
        }

        public TcpClient Client { get; }
        public Stream Stream { get; }
        public PairedPhone Phone { get; }
        public byte[] Key { get; }
        public ulong Sent, Received;
        public readonly object WriteLock = new();

        public void Close()
        {
            try { Client.Close(); } catch { }
        }
    }
}
