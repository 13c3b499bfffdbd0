using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.Recording;

public class RecordingWatermarkTests
{
    [Fact]
    public void WatermarkIsBurntIntoTheBottomCornerOnly()
    {
        const int width = 320, height = 180, stride = width * 4;
        var pixels = Enumerable.Repeat((byte)200, stride * height).ToArray();
        var watermark = new RecordingWatermark();

        watermark.Draw(pixels, width, height, stride, new DateTime(2024, 3, 20, 10, 30, 5), "سارا (sara)  ·  123456789");

        int At(int x, int y) => pixels[y * stride + x * 4];
        Assert.True(At(width - 7, height - 7) < 150);          // the plate behind the text
        Assert.Equal(200, At(0, 0));
        Assert.Equal(200, At(width - 2, height - 2));            // the margin past the plate
        Assert.Equal(200, At(width / 2, height / 2));
        // A picture smaller than the plate is clipped, not refused.
        watermark.Draw(new byte[6 * 4 * 4], 6, 4, 24, DateTime.Now, "x");
    }
}
