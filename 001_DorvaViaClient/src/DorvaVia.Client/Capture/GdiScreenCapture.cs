using System.Runtime.InteropServices;

namespace DorvaVia.Client.Capture;

/// <summary>
/// Copies the screen with BitBlt into a top-down 32-bit DIB section. Works on every desktop and every Windows, and
/// takes the whole time of a copy on each call: there is no waiting for a change, so a null frame means the copy failed.
/// </summary>
public sealed class GdiScreenCapture : IScreenCapture
{
    private const int SRCCOPY = 0x00CC0020;
    private const int CAPTUREBLT = 0x40000000;

    private readonly ScreenArea _area;
    private readonly int _stride;
    private readonly Stack<byte[]> _spare = new();
    private nint _dib;
    private nint _bits;

    public GdiScreenCapture(ScreenArea area)
    {
        if (area.Width <= 0 || area.Height <= 0)
        {
            throw new ArgumentException("Empty screen area.", nameof(area));
        }

        _area = area;
        _stride = area.Width * 4;
    }

    public CapturedFrame? CaptureFrame(int timeoutMs)
    {
        // The copy runs on the thread that sits on the input desktop.
        var buffer = DesktopSwitcher.Run(_ => Copy());
        return buffer is null ? null : new CapturedFrame(_area.Width, _area.Height, _stride, buffer);
    }

    public void Recycle(CapturedFrame frame)
    {
        if (frame.Bgra.Length == _stride * _area.Height)
        {
            lock (_spare)
            {
                if (_spare.Count < 2)
                {
                    _spare.Push(frame.Bgra);
                }
            }
        }
    }

    private byte[]? Copy()
    {
        var screen = GetDC(0);
        if (screen == 0)
        {
            return null;
        }

        var memory = CreateCompatibleDC(screen);
        try
        {
            if (memory == 0 || !EnsureDib(screen))
            {
                return null;
            }

            var old = SelectObject(memory, _dib);
            var copied = BitBlt(memory, 0, 0, _area.Width, _area.Height, screen, _area.Left, _area.Top, SRCCOPY | CAPTUREBLT);
            SelectObject(memory, old);
            if (!copied)
            {
                return null;
            }

            GdiFlush();
            byte[]? buffer = null;
            lock (_spare)
            {
                if (_spare.Count > 0)
                {
                    buffer = _spare.Pop();
                }
            }

            buffer ??= new byte[_stride * _area.Height];
            Marshal.Copy(_bits, buffer, 0, buffer.Length);
            return buffer;
        }
        finally
        {
            if (memory != 0)
            {
                DeleteDC(memory);
            }

            ReleaseDC(0, screen);
        }
    }

    private bool EnsureDib(nint screen)
    {
        if (_dib != 0)
        {
            return true;
        }

        // A negative height makes the DIB top-down, the row order of CapturedFrame.
        var info = new BITMAPINFOHEADER
        {
            Size = Marshal.SizeOf<BITMAPINFOHEADER>(),
            Width = _area.Width,
            Height = -_area.Height,
            Planes = 1,
            BitCount = 32
        };
        _dib = CreateDIBSection(screen, ref info, 0, out _bits, 0, 0);
        return _dib != 0;
    }

    public void Dispose()
    {
        if (_dib != 0)
        {
            DeleteObject(_dib);
            _dib = 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int rop);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();
}
