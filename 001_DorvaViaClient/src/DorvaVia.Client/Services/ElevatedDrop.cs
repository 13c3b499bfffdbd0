using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace DorvaVia.Client.Services;

/// <summary>
/// Files dropped on an elevated window from a program that is not (Explorer): Windows keeps such an OLE drop from
/// arriving, so the window also takes the old WM_DROPFILES, let through the message filter.
/// </summary>
public static class ElevatedDrop
{
    private const uint WM_DROPFILES = 0x0233, WM_COPYDATA = 0x004A, WM_COPYGLOBALDATA = 0x0049;
    private const uint MSGFLT_ALLOW = 1;

    /// <summary>Whether this process runs with more rights than the desktop's programs.</summary>
    public static bool Needed { get; } = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

    /// <summary>
    /// Takes dropped files on <paramref name="window"/>, handing them with the screen point (in pixels) of the drop;
    /// null when the process is not elevated. Dispose to stop.
    /// </summary>
    public static IDisposable? Attach(Window window, Func<IReadOnlyList<string>, Point, bool> onDrop)
    {
        if (!Needed || HwndSource.FromVisual(window) is not HwndSource source)
        {
            return null;
        }

        foreach (var message in new[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
        {
            ChangeWindowMessageFilterEx(source.Handle, message, MSGFLT_ALLOW, 0);
        }

        DragAcceptFiles(source.Handle, true);
        return new Hook(source, onDrop);
    }

    private sealed class Hook : IDisposable
    {
        // The hooks on each window, and how many have refused the drop being handed round them.
        private static readonly Dictionary<HwndSource, int> Hooks = new();
        private static int _refusals;
        private readonly HwndSource _source;
        private readonly Func<IReadOnlyList<string>, Point, bool> _onDrop;

        public Hook(HwndSource source, Func<IReadOnlyList<string>, Point, bool> onDrop)
        {
            _source = source;
            _onDrop = onDrop;
            source.AddHook(WndProc);
            Hooks[source] = Hooks.TryGetValue(source, out var count) ? count + 1 : 1;
        }

        private nint WndProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
        {
            if (message != WM_DROPFILES)
            {
                return 0;
            }

            bool taken = true;   // a drop that fails is let go, not handed on
            try
            {
                var count = DragQueryFile(wParam, uint.MaxValue, null, 0);
                var paths = new List<string>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    var name = new StringBuilder((int)DragQueryFile(wParam, i, null, 0) + 1);
                    DragQueryFile(wParam, i, name, (uint)name.Capacity);
                    paths.Add(name.ToString());
                }

                DragQueryPoint(wParam, out var point);
                ClientToScreen(window, ref point);
                taken = _onDrop(paths, new Point(point.X, point.Y));
            }
            finally
            {
                // A refused drop is left to the window's next hook; the last of them lets it go.
                handled = taken || ++_refusals >= Hooks[_source];
                if (handled)
                {
                    _refusals = 0;
                    DragFinish(wParam);
                }
            }

            return 0;
        }

        public void Dispose()
        {
            _source.RemoveHook(WndProc);
            // Drops stay on while another viewer of the window hooks it.
            if (--Hooks[_source] > 0) return;
            Hooks.Remove(_source);
            if (!_source.IsDisposed)
            {
                DragAcceptFiles(_source.Handle, false);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint window, uint message, uint action, nint status);

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(nint window, bool accept);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint drop, uint index, StringBuilder? file, uint size);

    [DllImport("shell32.dll")]
    private static extern bool DragQueryPoint(nint drop, out POINT point);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(nint drop);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref POINT point);
}
