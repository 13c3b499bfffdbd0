using System;

namespace DorvaVia.Core.Protocol;

/// <summary>
/// Addressing wrapper for group traffic. A gidi-to-gidi relay reads only this
/// header and forwards the inner bytes verbatim, so the group key — which never leaves the
/// members — keeps its end-to-end confidentiality and integrity.
/// </summary>
public static class GroupEnvelope
{
    public static bool Carries(MessageType type) =>
        type is MessageType.GroupJoin or MessageType.GroupPeer
             or MessageType.GroupFile or MessageType.GroupClip or MessageType.GroupOffer;

    public static Message Wrap(string group, string peer, Message inner)
    {
        byte[] groupBytes = System.Text.Encoding.UTF8.GetBytes(group);
        byte[] peerBytes = System.Text.Encoding.UTF8.GetBytes(peer);
        if (groupBytes.Length > 255 || peerBytes.Length > 255) throw new ArgumentException("ID too long for a group envelope.");

        byte[] body = new byte[3 + groupBytes.Length + peerBytes.Length + inner.Payload.Length];
        int offset = 0;
        body[offset++] = (byte)groupBytes.Length;
        groupBytes.CopyTo(body, offset);
        offset += groupBytes.Length;
        body[offset++] = (byte)peerBytes.Length;
        peerBytes.CopyTo(body, offset);
        offset += peerBytes.Length;
        body[offset++] = (byte)inner.Type;
        inner.Payload.CopyTo(body.AsMemory(offset));
        return new Message(MessageType.GroupFile, body);
    }

    /// <summary>Reads only the addressing. A member's gidi relays <paramref name="inner"/> verbatim.</summary>
    public static bool TryRead(ReadOnlyMemory<byte> payload, out string group, out string peer, out Message inner)
    {
        group = peer = ""; inner = default;
        ReadOnlySpan<byte> span = payload.Span;
        int offset = 0;
        if (span.Length < 3) return false;
        int groupLength = span[offset++];
        if (span.Length < offset + groupLength + 2) return false;
        group = System.Text.Encoding.UTF8.GetString(span.Slice(offset, groupLength).ToArray()); offset += groupLength;
        int peerLength = span[offset++];
        if (span.Length < offset + peerLength + 1) return false;
        peer = System.Text.Encoding.UTF8.GetString(span.Slice(offset, peerLength).ToArray()); offset += peerLength;
        var kind = (MessageType)span[offset++];
        if (group.Length == 0 || peer.Length == 0 || Carries(kind)) return false;
        inner = new Message(kind, payload[offset..]);
        return true;
    }
}
