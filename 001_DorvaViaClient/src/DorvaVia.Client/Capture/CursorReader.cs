using System.Collections.Generic;
using System.Runtime.InteropServices;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Capture;

/// <summary>
/// Host side of cursor shipping: reads the system cursor via the classic
/// GetCursorInfo path (hCursor is THIS session's handle) and names the shape by
/// comparing handles against the stock set — the client has no HCURSOR of its
/// own, so a handle is useless on the wire; an id isn't.
///
/// GetCursorInfo, not the WGC generic pointer: WGC's pointer override applies
/// to window captures only, and desktop/monitor captures are the product
/// reason cursor data exists.
/// </summary>
public static class CursorReader
{
    /// <summary>
    /// Bit of CURSORINFO.Flags; when clear, the cursor is hidden and the packet says not visible.
    /// </summary>
    private const int CURSOR_SHOWING = 0x1;
    /// <summary>
    /// Primary-monitor size, used only when no capture area is given.
    /// </summary>
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    // Id is the wire contract.
    private static readonly (nint Name, byte Id)[] StockPointers =
    {
        (32512, (byte)CursorShape.Arrow),    // IDC_ARROW
        (32513, (byte)CursorShape.IBeam),    // IDC_IBEAM
        (32514, (byte)CursorShape.Wait),     // IDC_WAIT
        (32515, (byte)CursorShape.Cross),    // IDC_CROSS
        (32516, (byte)CursorShape.UpArrow),  // IDC_UPARROW
        (32642, (byte)CursorShape.SizeNWSE), // IDC_SIZENWSE
        (32643, (byte)CursorShape.SizeNESW), // IDC_SIZENESW
        (32644, (byte)CursorShape.SizeWE),   // IDC_SIZEWE
        (32645, (byte)CursorShape.SizeNS),   // IDC_SIZENS
        (32646, (byte)CursorShape.SizeAll),  // IDC_SIZEALL
        (32648, (byte)CursorShape.No),       // IDC_NO
        (32649, (byte)CursorShape.Hand),     // IDC_HAND
        (32650, (byte)CursorShape.AppStarting), // IDC_APPSTARTING
        (32651, (byte)CursorShape.Help),     // IDC_HELP
    };

    private static Dictionary<nint, byte>? _byHandle;

    /// <summary>
    /// Built once on first use and kept for the process. Stock names that LoadCursor can't resolve
    /// (0) are left out, so they fall back to Arrow like any custom cursor.
    /// </summary>
    private static Dictionary<nint, byte> ByHandle()
    {
        if (_byHandle is not null) return _byHandle;
        var map = new Dictionary<nint, byte>();
        foreach (var (name, id) in StockPointers)
        {
            // Instance 0 loads the shared system cursor, whose handle is what GetCursorInfo
            // reports while that shape is showing.
            var handle = LoadCursor(0, name);
            if (handle != 0) map[handle] = id;
        }
        return _byHandle = map;
    }

    /// <summary>
    /// Handle of the STOCK cursor for this shape on this host.
    /// 0 when the shape has no stock cursor or the loader can't produce one.
    /// </summary>
    public static nint HandleOf(byte shape)
    {
        // Not cached: loads on every call and returns the first entry whose id matches.
        foreach (var (name, id) in StockPointers)
            if (id == shape) return LoadCursor(0, name);
        return 0;
    }

    /// <summary>
    /// Current cursor as a packet. <paramref name="area"/> is the captured
    /// physical-pixel region; normalizing against it is what lands the arrow
    /// on the right pixel of the picture.
    /// </summary>
    public static bool TryRead(ScreenArea? area, int scalePercent, out CursorPacket packet)
    {
        packet = default;
        var (ok, info) = DesktopSwitcher.Run(_ =>
        {
            // Size must be filled in before the call, or GetCursorInfo fails.
            var i = new CURSORINFO { Size = Marshal.SizeOf<CURSORINFO>() };
            return (GetCursorInfo(ref i), i);
        });
        if (!ok) return false; // this session's secure desktop / insufficient access

        // Normalize against what the capture captures, not the primary monitor.
        var originX = area?.Left ?? 0;
        var originY = area?.Top ?? 0;
        // ScreenArea.Width/Height are the EXACT pixel region the capture used.
        var width = area?.Width ?? GetSystemMetrics(SM_CXSCREEN);
        var height = area?.Height ?? GetSystemMetrics(SM_CYSCREEN);
        // Guards the divisions below. Worked example: x=1919 in a 1920-wide area gives
        // (1919.5*65535)/1920 ≈ 65517; x=0 gives 17.
        if (width <= 0 || height <= 0) return false;

        // Relative to the captured region; negative or past the size when the cursor is on another
        // monitor.
        var x = info.Position.X - originX;
        var y = info.Position.Y - originY;
        // Off-area positions are still encoded, so X/Y can fall outside 0..65535 when Visible is
        // false.
        var visible = x >= 0 && y >= 0 && x < width && y < height
            && (info.Flags & CURSOR_SHOWING) != 0;

        // App-specific or animated cursors have no stock handle and ship as Arrow.
        var shape = ByHandle().TryGetValue(info.Cursor, out var id)
            ? id
            : (byte)CursorShape.Arrow;

        // +0.5: center of the pixel, not its corner — keeps the rounded value
        // inside the pixel for every cursor position instead of flickering
        // between two pixels at a boundary.
        packet = new CursorPacket(
            X: (int)(((x + 0.5) * 65535) / width),
            Y: (int)(((y + 0.5) * 65535) / height),
            Shape: shape,
            Visible: visible,
            Scale: (byte)MathCompat.Clamp(scalePercent, 1, 100));
        return true;
    }

    /// <summary>
    /// Field order must match the native CURSORINFO layout: size, flags, handle, screen position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public POINT Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(ref CURSORINFO info);

    /// <summary>
    /// name is an integer resource id passed in the pointer slot, not a string.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
