using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;
using Xunit;

namespace DorvaVia.Tests.Files;

/// <summary>Two transfer services joined to each other's Handle, as the relay joins the two ends of a session.</summary>
public sealed class FileTransferTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-files-" + Guid.NewGuid().ToString("N"));
    private readonly string _inbox;
    private readonly FileTransferService _viewer, _host;
    private readonly List<FileTransferInfo> _sent = new(), _received = new();
    private Func<Message, Message?> _wire = m => m;   // what the relay does to the viewer's messages

    public FileTransferTests()
    {
        _inbox = Path.Combine(_root, "inbox");
        Directory.CreateDirectory(_root);
        _viewer = new(m => { if (_wire(m) is { } through) _host!.Handle(through); return Task.CompletedTask; }, () => SessionRole.Viewer);
        _host = new(m => { _viewer.Handle(m); return Task.CompletedTask; }, () => SessionRole.Host) { DefaultFolder = () => _inbox };
        _viewer.Reset(SessionRole.Viewer);
        _host.Reset(SessionRole.Host);
        _viewer.Changed += _sent.Add;
        _host.Changed += _received.Add;
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Source(string name, int size)
    {
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string[] Inbox() => Directory.Exists(_inbox) ? Directory.GetFileSystemEntries(_inbox) : [];

    [Fact]
    public async Task SmallFileArrivesWholeWithItsHashChecked()
    {
        var path = Source("report.bin", 150_000);

        await _viewer.SendBatchAsync([path]);

        var saved = Path.Combine(_inbox, "report.bin");
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(saved));
        Assert.Equal([saved], Inbox());
        Assert.Equal(FileTransferState.Completed, _sent.Last().State);
        Assert.Equal((FileTransferState.Completed, saved, 150_000L), (_received.Last().State, _received.Last().Detail, _received.Last().Done));
        Assert.Contains(_received, i => i.State == FileTransferState.Active && i.Done == 0);
    }

    [Fact]
    public async Task DeclinedOfferDeclinesTheBatchAndLeavesNothing()
    {
        var asked = new List<FileOffer>();
        _host.Prompt = (offer, folder, _) => { asked.Add(offer); return Task.FromResult<string?>(null); };

        await _viewer.SendBatchAsync([Source("a.txt", 10), Source("b.txt", 20)]);

        Assert.Equal((2, 30L), (asked.Single().BatchCount, asked.Single().BatchBytes));
        Assert.Equal(2, _sent.Where(i => i.State == FileTransferState.Declined).Select(i => i.Order).Distinct().Count());
        Assert.Equal(FileTransferState.Declined, _received.Last().State);
        Assert.Empty(Inbox());
    }

    [Fact]
    public async Task ReceiverCancelStopsTheSenderAndDropsThePartialFile()
    {
        var chunks = 0;
        _wire = m =>
        {
            if (m.Type == MessageType.FileData && ++chunks == 2) _host.CancelTransfer(_received.Last().Order);
            return m;
        };

        await _viewer.SendBatchAsync([Source("big.bin", 400_000)]);

        Assert.Equal(FileTransferState.Cancelled, _sent.Last().State);
        Assert.Equal(FileTransferState.Cancelled, _received.Last().State);
        Assert.Equal(2, chunks);
        Assert.Empty(Inbox());
        Assert.False(_host.CancelTransfer(_received.Last().Order));
    }

    [Fact]
    public async Task CorruptedChunkFailsOnTheHashAndLeavesNoFile()
    {
        _wire = m =>
        {
            if (m.Type != MessageType.FileData) return m;
            var bytes = m.Payload.ToArray();
            bytes[20] ^= 0xFF;
            return new Message(m.Type, bytes);
        };

        await _viewer.SendBatchAsync([Source("photo.jpg", 5_000)]);

        Assert.Equal((FileTransferState.Failed, "hash"), (_received.Last().State, _received.Last().Detail));
        Assert.Equal((FileTransferState.Failed, "hash"), (_sent.Last().State, _sent.Last().Detail));
        Assert.Empty(Inbox());
    }

    [Fact]
    public void PeerNamesStayInTheFolderAndOversizedOffersAreRefused()
    {
        var replies = new List<Message>();
        var host = new FileTransferService(m => { replies.Add(m); return Task.CompletedTask; }, () => SessionRole.Host) { DefaultFolder = () => _inbox };
        host.Reset(SessionRole.Host);
        byte[] body = [1, 2, 3];

        host.Handle(Message.FromJson(MessageType.FileOffer, new FileOffer(1, @"..\../evil.txt", body.Length)));
        host.Handle(new FileChunk(1, 0, body).ToMessage());
        using (var sha = SHA256.Create())
            host.Handle(Message.FromJson(MessageType.FileEnd,
                new FileEnd(1, body.Length, BitConverter.ToString(sha.ComputeHash(body)).Replace("-", ""))));
        host.Handle(Message.FromJson(MessageType.FileOffer, new FileOffer(3, "huge.iso", FileTransferService.MaxSize + 1)));

        Assert.Equal([Path.Combine(_inbox, "evil.txt")], Inbox());
        Assert.True(replies[0].ReadJson<FileAnswer>()!.Accepted);
        Assert.Equal(MessageType.FileEnd, replies[1].Type);
        Assert.Equal(new FileCancel(3, "too_large"), replies[2].ReadJson<FileCancel>());
    }
}
