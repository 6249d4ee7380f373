// STAND-IN: the phone side of clipboard sync. The real peer is the phone app (an outside host
// that cannot be had here). This one speaks the protocol ClipSyncServer describes, written from
// that description and not from the server's classes, so a mismatch between the two shows.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BravoVel.Stubs;

/// <summary>One phone: pairs from a QR payload, reconnects with its Id and key, sends and receives clips.</summary>
public sealed class PhonePeer : IDisposable
{
    private const byte FromPc = 1, FromPhone = 2;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private byte[] _connKey = [];
    private ulong _sent, _received;

    public PhonePeer(string name) => Name = name;

    public string Name { get; }

    /// <summary>The six digits this phone shows while the PC asks to confirm.</summary>
    public string Code { get; private set; } = "";

    public string? Id { get; private set; }
    public byte[]? Key { get; private set; }

    /// <summary>
    /// Pairs with the PC the payload names, dialling <paramref name="host"/> or else the payload's
    /// first address. Null once paired and connected, else the PC's reason for refusing.
    /// </summary>
    public string? Pair(string payload, string? host = null, Action<string>? onCode = null)
    {
        var p = JsonNode.Parse(payload)!.AsObject();
        var tok = (string)p["tok"]!;
        Connect(host ?? (string)p["a"]![0]!, (int)p["p"]!);
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var myPub = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        Write(new JsonObject { ["type"] = "pair", ["tok"] = tok, ["name"] = Name, ["pub"] = Convert.ToBase64String(myPub) });
        var ack = Read();
        if ((string?)ack?["type"] != "pairAck") return Reason(ack);
        var pcPub = Convert.FromBase64String((string)ack!["pub"]!);
        if (!SHA256.HashData(pcPub).AsSpan().SequenceEqual(Convert.FromBase64String((string)p["pin"]!)))
            throw new InvalidDataException("The PC's key is not the one the QR code names");
        using var pc = ECDiffieHellman.Create();
        pc.ImportSubjectPublicKeyInfo(pcPub, out _);
        var secret = ecdh.DeriveRawSecretAgreement(pc.PublicKey);
        var t = SHA256.HashData([.. Encoding.UTF8.GetBytes(tok), .. pcPub, .. myPub]);
        var key = Hkdf(secret, t, "key", 32);
        Code = (BinaryPrimitives.ReadUInt32BigEndian(Hkdf(secret, t, "code", 4)) % 1_000_000).ToString("D6");
        onCode?.Invoke(Code);
        var paired = Read();
        if ((string?)paired?["type"] != "paired") return Reason(paired);
        Id = (string)paired!["id"]!;
        Key = key;
        return Hello();
    }

    /// <summary>Connects again as an already paired phone; null once connected, else the reason.</summary>
    public string? Reconnect(string host, int port, string id, byte[] key)
    {
        Connect(host, port);
        Id = id;
        Key = key;
        return Hello();
    }

    /// <summary>The clip frame for the text, sealed under this connection's key.</summary>
    public JsonObject Clip(string text)
    {
        var nonce = Nonce(FromPhone, _sent++);
        var plain = Encoding.UTF8.GetBytes(text);
        var sealedBytes = new byte[plain.Length + 16];
        using var gcm = new AesGcm(_connKey, 16);
        gcm.Encrypt(nonce, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), Encoding.UTF8.GetBytes(Id!));
        return new JsonObject { ["type"] = "clip", ["c"] = Convert.ToBase64String(sealedBytes) };
    }

    public void SendClip(string text) => Write(Clip(text));

    /// <summary>The next clip from the PC; null when the PC closed the connection.</summary>
    public string? ReceiveClip()
    {
        var m = Read();
        if (m == null) return null;
        if ((string?)m["type"] != "clip") throw new InvalidDataException("Expected a clip: " + m.ToJsonString());
        var sealedBytes = Convert.FromBase64String((string)m["c"]!);
        var plain = new byte[sealedBytes.Length - 16];
        using var gcm = new AesGcm(_connKey, 16);
        gcm.Decrypt(Nonce(FromPc, _received++), sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), plain, Encoding.UTF8.GetBytes(Id!));
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>One frame: u32 little-endian length, then UTF-8 JSON.</summary>
    public void Write(JsonObject message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToJsonString());
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)data.Length);
        _stream!.Write(header);
        _stream.Write(data);
        _stream.Flush();
    }

    public void Dispose() => _client?.Dispose();

    private JsonObject? Read()
    {
        var header = new byte[4];
        try { _stream!.ReadExactly(header); }
        catch (EndOfStreamException) { return null; }
        var data = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)];
        _stream.ReadExactly(data);
        return JsonNode.Parse(data)!.AsObject();
    }

    private void Connect(string host, int port)
    {
        _client?.Dispose();
        // A PC that never answers fails the caller rather than leaving it waiting.
        _client = new TcpClient(host, port) { ReceiveTimeout = 30_000 };
        _stream = _client.GetStream();
    }

    private string? Hello()
    {
        var n = RandomNumberGenerator.GetBytes(16);
        Write(new JsonObject { ["type"] = "hello", ["id"] = Id, ["n"] = Convert.ToBase64String(n) });
        var reply = Read();
        if ((string?)reply?["type"] != "hello") return Reason(reply);
        _connKey = Hkdf(Key!, [.. n, .. Convert.FromBase64String((string)reply!["n"]!)], "conn", 32);
        _sent = _received = 0;
        return null;
    }

    private static string Reason(JsonObject? m) => m == null ? "closed" : (string?)m["reason"] ?? m.ToJsonString();

    private static byte[] Hkdf(byte[] secret, byte[] salt, string info, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, length, salt, Encoding.UTF8.GetBytes(info));

    private static byte[] Nonce(byte direction, ulong counter)
    {
        var n = new byte[12];
        n[0] = direction;
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), counter);
        return n;
    }
}
