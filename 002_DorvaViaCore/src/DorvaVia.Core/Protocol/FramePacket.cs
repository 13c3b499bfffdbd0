namespace DorvaVia.Core.Protocol;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Encodes and decodes <see cref="MessageType.Frame"/>: one rectangle of the
/// screen, or one piece of it.
/// <para>The header carries both the full screen's dimensions and the rectangle's
/// position within it.</para>
/// </summary>
public readonly record struct FramePacket(int Width, int Height, FrameCodec Codec,
    int X, int Y, int RectWidth, int RectHeight, ReadOnlyMemory<byte> Data,
    bool MoreFollows = false)
{
    /// <summary>
    /// 13 bytes: width at offset 0, height at 2, codec at 4, then x, y, rectangle width and
    /// rectangle height at 5, 7, 9 and 11.
    /// </summary>
    private const int HeaderSize = 6 * sizeof(ushort) + sizeof(byte);

    /// <summary>
    /// The top bit of the codec byte. A codec number is one of a few values, so
    /// the header has room to say that more of the same frame follows.
    /// </summary>
    private const byte MoreFollowsBit = 0x80;

    /// <summary>
    /// Whether this rectangle is the whole screen rather than part of a larger
    /// change.
    /// </summary>
    public bool IsKeyFrame => RectWidth == Width && RectHeight == Height;

    public Message ToMessage()
    {
        var payload = new byte[HeaderSize + Data.Length];
        // Every size and position must fit in 0-65535, because the cast keeps only the low 16
        // bits. For example, 70000 would go out as 4464.
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)Width);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2), (ushort)Height);
        // Codec values must stay below 0x80, or they would collide with the flag bit.
        payload[4] = (byte)((byte)Codec | (MoreFollows ? MoreFollowsBit : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(5), (ushort)X);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(7), (ushort)Y);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(9), (ushort)RectWidth);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(11), (ushort)RectHeight);
        Data.CopyTo(payload.AsMemory(HeaderSize));
        return new Message(MessageType.Frame, payload);
    }

    public static FramePacket Parse(ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < HeaderSize)
            throw new InvalidDataException("Frame too short.");

        var span = payload.Span;
        var width = BinaryPrimitives.ReadUInt16LittleEndian(span);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
        // The flag is masked off so that the codec comes through unchanged. For example, a byte of
        // 0x81 reads as codec 1 with MoreFollows set.
        var codec = (FrameCodec)(span[4] & ~MoreFollowsBit);
        var x = BinaryPrimitives.ReadUInt16LittleEndian(span[5..]);
        var y = BinaryPrimitives.ReadUInt16LittleEndian(span[7..]);
        var rectWidth = BinaryPrimitives.ReadUInt16LittleEndian(span[9..]);
        var rectHeight = BinaryPrimitives.ReadUInt16LittleEndian(span[11..]);
        return new FramePacket(width, height, codec, x, y, rectWidth, rectHeight,
            payload[HeaderSize..], (span[4] & MoreFollowsBit) != 0);
    }
}
