/*
 * Converts between 32-bit BGRA pixels and NV12, which is a full-size luma plane followed by one
 * interleaved U,V byte pair for each 2x2 pixel block. Both conversions use integer BT.601
 * arithmetic and split the rows into bands of 32 that Parallel.For processes in parallel. The
 * arrays stay pinned for the whole call because Parallel.For returns only after every band has
 * finished.
 */
using System;
using System.Threading.Tasks;

namespace DorvaVia.Client.Capture.Video
{
    public static class ColorConvert
    {
        // BT.601 studio range, coefficients scaled by 256.
        public static int Nv12Size(int width, int height) { return width * height + width * ((height + 1) / 2); }

        public static unsafe void BgraToNv12(byte[] bgra, int stride, int width, int height, byte[] nv12)
        {
            // The last row needs only its visible width*4 bytes, not a full stride.
            if (bgra.Length < stride * (height - 1) + width * 4) throw new ArgumentException("Source too small.", "bgra");
            if (nv12.Length < Nv12Size(width, height)) throw new ArgumentException("Destination too small.", "nv12");
            // Band is even, so each band starts on an even row; every row pair, and the chroma row
            // it writes, therefore belongs to exactly one task.
            const int Band = 32;
            int bands = (height + Band - 1) / Band;
            // Byte* is not capturable by the lambdas Parallel.For needs, but IntPtr is.
            fixed (byte* sb = bgra, db = nv12)
            {
                IntPtr src = (IntPtr)sb, dst = (IntPtr)db;
                Parallel.For(0, bands, band =>
                {
                    int y0 = band * Band;
                    int yEnd = Math.Min(height, y0 + Band);
                    int y = y0;
                    while (y < yEnd)
                    {
                        byte* line0 = (byte*)((long)src + (long)y * stride);
                        // With an odd height, the last row is paired with itself. Its pixels count
                        // twice in the chroma average, and both luma pointers write the same
                        // values.
                        byte* line1 = y + 1 < height ? line0 + stride : line0;
                        byte* luma0 = (byte*)((long)dst + (long)y * width);
                        byte* luma1 = y + 1 < height ? luma0 + width : luma0;
                        // One chroma row serves two luma rows, hence y >> 1.
                        byte* chroma = (byte*)((long)dst + (long)width * height + (long)(y >> 1) * width);
                        for (int x = 0; x < width; x += 2)
                        {
                            int px0b = line0[0], px0g = line0[1], px0r = line0[2];
                            int px1b = line0[4], px1g = line0[5], px1r = line0[6];
                            int px2b = line1[0], px2g = line1[1], px2r = line1[2];
                            int px3b = line1[4], px3g = line1[5], px3r = line1[6];
                            line0 += 8; line1 += 8;
                            // Studio-range luma: white (255,255,255) gives (56100 + 128) >> 8 =
                            // 219, plus 16 = 235; black gives 16.
                            luma0[x] = (byte)(((66 * px0r + 129 * px0g + 25 * px0b + 128) >> 8) + 16);
                            luma0[x + 1] = (byte)(((66 * px1r + 129 * px1g + 25 * px1b + 128) >> 8) + 16);
                            luma1[x] = (byte)(((66 * px2r + 129 * px2g + 25 * px2b + 128) >> 8) + 16);
                            luma1[x + 1] = (byte)(((66 * px3r + 129 * px3g + 25 * px3b + 128) >> 8) + 16);
                            // The four pixels of the 2x2 block are averaged with rounding, and
                            // chroma is computed from that average and stored as U then V.
                            int r = (px0r + px1r + px2r + px3r + 2) >> 2;
                            int g = (px0g + px1g + px2g + px3g + 2) >> 2;
                            int b = (px0b + px1b + px2b + px3b + 2) >> 2;
                            chroma[x] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                            chroma[x + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                        }
                        y += 2;
                    }
                });
            }
        }

        // The luma plane is stride x codedHeight bytes, so the chroma plane starts after it even when the
        // visible height is smaller than the coded height.
        public static unsafe void Nv12ToBgra(byte[] nv12, int stride, int codedHeight, int width, int height, byte[] bgra)
        {
            // The chroma size check uses the visible height, because only those rows are read.
            if (nv12.Length < stride * (long)codedHeight + stride * (long)((height + 1) / 2))
                throw new ArgumentException("NV12 picture too small.", "nv12");
            if (bgra.Length < width * height * 4) throw new ArgumentException("Destination too small.", "bgra");
            long uvStart = (long)stride * codedHeight;
            const int Band = 32;
            int bands = (height + Band - 1) / Band;
            fixed (byte* sb = nv12, db = bgra)
            {
                IntPtr src = (IntPtr)sb, dst = (IntPtr)db;
                Parallel.For(0, bands, band =>
                {
                    int y0 = band * Band;
                    int yEnd = Math.Min(height, y0 + Band);
                    for (int y = y0; y < yEnd; y++)
                    {
                        byte* luma = (byte*)((long)src + y * stride);
                        // Both planes share the same stride. Two rows and two columns share one
                        // U,V pair, which starts at x & ~1.
                        byte* chroma = (byte*)((long)src + uvStart + (long)(y >> 1) * stride);
                        byte* pixel = (byte*)((long)dst + (long)y * width * 4);
                        for (int x = 0; x < width; x++)
                        {
                            int c = luma[x] - 16, d = chroma[x & ~1] - 128, e = chroma[(x & ~1) + 1] - 128;
                            // Fixed point with 8 fractional bits: luma 235 with neutral chroma
                            // gives 298 * 219 + 128 = 65390, and 65390 >> 8 = 255.
                            c = 298 * c + 128;
                            // B = C + 2.02U, G = C - 0.39U - 0.81V, R = C + 1.60V
                            int blue = (c + 516 * d) >> 8;
                            int green = (c - 100 * d - 208 * e) >> 8;
                            int red = (c + 409 * e) >> 8;
                            // Results are clamped to 0..255, and alpha is set to opaque.
                            pixel[0] = (byte)(blue < 0 ? 0 : blue > 255 ? 255 : blue);
                            pixel[1] = (byte)(green < 0 ? 0 : green > 255 ? 255 : green);
                            pixel[2] = (byte)(red < 0 ? 0 : red > 255 ? 255 : red);
                            pixel[3] = 255;
                            pixel += 4;
                        }
                    }
                });
            }
        }
    }
}
