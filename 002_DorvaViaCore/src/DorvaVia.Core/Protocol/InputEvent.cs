using System;
using System.Buffers.Binary;
using System.IO;

namespace DorvaVia.Core.Protocol;

/// <summary>
/// A keyboard/mouse event forwarded from the controlling machine to the
/// controlled one. Coordinates are normalized (0..65535) so the two
/// machines can have different resolutions/DPI.
/// </summary>
public readonly record struct InputEvent(InputKind Kind, int X, int Y, int Data)
{
    // 1 (kind) + 4 (x) + 4 (y) + 4 (data) = 13 bytes.
    private const int Size = 13;

    public Message ToMessage()
    {
        // Layout: kind at offset 0, then X, Y and Data as little-endian Int32 at offsets 1, 5 and
        // 9. Parse must read the same offsets.
        var buffer = new byte[Size];
        buffer[0] = (byte)Kind;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(1), X);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(5), Y);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(9), Data);
        return new Message(MessageType.Input, buffer);
    }

    public static InputEvent Parse(ReadOnlyMemory<byte> payload)
    {
        // Only shorter payloads are rejected; extra trailing bytes are ignored.
        if (payload.Length < Size) throw new InvalidDataException("Input event too short.");

        var span = payload.Span;
        // Any byte value becomes a kind here, defined or not.
        var kind = (InputKind)span[0];
        int x = BinaryPrimitives.ReadInt32LittleEndian(span[1..]);
        int y = BinaryPrimitives.ReadInt32LittleEndian(span[5..]);
        int data = BinaryPrimitives.ReadInt32LittleEndian(span[9..]);
        return new InputEvent(kind, x, y, data);
    }
}
