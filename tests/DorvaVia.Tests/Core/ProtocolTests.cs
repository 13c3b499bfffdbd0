using System.IO;
using DorvaVia.Core.Protocol;
using Xunit;

namespace DorvaVia.Tests.Core;

public class ProtocolTests
{
    private static Message Wire(Message message) => Message.FromBytes(message.ToBytes());

    [Fact]
    public void FramePacketKeepsItsRectangleAndMoreFollows()
    {
        var sent = new FramePacket(1920, 1080, FrameCodec.Jpeg, 64, 32, 128, 96, new byte[] { 1, 2, 3 }, MoreFollows: true);
        var message = Wire(sent.ToMessage());
        var back = FramePacket.Parse(message.Payload);

        Assert.Equal(MessageType.Frame, message.Type);
        Assert.Equal((1920, 1080, FrameCodec.Jpeg, 64, 32, 128, 96, true), (back.Width, back.Height, back.Codec, back.X, back.Y, back.RectWidth, back.RectHeight, back.MoreFollows));
        Assert.Equal(new byte[] { 1, 2, 3 }, back.Data.ToArray());
        Assert.False(back.IsKeyFrame);
        Assert.Throws<InvalidDataException>(() => FramePacket.Parse(new byte[12]));
    }

    [Fact]
    public void SmallBinaryPayloadsRoundTrip()
    {
        Assert.Equal(4_000_000_000u, FrameAck.Parse(Wire(new FrameAck(4_000_000_000u).ToMessage()).Payload).Shown);

        var input = new InputEvent(InputKind.MouseDown, 30000, 65535, (int)MouseButton.Right);
        Assert.Equal(input, InputEvent.Parse(Wire(input.ToMessage()).Payload));

        var chunk = FileChunk.Parse(Wire(new FileChunk(9, 3, new byte[] { 7, 8 }).ToMessage()).Payload);
        Assert.Equal((9, 3), (chunk.TransferId, chunk.Sequence));
        Assert.Equal(new byte[] { 7, 8 }, chunk.Data.ToArray());
    }

    [Fact]
    public void CursorClampsPositionAndFallsBackToFullScale()
    {
        var cursor = CursorPacket.Parse(new CursorPacket(-5, 70000, 3, true, 50).ToMessage().Payload);
        Assert.Equal((0, 65535, (byte)3, true, (byte)50), (cursor.X, cursor.Y, cursor.Shape, cursor.Visible, cursor.Scale));

        // An older host sends no scale byte, and zero is no scale at all.
        Assert.Equal(100, CursorPacket.Parse(new byte[] { 1, 0, 2, 0, 0, 1 }).Scale);
        Assert.Equal(100, CursorPacket.Parse(new byte[] { 1, 0, 2, 0, 0, 1, 0 }).Scale);
    }

    [Fact]
    public void GroupEnvelopeCarriesAddressAndInner()
    {
        var chunk = new FileChunk(4, 0, new byte[] { 5 }).ToMessage();
        var wrapped = Wire(GroupEnvelope.Wrap("group1", "peer2", chunk));

        Assert.True(GroupEnvelope.TryRead(wrapped.Payload, out var group, out var peer, out var inner));
        Assert.Equal(("group1", "peer2", MessageType.FileData), (group, peer, inner.Type));
        Assert.Equal(chunk.Payload.ToArray(), inner.Payload.ToArray());
        Assert.False(GroupEnvelope.TryRead(wrapped.Payload[..4], out _, out _, out _));
        // Group traffic is never nested inside an envelope.
        Assert.False(GroupEnvelope.TryRead(GroupEnvelope.Wrap("g", "p", Message.Empty(MessageType.GroupJoin)).Payload, out _, out _, out _));
        Assert.Throws<ArgumentException>(() => GroupEnvelope.Wrap(new string('g', 256), "p", chunk));
    }

    [Fact]
    public void TextClipboardAcceptsOnlyWellFormedMessages()
    {
        string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N"), r = Guid.NewGuid().ToString("N");
        var text = new TextClipboardMessage(TextClipboardProtocol.Text, a, b, r, "سلام");
        var back = Wire(Message.FromJson(MessageType.TextClipboard, text)).ReadJson<TextClipboardMessage>()!;

        Assert.True(TextClipboardProtocol.IsValid(back));
        Assert.True(TextClipboardProtocol.IsValid(new TextClipboardMessage(TextClipboardProtocol.Hello, a)));
        Assert.False(TextClipboardProtocol.IsValid(text with { PeerSession = null }));
        Assert.False(TextClipboardProtocol.IsValid(text with { Text = "a\0b" }));
        Assert.False(TextClipboardProtocol.IsValid(text with { Text = "\uD800" }));
        Assert.False(TextClipboardProtocol.IsValid(text with { Text = new string('x', TextClipboardProtocol.MaxTextLength + 1) }));
        Assert.False(TextClipboardProtocol.IsValid(new TextClipboardMessage(TextClipboardProtocol.Ack, a, b, r, "x")));
    }

    [Fact]
    public void AnEmptyMessageIsRejected()
    {
        Assert.Throws<InvalidDataException>(() => Message.FromBytes(ReadOnlyMemory<byte>.Empty));
    }
}
