/*
 * Encodes a cursor's position, shape, visibility and scale as a seven-byte little-endian
 * CursorInfo payload, and parses such payloads back. Parse also accepts the six-byte form that has
 * no scale byte.
 */
using System.Buffers.Binary;
using System.IO;

namespace DorvaVia.Core.Protocol;

public readonly record struct CursorPacket(int X, int Y, byte Shape, bool Visible, byte Scale = 100)
{
    private const int Size = 2 + 2 + 1 + 1 + 1;
    private const int MinSize = 2 + 2 + 1 + 1;

    public Message ToMessage()
    {
        byte[] payload = new byte[Size];
        // X and Y are clamped into the unsigned 16-bit range before writing, so X = -5 is sent as
        // 0 and X = 70000 as 65535.
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)Math.Min(Math.Max(X, 0), ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2), (ushort)Math.Min(Math.Max(Y, 0), ushort.MaxValue));
        payload[4] = Shape;
        payload[5] = (byte)(Visible ? 1 : 0);
        payload[6] = Scale;
        return new Message(MessageType.CursorInfo, payload);
    }

    public static CursorPacket Parse(ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < MinSize) throw new InvalidDataException("Cursor packet too short.");
        var span = payload.Span;
        // A missing scale byte, or one outside 1..100 such as 0 or 150, becomes 100.
        byte scale = payload.Length >= Size && span[6] is >= 1 and <= 100 ? span[6] : (byte)100;
        return new CursorPacket(
            BinaryPrimitives.ReadUInt16LittleEndian(span),
            BinaryPrimitives.ReadUInt16LittleEndian(span[2..]),
            span[4],
            (span[5] & 0x01) != 0,
            scale);
    }
}
