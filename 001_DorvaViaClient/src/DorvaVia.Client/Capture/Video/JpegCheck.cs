/*
 * Runs a one-time JPEG round-trip test on a captured frame. The centre of the frame is cropped,
 * encoded at quality 60, decoded, converted to Bgra32 and compared with the source. Any failure or
 * exception is logged and returns false.
 */
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorvaVia.Client.Capture.Video
{
    public static class JpegCheck
    {
        private static int _jpegChecked;

        // Checks once that a JPEG round trip of the middle of a captured frame gives the picture back.
        public static bool JpegWorks(CapturedFrame frame, Action<string> log)
        {
            // Only the first call, on any thread, runs the test; every later call returns true
            // immediately, whatever the first result was.
            if (Interlocked.Exchange(ref _jpegChecked, 1) != 0) return true;
            try
            {
                // Crops at most 256x256 from the centre; for a 1920x1080 frame the crop starts at
                // x 832, y 412.
                var width = Math.Min(256, frame.Width);
                var height = Math.Min(256, frame.Height);
                var x = (frame.Width - width) / 2;
                var y = (frame.Height - height) / 2;
                var sample = new byte[width * height * 4];
                for (var row = 0; row < height; row++)
                    Buffer.BlockCopy(frame.Bgra, (y + row) * frame.Stride + x * 4, sample, row * width * 4, width * 4);
                // The sample is tightly packed, so its stride is width*4 whatever the frame's
                // stride is.
                var source = new CapturedFrame(width, height, width * 4, sample);
                // A black desktop can be the correct capture result, and it proves nothing about the compressor.
                if (IsBlank(source)) return true;
                // Converting to Bgra32 gives the decoded pixels the same layout as the source
                // before the comparison.
                var converted = new FormatConvertedBitmap(JpegEncoder.Decode(JpegEncoder.Encode(source, 60)),
                    PixelFormats.Bgra32, null, 0);
                var output = new byte[width * height * 4];
                converted.CopyPixels(output, width * 4, 0);
                var roundTrip = new CapturedFrame(width, height, width * 4, output);
                // A blank round-trip result fails the test, because the source was not blank.
                if (!IsBlank(roundTrip) && !Differs(source, roundTrip)) return true;
                log("Compression check: JPEG did not give the picture back.");
                return false;
            }
            catch (Exception ex)
            {
                log("Compression check: JPEG failed: " + ex.Message.Trim());
                return false;
            }
        }

        internal static bool IsBlank(CapturedFrame frame)
        {
            // Checks every eighth pixel in each direction and ignores alpha.
            for (var y = 0; y < frame.Height; y += 8)
                for (var x = 0; x < frame.Width; x += 8)
                {
                    var offset = y * frame.Stride + x * 4;
                    if (frame.Bgra[offset] != 0 || frame.Bgra[offset + 1] != 0 || frame.Bgra[offset + 2] != 0)
                        return false;
                }
            return true;
        }

        private static bool Differs(CapturedFrame a, CapturedFrame b)
        {
            long difference = 0;
            long samples = 0;
            for (var y = 0; y < a.Height; y += 4)
                for (var x = 0; x < a.Width; x += 4)
                {
                    var offset = y * a.Stride + x * 4;
                    difference += Math.Abs(a.Bgra[offset] - b.Bgra[offset]) +
                                  Math.Abs(a.Bgra[offset + 1] - b.Bgra[offset + 1]) +
                                  Math.Abs(a.Bgra[offset + 2] - b.Bgra[offset + 2]);
                    samples += 3;
                }
            // Takes the mean absolute difference per colour channel over every fourth pixel in
            // each direction; a mean above 40 counts as a different picture.
            return samples > 0 && (double)difference / samples > 40;
        }
    }
}
