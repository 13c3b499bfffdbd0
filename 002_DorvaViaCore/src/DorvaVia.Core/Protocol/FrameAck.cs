namespace DorvaVia.Core.Protocol;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Encodes and decodes <see cref="MessageType.FrameAck"/>: the receiving device
/// telling the sender how far in the screen's sequence it has now caught up.
/// </summary>
public readonly record struct FrameAck(uint Shown)
{
    /// <summary>
    /// Shown travels as four little-endian bytes.
    /// </summary>
    private const int Size = sizeof(uint);

    public Message ToMessage()
    {
        var payload = new byte[Size];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, Shown);
        return new Message(MessageType.FrameAck, payload);
    }

    public static FrameAck Parse(ReadOnlyMemory<byte> payload)
    {
        // Any bytes after the first four are ignored.
        if (payload.Length < Size)
            throw new InvalidDataException("Frame ack too short.");
        return new FrameAck(BinaryPrimitives.ReadUInt32LittleEndian(payload.Span));
    }
}
