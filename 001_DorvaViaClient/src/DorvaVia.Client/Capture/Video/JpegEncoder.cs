using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorvaVia.Client.Compat;

namespace DorvaVia.Client.Capture.Video;

/// <summary>JPEG through WIC: the host's tiles and the recorder's video frames out, the viewer's pictures in.</summary>
public static class JpegEncoder
{
    public static byte[] Encode(CapturedFrame frame, int quality)
    {
        var source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null, frame.Bgra, frame.Stride);
        var encoder = new JpegBitmapEncoder { QualityLevel = MathCompat.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Decodes on the calling thread; the picture is frozen so the UI thread may take it.</summary>
    public static BitmapSource Decode(ReadOnlyMemory<byte> jpeg)
    {
        using var stream = MemoryMarshal.TryGetArray(jpeg, out var segment)
            ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, false)
            : new MemoryStream(jpeg.ToArray(), false);
        var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var picture = decoder.Frames[0];
        picture.Freeze();
        return picture;
    }
}
