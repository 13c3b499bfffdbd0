using System.Diagnostics;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;
using Xunit;

namespace DorvaVia.Tests.Capture;

public class HostStreamTests
{
    private static CapturedFrame Frame(int width, int height, params (int X, int Y)[] changed)
    {
        var pixels = new byte[width * height * 4];
        foreach (var (x, y) in changed)
        {
            pixels[(y * width + x) * 4 + 1] = 200;
        }

        return new CapturedFrame(width, height, width * 4, pixels);
    }

    // A Stopwatch timestamp some milliseconds into the test; never 0, which the flow reads as "not yet".
    private static long At(double ms) => (long)((1000 + ms) * Stopwatch.Frequency / 1000);

    [Fact]
    public void TileDiffSendsOnlyTheTilesThatChanged()
    {
        var diff = new TileDiff();
        var blank = Frame(256, 200).Bgra;

        Assert.Null(diff.FindChanges(blank, Frame(256, 200)));

        // Far apart they stay two regions; the bottom row of tiles ends at the frame's edge.
        Assert.Equal(new[] { new RectInt(0, 0, 64, 64), new RectInt(192, 192, 64, 8) },
            diff.FindChanges(blank, Frame(256, 200, (5, 5), (255, 199)))!);

        // Four neighbouring tiles are one region.
        Assert.Equal(new[] { new RectInt(64, 0, 128, 128) },
            diff.FindChanges(blank, Frame(256, 200, (70, 3), (130, 3), (70, 70), (130, 70)))!);

        // Most of the screen changed: it goes whole.
        var busy = new CapturedFrame(256, 200, 1024, Enumerable.Repeat((byte)9, 1024 * 200).ToArray());
        Assert.Equal(new[] { new RectInt(0, 0, 256, 200) }, diff.FindChanges(blank, busy)!);
    }

    [Fact]
    public void FlowHoldsFramesUntilTheViewerShowsThem()
    {
        // Numbered across the wrap of the frame number: uint.MaxValue, 0, 1.
        var flow = new FlowController(true, uint.MaxValue - 1);
        flow.OnSent(200 * 1024, At(0));
        Assert.True(flow.CanSend(At(0)));
        flow.OnSent(100 * 1024, At(0));
        Assert.False(flow.CanSend(At(10)));

        // Shown after 50 ms: about 4 MB/s over 150 ms leaves room for the 100 KB still out, not for 700 KB more.
        flow.OnAck(uint.MaxValue, At(50));
        Assert.True(flow.Active);
        Assert.True(flow.CanSend(At(50)));
        flow.OnSent(700 * 1024, At(50));
        Assert.False(flow.CanSend(At(60)));

        flow.OnAck(1, At(100));
        Assert.Equal(0, flow.Snapshot().InFlightKb);
        Assert.Equal(1u, flow.SentCount);
    }

    [Fact]
    public void FlowGivesUpWithoutAcksAndResyncsAfterLoss()
    {
        var silent = new FlowController(true);
        silent.OnSent(300 * 1024, At(0));
        Assert.False(silent.CanSend(At(1000)));
        Assert.True(silent.CanSend(At(2100)));
        silent.OnAck(1, At(2200));
        Assert.False(silent.Active);

        // Frames 2 and 3 never arrive; once 2 has waited 6 s they are written off, and the viewer's next count (2)
        // names frame 4.
        var lossy = new FlowController(true);
        lossy.OnSent(100 * 1024, At(0));
        lossy.OnAck(1, At(40));
        lossy.OnSent(100 * 1024, At(50));
        lossy.OnSent(100 * 1024, At(60));
        Assert.True(lossy.CanSend(At(6100)));
        lossy.OnSent(100 * 1024, At(6100));
        lossy.OnAck(2, At(6150));
        Assert.Equal(0, lossy.Snapshot().InFlightKb);
    }

    [Fact]
    public void HostStaysOnJpegWithoutAnEncoder()
    {
        Assert.Equal(H264Mode.Off, H264Policy.Resolve(true));
    }
}
