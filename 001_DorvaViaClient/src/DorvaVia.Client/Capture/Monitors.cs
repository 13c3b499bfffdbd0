using System.Runtime.InteropServices;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Capture;

public static class Monitors
{
    private const int MONITORINFOF_PRIMARY = 1;

    /// <summary>
    /// The monitors of the desktop in physical pixels, numbered left to right (then top to bottom). Name is the device
    /// name (\\.\DISPLAY1), which stays the same while the monitor stays plugged in.
    /// </summary>
    public static IReadOnlyList<MonitorDto> Enumerate()
    {
        var found = new List<MONITORINFOEX>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { Size = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                found.Add(info);
            }

            return true;
        }, 0);

        return found
            .OrderBy(m => m.Monitor.Left)
            .ThenBy(m => m.Monitor.Top)
            .Select((m, index) => new MonitorDto(index, m.Device, m.Monitor.Left, m.Monitor.Top,
                m.Monitor.Right - m.Monitor.Left, m.Monitor.Bottom - m.Monitor.Top, (m.Flags & MONITORINFOF_PRIMARY) != 0))
            .ToList();
    }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public int Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);
}
