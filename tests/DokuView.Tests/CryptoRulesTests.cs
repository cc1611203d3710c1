/*
 * Checks the pairing crypto and the chat packet format without a relay. Pair builds two
 * CryptoSession objects from the same code and PIN and completes each with the other's public key
 * and proof, and H264RelayTransportTests reuses it. Data must then decrypt in both directions, a
 * flipped bit must throw, and a wrong PIN must give a different verifier and fail at Complete.
 * ChatWire packets must round-trip, and a wrong header, version or kind, empty text or oversize
 * text must decode to null.
 */
using System.Security.Cryptography;
using DokuView.Services;
using Xunit;

namespace DokuView.Tests;

public class CryptoRulesTests
{
    internal static (CryptoSession Host, CryptoSession Guest) Pair(string code, string pin)
    {
        var host = new CryptoSession(code, pin, "host");
        var guest = new CryptoSession(code, pin, "guest");
        host.Complete(guest.PublicKey, guest.Proof);
        guest.Complete(host.PublicKey, host.Proof);
        return (host, guest);
    }

    [Fact]
    public void SamePinDecryptsBothWaysWrongPinOrTamperingFails()
    {
        var (host, guest) = Pair("123456789", "000111");
        Assert.Equal(host.Verifier, guest.Verifier);
        Assert.Equal("a"u8.ToArray(), guest.Decrypt(host.Encrypt("a"u8)));
        Assert.Equal("b"u8.ToArray(), host.Decrypt(guest.Encrypt("b"u8)));
        var tampered = host.Encrypt("secret"u8);
        // Flipping the lowest bit of the final byte is enough for Decrypt to refuse the whole
        // message.
        tampered[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => guest.Decrypt(tampered));
        using var intruder = new CryptoSession("123456789", "999999", "guest");
        using var victim = new CryptoSession("123456789", "000111", "host");
        Assert.NotEqual(victim.Verifier, intruder.Verifier);
        Assert.ThrowsAny<CryptographicException>(() => victim.Complete(intruder.PublicKey, intruder.Proof));
    }

    [Fact]
    public void ChatWireRoundTripsAndRefusesMalformedPackets()
    {
        var message = ChatWire.Decode(ChatWire.Message("ciao")!.Encode());
        Assert.Equal(("message", "ciao"), (message!.Kind, message.Text));
        Assert.Equal("hello", ChatWire.Decode(ChatWire.Hello.Encode())!.Kind);
        // Each repeat is 7 UTF-8 bytes (2 + 4 + 1) and 4 UTF-16 chars, so MaxTextBytes / 7 repeats
        // stay within MaxTextBytes bytes while mixing an accent, a surrogate pair and a markup
        // character.
        var accented = string.Concat(Enumerable.Repeat("è😀<", ChatWire.MaxTextBytes / 7));
        Assert.Equal(accented, ChatWire.Decode(ChatWire.Message(accented)!.Encode())?.Text);
        static byte[] Raw(string json) => [.. "DVCH"u8, .. System.Text.Encoding.UTF8.GetBytes(json)];
        Assert.Null(ChatWire.Decode([.. "XXXX"u8, .. ChatWire.Hello.Encode()[4..]]));
        Assert.Null(ChatWire.Decode(Raw("""{"version":2,"kind":"hello"}""")));
        Assert.Null(ChatWire.Decode(Raw("""{"version":1,"kind":"file","text":"x"}""")));
        Assert.Null(ChatWire.Decode(Raw("""{"version":1,"kind":"message","text":""}""")));
        Assert.Null(ChatWire.Decode(Raw($$"""{"version":1,"kind":"message","text":"{{new string('x', ChatWire.MaxTextBytes + 1)}}"}""")));
    }
}
