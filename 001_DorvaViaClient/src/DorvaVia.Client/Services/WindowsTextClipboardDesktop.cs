using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DorvaVia.Client.Services;

/// <summary>
/// The Windows clipboard for text sharing. A message-only window on a thread of its own listens for changes and does
/// every read and write, so the UI never waits on a clipboard another program holds open. Text written for a session
/// carries a private format naming that session, which is how a later read knows the text is its own.
/// </summary>
public sealed class WindowsTextClipboardDesktop : ITextClipboardDesktop
{
    private const uint CF_UNICODETEXT = 13;
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const uint GMEM_MOVEABLE = 0x0002;

    private readonly uint _sourceFormat = RegisterClipboardFormat("DorvaVia.TextClipboard.Source");
    private readonly Dispatcher _dispatcher;
    private HwndSource? _window;

    public event Action? Changed;

    public WindowsTextClipboardDesktop()
    {
        Dispatcher? dispatcher = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            _window = new HwndSource(new HwndSourceParameters("DorvaVia clipboard") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            _window.AddHook(WndProc);
            AddClipboardFormatListener(_window.Handle);
            ready.Set();
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "DorvaVia clipboard"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        _dispatcher = dispatcher!;
    }

    public uint Sequence => GetClipboardSequenceNumber();

    public Task<TextClipboardSnapshot> ReadAsync() => _dispatcher.InvokeAsync(Read).Task;

    public Task<bool> WriteAsync(string text, Func<bool> stillCurrent, string sourceSession) =>
        _dispatcher.InvokeAsync(() => Write(text, stillCurrent, sourceSession)).Task;

    private nint WndProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WM_CLIPBOARDUPDATE)
        {
            Changed?.Invoke();
            handled = true;
        }

        return 0;
    }

    private TextClipboardSnapshot Read()
    {
        if (!Open())
        {
            return new TextClipboardSnapshot(Sequence, null, false, Failed: true);
        }

        try
        {
            var source = ReadString(_sourceFormat);
            return new TextClipboardSnapshot(GetClipboardSequenceNumber(), ReadString(CF_UNICODETEXT), source is not null, SourceSession: source);
        }
        finally
        {
            CloseClipboard();
        }
    }

    private bool Write(string text, Func<bool> stillCurrent, string sourceSession)
    {
        if (!Open())
        {
            return false;
        }

        try
        {
            return stillCurrent() && EmptyClipboard() && Put(CF_UNICODETEXT, text) && Put(_sourceFormat, sourceSession);
        }
        finally
        {
            CloseClipboard();
        }
    }

    // Another program may hold the clipboard open for a moment.
    private bool Open()
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(_window!.Handle))
            {
                return true;
            }

            Thread.Sleep(15);
        }

        return false;
    }

    private static string? ReadString(uint format)
    {
        var data = GetClipboardData(format);
        var pointer = data == 0 ? 0 : GlobalLock(data);
        if (pointer == 0)
        {
            return null;
        }

        try
        {
            var text = Marshal.PtrToStringUni(pointer, (int)((long)GlobalSize(data) / 2));
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
        finally
        {
            GlobalUnlock(data);
        }
    }

    private static bool Put(uint format, string value)
    {
        var memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)((value.Length + 1) * 2));
        var pointer = memory == 0 ? 0 : GlobalLock(memory);
        if (pointer == 0)
        {
            return false;
        }

        Marshal.Copy(value.ToCharArray(), 0, pointer, value.Length);
        Marshal.WriteInt16(pointer, value.Length * 2, 0);
        GlobalUnlock(memory);

        // The clipboard owns the memory once it is set.
        if (SetClipboardData(format, memory) != 0)
        {
            return true;
        }

        GlobalFree(memory);
        return false;
    }

    public void Dispose()
    {
        _dispatcher.Invoke(() =>
        {
            RemoveClipboardFormatListener(_window!.Handle);
            _window.Dispose();
        });
        _dispatcher.InvokeShutdown();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);
}
