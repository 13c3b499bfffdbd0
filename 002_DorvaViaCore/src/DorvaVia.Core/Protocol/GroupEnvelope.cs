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
        byte[] g = System.Text.Encoding.UTF8.GetBytes(group);
        byte[] p = System.Text.Encoding.UTF8.GetBytes(peer);
        if (g.Length > 255 || p.Length > 255) throw new ArgumentException("ID too long for a group envelope.");

        byte[] body = new byte[3 + g.Length + p.Length + inner.Payload.Length];
        int o = 0;
        body[o++] = (byte)g.Length;
        g.CopyTo(body, o);
        o += g.Length;
        body[o++] = (byte)p.Length;
        p.CopyTo(body, o);
        o += p.Length;
        body[o++] = (byte)inner.Type;
        inner.Payload.CopyTo(body.AsMemory(o));
        return new Message(MessageType.GroupFile, body);
    }

    /// <summary>Reads only the addressing. A member's gidi relays <paramref name="inner"/> verbatim.</summary>
    public static bool TryRead(ReadOnlyMemory<byte> payload, out string group, out string peer, out Message inner)
    {
        group = peer = ""; inner = default;
        ReadOnlySpan<byte> b = payload.Span;
        int o = 0;
        if (b.Length < 3) return false;
        int gl = b[o++];
        if (b.Length < o + gl + 2) return false;
        group = System.Text.Encoding.UTF8.GetString(b.Slice(o, gl).ToArray()); o += gl;
        int pl = b[o++];
        if (b.Length < o + pl + 1) return false;
        peer = System.Text.Encoding.UTF8.GetString(b.Slice(o, pl).ToArray()); o += pl;
        var kind = (MessageType)b[o++];
        if (group.Length == 0 || peer.Length == 0 || Carries(kind)) return false;
        inner = new Message(kind, payload[o..]);
        return true;
    }
}
