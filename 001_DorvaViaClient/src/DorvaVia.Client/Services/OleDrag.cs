using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DorvaVia.Client.Services;

/// <summary>
/// A drag seen from outside the program that does it. While OLE carries something it holds the mouse capture on a window
/// of its own (class CLIPBRDWNDCLASS) in the source's thread, and that can be read from any process.
/// </summary>
internal static class OleDrag
{
    private const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;

    /// <param name="Known">Whether the foreground thread could be asked at all.</param>
    /// <param name="Carrying">Whether OLE is carrying a drag there.</param>
    /// <param name="Source">The program doing the drag.</param>
    internal readonly record struct State(bool Known, bool Carrying, string? Source);

    /// <summary>Whether a mouse button that can drag is held down.</summary>
    internal static bool ButtonDown => (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0 || (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;

    internal static State Now()
    {
        var thread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var info = new GUITHREADINFO { Size = Marshal.SizeOf<GUITHREADINFO>() };
        if (thread == 0 || !GetGUIThreadInfo(thread, ref info))
        {
            return default;
        }

        if (info.Capture == 0)
        {
            return new State(true, false, null);
        }

        var name = new StringBuilder(64);
        GetClassName(info.Capture, name, name.Capacity);
        if (name.ToString() != "CLIPBRDWNDCLASS")
        {
            return new State(true, false, null);
        }

        GetWindowThreadProcessId(info.Capture, out var process);
        try
        {
            using var source = Process.GetProcessById((int)process);
            return new State(true, true, source.ProcessName);
        }
        catch (ArgumentException)
        {
            return new State(true, true, null);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int Size;
        public int Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public RECT CaretRect;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int size);
}
