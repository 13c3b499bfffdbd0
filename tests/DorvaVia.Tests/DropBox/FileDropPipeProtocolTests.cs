using System.IO;
using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.DropBox;

public class FileDropPipeProtocolTests
{
    private static readonly string Revision = Guid.NewGuid().ToString("N"), Peer = Guid.NewGuid().ToString("N");

    [Fact]
    public async Task StateWithManyRowsCrossesThePipeInPiecesAndArrivesWhole()
    {
        var rows = Enumerable.Range(1, 23).Select(i => new RecentFileRow(i, $"f{i}.txt", "sent", "→ Sara", 100,
            FileTransferState.Completed, true)).ToList();
        var state = new FileDropHostState(Revision, true, "Dark", @"C:\In",
            [new FileDropHostPeer(Peer, "Sara", "123456789", true)], 2, rows, 0, true);
        var pipe = new MemoryStream();

        await FileDropPipeProtocol.WriteStateAsync(pipe, state, default);
        await FileDropPipeProtocol.WriteAsync(pipe, new FileDropHostRequest(Revision, "", [], ClearRecent: true), default);
        pipe.Position = 0;
        var read = await FileDropPipeProtocol.ReadStateAsync(pipe, default);
        var next = await FileDropPipeProtocol.ReadAsync<FileDropHostRequest>(pipe, default);

        Assert.Equal(rows, read!.RecentFiles!);
        Assert.Equal((0, FileTransferState.Completed, "Sara"), (read.RemainingRows, read.RecentFiles![22].State, read.Peers[0].Name));
        Assert.True(next!.ClearRecent);
        Assert.Null(await FileDropPipeProtocol.ReadAsync<FileDropHostRequest>(pipe, default));   // the pipe closed
    }

    [Fact]
    public async Task BrokenFramesAreRefused()
    {
        var whole = new MemoryStream();
        await FileDropPipeProtocol.WriteAsync(whole, new FileDropHostRequest(Revision, Peer, [@"C:\a.txt"]), default);
        var cut = new MemoryStream(whole.ToArray().Take((int)whole.Length - 3).ToArray());
        var huge = new MemoryStream(BitConverter.GetBytes(FileDropPipeProtocol.MaxMessageBytes + 1));

        await Assert.ThrowsAsync<EndOfStreamException>(() => FileDropPipeProtocol.ReadAsync<FileDropHostRequest>(cut, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => FileDropPipeProtocol.ReadAsync<FileDropHostRequest>(huge, default));
        await Assert.ThrowsAnyAsync<InvalidDataException>(() => FileDropPipeProtocol.WriteAsync(new MemoryStream(),
            new FileDropHostRequest(Revision, Peer, Enumerable.Repeat(@"C:\" + new string('a', 9000), 40).ToArray()), default));
    }

    [Fact]
    public void OnlyWellFormedRequestsAreValid()
    {
        Assert.True(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer, [@"C:\a.txt", @"\\pc\share\b"])));
        Assert.True(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, "", [], DismissOrder: 4)));
        Assert.True(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, "", [], ClearRecent: true)));

        Assert.False(FileDropPipeProtocol.IsValid(null));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest("r1", Peer, [@"C:\a.txt"])));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, "sara", [@"C:\a.txt"])));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer, [@"a.txt"])));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer, ["C:\\a\0.txt"])));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer, [])));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer,
            Enumerable.Repeat(@"C:\a.txt", FileDropPipeProtocol.MaxFiles + 1).ToArray())));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, "", [], DismissOrder: 0)));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, Peer, [], DismissOrder: 4)));
        Assert.False(FileDropPipeProtocol.IsValid(new FileDropHostRequest(Revision, "", [], DismissOrder: 4, ClearRecent: true)));
    }
}
