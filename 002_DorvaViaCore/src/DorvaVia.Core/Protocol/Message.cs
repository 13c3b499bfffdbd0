using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace DorvaVia.Core.Protocol;

/// <summary>
/// A protocol message = 1 byte type + payload. Framing happens on the stream.
/// </summary>
public readonly record struct Message(MessageType Type, ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are shared by FromJson and ReadJson,
    /// so both ends agree on property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static Message Empty(MessageType type) => new(type, ReadOnlyMemory<byte>.Empty);

    public static Message FromJson<T>(MessageType type, T value) =>
        new(type, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions));

    /// <summary>
    /// Gives null when the payload is the JSON literal null; empty or malformed payloads throw
    /// JsonException.
    /// </summary>
    public T? ReadJson<T>() => JsonSerializer.Deserialize<T>(Payload.Span, JsonOptions);

    /// <summary>Serializes the message: type + payload bytes.</summary>
    public byte[] ToBytes()
    {
        var buffer = new byte[1 + Payload.Length];
        buffer[0] = (byte)Type;
        Payload.CopyTo(buffer.AsMemory(1));
        return buffer;
    }

    /// <summary>Parses a message from bytes (without the length header).</summary>
    public static Message FromBytes(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length < 1) throw new InvalidDataException("Empty message.");
        // The payload is a slice of the caller's buffer, not a copy; a one-byte message yields an
        // empty payload.
        return new Message((MessageType)bytes.Span[0], bytes[1..]);
    }
}
