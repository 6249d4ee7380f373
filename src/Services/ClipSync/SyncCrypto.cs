using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BravoVel.Desktop.Services.ClipSync;

/// <summary>
/// The primitives of the clip-sync protocol (see <see cref="ClipSyncServer"/>): random bytes,
/// Base64, SHA-256, HKDF-SHA256 and AES-256-GCM with a counter nonce.
/// </summary>
public static class SyncCrypto
{
    public static byte[] Random(int n) => RandomNumberGenerator.GetBytes(n);

    public static string B64(byte[] b) => Convert.ToBase64String(b);

    public static byte[] Sha256(byte[] b) => SHA256.HashData(b);

    public static string Hex(byte[] b) => Convert.ToHexString(b);

    /// <summary>HKDF-SHA256 of the secret, salted, for one named purpose.</summary>
    public static byte[] Derive(byte[] secret, byte[] salt, string info, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, length, salt, Encoding.UTF8.GetBytes(info));

    /// <summary>
    /// The GCM nonce of message <paramref name="counter"/> in one direction of a connection:
    /// the direction byte, three zero bytes, then the counter big-endian. Each connection has a
    /// key of its own, so a nonce never repeats under one key.
    /// </summary>
    public static byte[] Nonce(byte direction, ulong counter)
    {
        var n = new byte[12];
        n[0] = direction;
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), counter);
        return n;
    }

    /// <summary>AES-256-GCM: the ciphertext followed by the 16-byte tag.</summary>
    public static byte[] Seal(byte[] key, byte[] nonce, byte[] plain, byte[] aad)
    {
        var sealedBytes = new byte[plain.Length + 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), aad);
        return sealedBytes;
    }

    /// <summary>The plaintext; throws when the message was altered or sealed under another key.</summary>
    public static byte[] Open(byte[] key, byte[] nonce, byte[] sealedBytes, byte[] aad)
    {
        if (sealedBytes.Length < 16) throw new CryptographicException("Message too short");
        var plain = new byte[sealedBytes.Length - 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(nonce, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), plain, aad);
        return plain;
    }
}
