namespace DorvaVia.Core.Protocol;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Encodes and decodes <see cref="MessageType.FileData"/>: one piece of a
/// transfer's body. The transfer identifier ties every chunk to its transfer, and
/// the sequence carries its position.
/// </summary>
public readonly record struct FileChunk(int TransferId, int Sequence,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// Two little-endian int32s: the transfer identifier at offset 0 and the sequence at offset 4.
    /// </summary>
    private const int HeaderSize = 8;

    public Message ToMessage()
    {
        var payload = new byte[HeaderSize + Data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload, TransferId);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(sizeof(int)), Sequence);
        Data.CopyTo(payload.AsMemory(HeaderSize));
        return new Message(MessageType.FileData, payload);
    }

    public static FileChunk Parse(ReadOnlyMemory<byte> payload)
    {
        // An empty body is accepted; only the 8-byte header is required.
        if (payload.Length < HeaderSize)
            throw new InvalidDataException("File chunk too short.");

        var span = payload.Span;
        var transfer = BinaryPrimitives.ReadInt32LittleEndian(span);
        var sequence = BinaryPrimitives.ReadInt32LittleEndian(span[sizeof(int)..]);
        // The data is a slice of the payload, so it shares that buffer rather than owning a copy.
        return new FileChunk(transfer, sequence, payload[HeaderSize..]);
    }
}
