/*
 * Defines the chat packet format: the four-byte magic prefix followed by the record serialized
 * with web JSON settings. Message and Decode apply the same text rules, so every decoded message
 * meets the sender's limits.
 */
using System.Text;
using System.Text.Json;

namespace DokuView.Services;

internal sealed record ChatWire(int Version, string Kind, string? Text)
{
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters.
    /// </summary>
    internal const int MaxTextBytes = 2048;
    internal static ChatWire Hello => new(1, "hello", null);
    internal static ChatWire? Message(string? text)
        => string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) > MaxTextBytes
            ? null : new(1, "message", text);
    internal byte[] Encode() => [.. Magic, .. JsonSerializer.SerializeToUtf8Bytes(this, Json)];
    internal static bool HasMagic(ReadOnlySpan<byte> packet) => packet.StartsWith(Magic);
    internal static ChatWire? Decode(ReadOnlySpan<byte> packet)
    {
        // The packet size limit (2048 × 6 + 128 bytes) is checked before any JSON is parsed.
        if (!HasMagic(packet) || packet.Length > MaxTextBytes * 6 + 128) return null; // the encoder may write each text byte as a six-byte \uXXXX escape
        try
        {
            var item = JsonSerializer.Deserialize<ChatWire>(packet[Magic.Length..], Json);
            // The version must be 1. A hello must carry no text, and a message is checked again
            // with Message, which rejects empty or oversized text.
            return item?.Version != 1 ? null : item.Kind switch
            {
                "hello" => item.Text is null ? item : null,
                "message" => Message(item.Text) is null ? null : item,
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }
    static readonly byte[] Magic = "DVCH"u8.ToArray();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
