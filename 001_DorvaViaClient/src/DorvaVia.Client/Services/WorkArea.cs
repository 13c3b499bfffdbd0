using System.Runtime.InteropServices;
using System.Windows;

namespace DorvaVia.Client.Services;

/// <summary>The primary screen less the taskbar, where the program's own windows are placed.</summary>
public static class WorkArea
{
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    /// <summary>A rectangle in physical pixels.</summary>
    public readonly record struct Pixels(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>In device-independent units.</summary>
    public static Rect Primary => SystemParameters.WorkArea;

    /// <summary>In physical pixels; null when Windows does not say.</summary>
    public static Pixels? PrimaryPixels
    {
        get
        {
            try
            {
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                var monitor = MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
                if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return null;
                return new Pixels(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
