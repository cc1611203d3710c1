/*
 * Pairs two peers who know the same code and PIN. Each side makes a P-256 key pair and derives an
 * auth key from the PIN with PBKDF2, salted by the code. It publishes its public key with an HMAC
 * proof that ties its role to that key. Complete checks the peer's proof under the opposite role,
 * then derives an AES key by ECDH. Encrypt and Decrypt work only after Complete succeeds.
 */
using System.Security.Cryptography;
using System.Text;

namespace DokuView.Services;

public sealed class CryptoSession : IDisposable
{
    readonly ECDiffieHellman _ecdh;
    readonly byte[] _authKey;
    readonly string _role;
    /// <summary>
    /// Null until Complete succeeds; Encrypt and Decrypt throw while it is null.
    /// </summary>
    byte[]? _sharedKey;

    public string PublicKey { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the auth key, equal on both sides only when code and PIN match.
    /// </summary>
    public string Verifier { get; }
    public string Proof { get; }

    public CryptoSession(string code, string pin, string role)
    {
        if (role is not ("host" or "guest")) throw new ArgumentOutOfRangeException(nameof(role));
        _role = role; _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = _ecdh.ExportSubjectPublicKeyInfo();
        PublicKey = Convert.ToBase64String(publicKey);
        // PBKDF2-SHA256 with 100,000 iterations gives a 32-byte key; the salt is "DokuView:" plus
        // the code.
        _authKey = Rfc2898DeriveBytes.Pbkdf2(pin, Encoding.UTF8.GetBytes("DokuView:" + code), 100_000,
            HashAlgorithmName.SHA256, 32);
        Verifier = Convert.ToHexString(SHA256.HashData(_authKey)).ToLowerInvariant();
        Proof = Convert.ToBase64String(HMACSHA256.HashData(_authKey, ProofPayload(role, publicKey)));
    }

    public void Complete(string peerPublicKey, string peerProof)
    {
        var key = Convert.FromBase64String(peerPublicKey);
        // A host checks "guest:" plus the peer key, and a guest checks "host:". A proof made with
        // another PIN or code, or sent back under the same role, fails.
        var expected = HMACSHA256.HashData(_authKey, ProofPayload(_role == "host" ? "guest" : "host", key));
        var actual = Convert.FromBase64String(peerProof);
        // On a mismatch the method throws before deriving a key, so the session stays unusable.
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            throw new CryptographicException("The remote identity could not be verified.");
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(key, out _);
        // The result is the SHA-256 hash of the ECDH secret: 32 bytes, used as an AES-256 key.
        _sharedKey = _ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
    }

    public byte[] Encrypt(ReadOnlySpan<byte> plain)
    {
        if (_sharedKey is null) throw new InvalidOperationException("Secure session is not ready.");
        // A fresh random 12-byte nonce for each packet keeps nonces from repeating under the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(_sharedKey, 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        // Layout: byte 0 is version 1, bytes 1–12 the nonce, 13–28 the tag, and 29 onward the
        // ciphertext; a 5-byte plaintext gives a 34-byte packet.
        var packet = new byte[1 + nonce.Length + tag.Length + cipher.Length];
        packet[0] = 1; nonce.CopyTo(packet.AsSpan(1)); tag.CopyTo(packet.AsSpan(13)); cipher.CopyTo(packet.AsSpan(29));
        return packet;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> packet)
    {
        if (_sharedKey is null) throw new InvalidOperationException("Secure session is not ready.");
        // A packet needs the 29-byte header plus at least one ciphertext byte, and version byte 1.
        if (packet.Length < 30 || packet[0] != 1) throw new CryptographicException("Invalid encrypted packet.");
        var plain = new byte[packet.Length - 29];
        using var gcm = new AesGcm(_sharedKey, 16);
        // A wrong key or altered bytes fail the tag check, and AesGcm throws a
        // CryptographicException.
        gcm.Decrypt(packet.Slice(1, 12), packet.Slice(29), packet.Slice(13, 16), plain);
        return plain;
    }

    static byte[] ProofPayload(string role, byte[] publicKey)
    {
        var prefix = Encoding.UTF8.GetBytes(role + ":");
        var payload = new byte[prefix.Length + publicKey.Length];
        prefix.CopyTo(payload, 0); publicKey.CopyTo(payload, prefix.Length); return payload;
    }

    public void Dispose()
    {
        _ecdh.Dispose();
        // Zeroes the auth key and shared key once the session is disposed.
        CryptographicOperations.ZeroMemory(_authKey);
        if (_sharedKey is not null) CryptographicOperations.ZeroMemory(_sharedKey);
    }
}
