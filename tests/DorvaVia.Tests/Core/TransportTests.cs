using System.Net;
using System.Net.Sockets;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;
using Xunit;

namespace DorvaVia.Tests.Core;

public class TransportTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TcpCarriesMessagesBothWays()
    {
        int port = LoopbackHttp.FreePort();
        await using var listener = new TcpConnectionListener(IPAddress.Loopback, port);
        var accepting = listener.AcceptAsync().AsTask();
        await using IConnection client = await TransportFactory.ConnectAsync(TransportKind.Tcp, "127.0.0.1", port);
        await using var server = await accepting;

        await client.SendAsync(new FrameAck(42).ToMessage());
        var received = await server.ReceiveAsync();
        await server.SendAsync(Message.FromJson(MessageType.Chat, new ChatMessage("hi")));
        var reply = await client.ReceiveAsync();

        Assert.Equal(TransportKind.Tcp, client.Kind);
        Assert.Equal(42u, FrameAck.Parse(received!.Value.Payload).Shown);
        Assert.Equal("hi", reply!.Value.ReadJson<ChatMessage>()!.Text);
        await client.DisposeAsync();
        Assert.Null(await server.ReceiveAsync());
    }

    [Theory]
    [InlineData(0u)]
    [InlineData(16u * 1024 * 1024 + 1)]
    public async Task TcpDropsALinkWithABadLength(uint length)
    {
        int port = LoopbackHttp.FreePort();
        await using var listener = new TcpConnectionListener(IPAddress.Loopback, port);
        var accepting = listener.AcceptAsync().AsTask();
        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, port);
        await using var server = await accepting;

        raw.GetStream().Write(BitConverter.GetBytes(length), 0, 4);
        raw.GetStream().Write(new byte[8], 0, 8);

        Assert.Null(await server.ReceiveAsync());
    }

    [Fact]
    public async Task UdpSplitsAndReassemblesALargeMessage()
    {
        int port = LoopbackHttp.FreePort();
        await using var listener = new UdpConnectionListener(IPAddress.Loopback, port, TimeSpan.FromSeconds(30));
        await using IConnection client = await TransportFactory.ConnectAsync(TransportKind.Udp, "127.0.0.1", port);
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

        await client.SendAsync(new FileChunk(1, 0, data).ToMessage());
        using var timeout = new CancellationTokenSource(Patience);
        await using var server = await listener.AcceptAsync(timeout.Token);
        var received = await server.ReceiveAsync(timeout.Token);

        Assert.Equal(data, FileChunk.Parse(received!.Value.Payload).Data.ToArray());
    }

    [Fact]
    public async Task UdpKeepsAMessageWhoseChunksStillArriveAfterTwoSeconds()
    {
        int port = LoopbackHttp.FreePort();
        await using var listener = new UdpConnectionListener(IPAddress.Loopback, port, TimeSpan.FromSeconds(30));
        using var raw = new UdpClient();
        raw.Connect(IPAddress.Loopback, port);
        byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        byte[] bytes = new FileChunk(1, 0, data).ToMessage().ToBytes();
        int count = (bytes.Length + 1199) / 1200;
        for (int index = 0; index < count; index++)
        {
            if (index > 0) await Task.Delay(TimeSpan.FromSeconds(1.2));
            byte[] chunk = bytes.Skip(index * 1200).Take(1200).ToArray();
            byte[] datagram = new byte[8 + chunk.Length];
            BitConverter.GetBytes(7u).CopyTo(datagram, 0);
            BitConverter.GetBytes((ushort)index).CopyTo(datagram, 4);
            BitConverter.GetBytes((ushort)count).CopyTo(datagram, 6);
            chunk.CopyTo(datagram, 8);
            await raw.SendAsync(datagram, datagram.Length);
        }
        using var timeout = new CancellationTokenSource(Patience);
        await using var server = await listener.AcceptAsync(timeout.Token);
        var received = await server.ReceiveAsync(timeout.Token);

        Assert.Equal(data, FileChunk.Parse(received!.Value.Payload).Data.ToArray());
    }

    [Fact]
    public async Task RawTransportsRefuseAnyHostButLoopback()
    {
        Assert.True(TransportFactory.RequiresTls("relay.example"));
        Assert.True(TransportFactory.RequiresTls("10.0.0.1"));
        Assert.False(TransportFactory.RequiresTls("LOCALHOST"));
        Assert.False(TransportFactory.RequiresTls("::1"));
        await Assert.ThrowsAsync<NotSupportedException>(() => UdpConnection.ConnectAsync("relay.example", 7002));
        Assert.Throws<NotSupportedException>(() => TransportFactory.DefaultPort(TransportKind.Udp, useTls: true));
        Assert.Equal(7001, TransportFactory.DefaultPort(TransportKind.WebSocket, useTls: false));
    }
}
