using System;
using System.Runtime.InteropServices;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Capture;

/// <summary>
/// The real Windows cursor, drawn at the point the cursor packet says it is at.
///
/// The cursor is not part of the captured picture, so it is drawn over the pixels last.
/// To get its colour and its coverage, each shape is drawn twice, on black and on white,
/// and the difference between the two is the cursor itself.
/// </summary>
public static class CursorSprites
{
    private const uint DI_NORMAL = 3;

    /// <summary>
    /// Keyed by the one-byte shape, so there are at most 256 entries and each shape is rendered
    /// once and then reused. GetOrAdd may run Render more than once for the same shape when two
    /// threads race, but only one result is kept.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<byte, Sprite> Cache = new();

    private sealed record Sprite(int Width, int Height, int HotX, int HotY, byte[] Bgra);

    /// <summary>
    /// Lays the cursor over the picture. <paramref name="pixels"/> is the screen, BGRA,
    /// top down.
    /// </summary>
    public static void Draw(byte[] pixels, int width, int height, int stride, CursorPacket cursor)
    {
        if (!cursor.Visible || width <= 0 || height <= 0)
        {
            return;
        }

        var sprite = Cache.GetOrAdd(cursor.Shape, Render);

        // The scale is a percentage, from 1 up to the stock size.
        var factor = MathCompat.Clamp<byte>(cursor.Scale, 1, 100) / 100.0;

        // The position is given in 1/65535ths of the picture.
        var cursorX = cursor.X / 65535.0 * width;
        // Y is in the same units: 32767 of 65535 on a 1080-row picture is about row 540.
        var cursorY = cursor.Y / 65535.0 * height;

        // The scaled hot spot is placed on the cursor point. A hot spot of (16,16) at scale 50
        // moves the box 8 pixels up and 8 pixels left.
        var left = cursorX - sprite.HotX * factor;
        var top = cursorY - sprite.HotY * factor;
        var right = left + sprite.Width * factor;
        var bottom = top + sprite.Height * factor;

        // Floor and Ceiling widen the box to whole pixels so that partly covered edge pixels are
        // still sampled. Clamping to the picture draws only the visible part of a cursor near an
        // edge, and a cursor wholly off screen leaves the loops empty.
        var xFrom = Math.Max(0, (int)Math.Floor(left));
        var yFrom = Math.Max(0, (int)Math.Floor(top));
        var xTo = Math.Min(width, (int)Math.Ceiling(right));
        var yTo = Math.Min(height, (int)Math.Ceiling(bottom));

        for (var y = yFrom; y < yTo; y++)
        {
            var row = y * stride;
            // Stops at the first row whose full width would run past the buffer.
            if (row + width * 4 > pixels.Length)
            {
                return;
            }

            for (var x = xFrom; x < xTo; x++)
            {
                // Maps this pixel's centre back into sprite space. At scale 50 with left at 0,
                // picture pixel 0 lands at 0.5, halfway between sprite pixels 0 and 1.
                var (blue, green, red, alpha) = Sample(sprite, (x + 0.5 - left) / factor - 0.5, (y + 0.5 - top) / factor - 0.5);
                if (alpha <= 0)
                {
                    continue;
                }

                var at = row + x * 4;
                // Straight-alpha "over": the picture keeps 1 - alpha of itself. Its own alpha byte
                // is left untouched.
                var behind = 1 - alpha;
                pixels[at] = (byte)MathCompat.Clamp(pixels[at] * behind + blue * alpha, 0, 255);
                pixels[at + 1] = (byte)MathCompat.Clamp(pixels[at + 1] * behind + green * alpha, 0, 255);
                pixels[at + 2] = (byte)MathCompat.Clamp(pixels[at + 2] * behind + red * alpha, 0, 255);
            }
        }
    }

    private static (double blue, double green, double red, double alpha) Sample(Sprite sprite, double sx, double sy)
    {
        // Bilinear, over the pixels the cursor covers, so that it does not step as it moves.
        var x0 = (int)Math.Floor(sx);
        var y0 = (int)Math.Floor(sy);
        var fx = sx - x0;
        var fy = sy - y0;

        double blue = 0, green = 0, red = 0, alpha = 0;
        for (var dy = 0; dy <= 1; dy++)
        {
            for (var dx = 0; dx <= 1; dx++)
            {
                var x = x0 + dx;
                var y = y0 + dy;
                // Neighbours outside the sprite add nothing, so edges fade out instead of reading
                // past the array.
                if (x < 0 || y < 0 || x >= sprite.Width || y >= sprite.Height)
                {
                    continue;
                }

                var weight = (dx == 0 ? 1 - fx : fx) * (dy == 0 ? 1 - fy : fy);
                var at = (y * sprite.Width + x) * 4;

                // Colour is weighted by alpha as well as by distance, so transparent texels do not
                // bleed their colour into the edge.
                var a = sprite.Bgra[at + 3] / 255.0 * weight;
                blue += sprite.Bgra[at] * a;
                green += sprite.Bgra[at + 1] * a;
                red += sprite.Bgra[at + 2] * a;
                alpha += a;
            }
        }

        if (alpha <= 0)
        {
            return (0, 0, 0, 0);
        }

        // Dividing by the summed alpha turns the weighted sums back into straight colour. Alpha is
        // capped at 1 against rounding.
        return (blue / alpha, green / alpha, red / alpha, Math.Min(1, alpha));
    }

    // ---- rendering ------------------------------------------------------------

    private static Sprite Render(byte shape)
    {
        // Never let a bad cursor take the session.
        try
        {
            // A null from RenderStock means there is no handle, the size is out of range, or
            // nothing visible was drawn. Exceptions of any other type are not caught here and pass
            // out of Draw, and nothing is cached for the shape.
            return RenderStock(shape) ?? Fallback();
        }
        catch (Exception ex) when (ex is DllNotFoundException or
            EntryPointNotFoundException or InvalidOperationException or ArgumentException)
        {
            return Fallback();
        }
    }

    /// <summary>
    /// Draws the system cursor for a shape twice onto a DIB section of our own.
    /// </summary>
    /// <remarks>
    /// The cursor is drawn on black and then on white through a memory DC, and the
    /// difference between the two, divided out, gives its coverage and its colour.
    /// </remarks>
    private static Sprite? RenderStock(byte shape)
    {
        var handle = CursorReader.HandleOf(shape);
        // GetIconInfo hands back two bitmaps that the caller must delete. The finally below
        // deletes them on every path.
        if (handle == 0 || !GetIconInfo(handle, out var info))
        {
            return null;
        }

        int width, height;
        try
        {
            if (GetObject(info.Mask, Marshal.SizeOf<BITMAP>(), out var mask) == 0)
            {
                return null;
            }

            // For example, a monochrome mask of 32 by 64 gives a 32 by 32 cursor.
            width = mask.Width;

            // A monochrome cursor carries its cut-out and its glyph in the one mask, one on
            // top of the other. A colour cursor has its mask at the same size as the picture.
            height = info.Color != 0 ? mask.Height : mask.Height / 2;
        }
        finally
        {
            if (info.Mask != 0)
            {
                DeleteObject(info.Mask);
            }

            if (info.Color != 0)
            {
                DeleteObject(info.Color);
            }
        }

        // Bounding both sides to 256 keeps each buffer at most 256 * 256 * 4 = 262144 bytes.
        if (width is < 1 or > 256 || height is < 1 or > 256)
        {
            return null;
        }

        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);

        // The negative height makes the section top-down, in the same row order as the sprite. At
        // 32 bits a row has no padding, so width * height * 4 bytes covers it exactly.
        var header = new BITMAPINFOHEADER
        {
            Size = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32
        };

        // bits points into memory owned by the section, and it is valid only until the bitmap is
        // deleted below.
        var bitmap = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
        try
        {
            if (bitmap == 0 || bits == 0)
            {
                return null;
            }

            // DrawIconEx draws into whatever bitmap is selected into the DC. The previous
            // selection is put back before the bitmap is deleted.
            var previous = SelectObject(dc, bitmap);
            var onBlack = Paint(dc, bits, width, height, handle, 0);
            var onWhite = Paint(dc, bits, width, height, handle, 255);
            SelectObject(dc, previous);

            var cursor = new byte[width * height * 4];
            var any = false;

            for (var at = 0; at < cursor.Length; at += 4)
            {
                // Drawn on black and again on white, a translucent cursor comes out
                // lighter against the white by exactly how much it let through. Coverage
                // is 255 minus that.
                var show = (onWhite[at] - onBlack[at] + (onWhite[at + 1] - onBlack[at + 1]) + (onWhite[at + 2] - onBlack[at + 2])) / 3;
                // An opaque pixel reads the same on both grounds, so show is 0 and coverage is
                // 255. A clear pixel is 255 lighter on white, so its coverage is 0.
                var coverage = MathCompat.Clamp(255 - show, 0, 255);
                if (coverage == 0)
                {
                    continue;
                }

                // On black, each component is its colour times the coverage, so dividing
                // the coverage out gives straight colour.
                cursor[at] = (byte)Math.Min(255, onBlack[at] * 255 / coverage);
                // For example, 64 on black under a coverage of 128 gives 64 * 255 / 128 = 127.
                cursor[at + 1] = (byte)Math.Min(255, onBlack[at + 1] * 255 / coverage);
                cursor[at + 2] = (byte)Math.Min(255, onBlack[at + 2] * 255 / coverage);
                cursor[at + 3] = (byte)coverage;
                any = true;
            }

            return any ? new Sprite(width, height, info.HotX, info.HotY, cursor) : null;
        }
        finally
        {
            if (bitmap != 0)
            {
                DeleteObject(bitmap);
            }

            // Runs on every path, including the early return when the section could not be made.
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Fills the section with one grey level, draws the cursor over it, and reads the result back.
    /// The alpha bytes are filled too but are never read.
    /// </summary>
    private static byte[] Paint(nint dc, nint bits, int width, int height, nint cursor, byte level)
    {
        var pixels = new byte[width * height * 4];
        ArrayCompat.Fill(pixels, level);

        Marshal.Copy(pixels, 0, bits, pixels.Length);
        DrawIconEx(dc, 0, 0, cursor, width, height, 0, 0, DI_NORMAL);
        // GDI may batch drawing, so this flush must come before the bits are copied out, or the
        // copy can miss the cursor.
        GdiFlush();
        Marshal.Copy(bits, pixels, 0, pixels.Length);

        return pixels;
    }

    /// <summary>
    /// A plain pointer, for a shape we have no handle for or no stock cursor to paint.
    /// </summary>
    private static Sprite Fallback()
    {
        // '#' is opaque black, '.' is opaque white, and a space is transparent. Every row must be
        // as long as the first, because the width is taken from the first row. The hot spot is the
        // top-left tip.
        string[] shape = new string[]
        {
            "#           ",
            "##          ",
            "#.#         ",
            "#..#        ",
            "#...#       ",
            "#....#      ",
            "#.....#     ",
            "#......#    ",
            "#.......#   ",
            "#........#  ",
            "#.....#####.",
            "#..#..#     ",
            "#.# #..#    ",
            "##  #..#    ",
            "#    #..#   ",
            "     #..#   ",
            "      ##    "
        };

        var width = shape[0].Length;
        var height = shape.Length;
        var pixels = new byte[width * height * 4];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var mark = shape[y][x];
                if (mark == ' ')
                {
                    continue;
                }

                var at = (y * width + x) * 4;
                var colour = (byte)(mark == '#' ? 0 : 255);
                pixels[at] = pixels[at + 1] = pixels[at + 2] = colour;
                pixels[at + 3] = 255;
            }
        }

        return new Sprite(width, height, 0, 0, pixels);
    }

    // ---- GDI ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        /// <summary>
        /// The field order and sizes follow the Win32 layouts, and marshalling depends on them.
        /// </summary>
        public int IsIcon;

        public int HotX;

        public int HotY;

        public nint Mask;

        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int Type;

        public int Width;

        public int Height;

        public int WidthBytes;

        public ushort Planes;

        public ushort BitsPixel;

        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint Size;

        public int Width;

        public int Height;

        public ushort Planes;

        public ushort BitCount;

        public uint Compression;

        public uint SizeImage;

        public int XPelsPerMeter;

        public int YPelsPerMeter;

        public uint ColorsUsed;

        public uint ColorsImportant;
    }

    [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll", EntryPoint = "DrawIconEx")]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll", EntryPoint = "GetObject")]
    private static extern int GetObject(nint handle, int size, out BITMAP bitmap);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll", EntryPoint = "GdiFlush")]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
}
