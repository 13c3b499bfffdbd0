using System.Globalization;
using System.Runtime.InteropServices;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Input;

/// <summary>
/// The host's half of remote input: plays the viewer's events with SendInput on the input desktop. Pointer positions
/// come as 0..65535 of the picture the viewer sees and are placed through the area being captured. A low-level hook
/// tells the local user's own mouse from the injected one: while the input is locked it swallows the local mouse and
/// keys, otherwise a local move takes the pointer back from the viewer for a moment.
/// </summary>
public sealed class InputInjector : IDisposable
{
    private const int INPUT_MOUSE = 0;
    private const int INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const uint LLMHF_INJECTED = 0x01, LLKHF_INJECTED = 0x10;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;
    private const uint KLF_ACTIVATE = 0x01;
    private const uint GA_ROOT = 2;

    // How long a local move keeps the viewer's pointer off.
    private static readonly TimeSpan TakenBackFor = TimeSpan.FromSeconds(1);

    // Windows the viewer may not click or type into (the guest's own rating window).
    private static readonly HashSet<nint> Protected = new();

    private readonly Func<ScreenArea?> _area;
    private readonly HashSet<int> _heldKeys = new();
    private readonly HashSet<int> _heldButtons = new();
    private readonly HookProc _mouseHook;
    private readonly HookProc _keyboardHook;
    private readonly object _gate = new();
    private Thread? _hookThread;
    private uint _hookThreadId;
    private volatile bool _locked;
    private long _localMoveAt;
    private long _remoteAt;
    private bool _takenBack;

    /// <summary>The local user moved the mouse while the viewer was driving it.</summary>
    public static event Action? MouseTakenBack;

    /// <param name="area">The area the picture shows, read at each event; null means the primary screen.</param>
    public InputInjector(Func<ScreenArea?> area)
    {
        _area = area;
        _mouseHook = OnMouse;
        _keyboardHook = OnKeyboard;
    }

    public bool Locked => _locked;

    public static void Protect(nint window)
    {
        lock (Protected)
        {
            Protected.Add(window);
        }
    }

    public static void Unprotect(nint window)
    {
        lock (Protected)
        {
            Protected.Remove(window);
        }
    }

    /// <summary>Locks or frees the host's own mouse and keyboard; the viewer's input still goes through.</summary>
    public void SetLocked(bool locked)
    {
        _locked = locked;
        StartHooks();
    }

    /// <summary>Plays one event from the viewer.</summary>
    public void Apply(InputEvent input)
    {
        StartHooks();
        Volatile.Write(ref _remoteAt, Clock.TickCount64);
        var pointer = input.Kind is InputKind.MouseMove or InputKind.MouseDown or InputKind.MouseWheel;
        if (pointer && !_locked && Clock.TickCount64 - Volatile.Read(ref _localMoveAt) < TakenBackFor.TotalMilliseconds)
        {
            return;
        }

        DesktopSwitcher.Run(_ =>
        {
            Play(input);
            return true;
        });
    }

    private void Play(InputEvent input)
    {
        switch (input.Kind)
        {
            case InputKind.MouseMove:
                var desk = new ScreenArea(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
                    GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));
                var picture = _area() ?? new ScreenArea(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
                var (x, y) = ToDesktop(input.X, input.Y, picture, desk);
                Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0, x, y);
                break;
            case InputKind.MouseDown:
                // A click on a protected window is dropped, and so is the release that belongs to it.
                if (!UnderProtection(PointerWindow()) && ButtonFlags(input.Data) is { } down)
                {
                    _heldButtons.Add(input.Data);
                    Mouse(down.Down, 0);
                }

                break;
            case InputKind.MouseUp:
                if (_heldButtons.Remove(input.Data) && ButtonFlags(input.Data) is { } up)
                {
                    Mouse(up.Up, 0);
                }

                break;
            case InputKind.MouseWheel:
                Mouse(MOUSEEVENTF_WHEEL, input.Data);
                break;
            case InputKind.Key:
                if (!UnderProtection(GetForegroundWindow()))
                {
                    _heldKeys.Add(input.Data);
                    Key(input.Data, false);
                }

                break;
            case InputKind.KeyUp:
                if (_heldKeys.Remove(input.Data))
                {
                    Key(input.Data, true);
                }

                break;
            case InputKind.Text:
                if (!UnderProtection(GetForegroundWindow()))
                {
                    Send(Keyboard(0, (ushort)input.Data, KEYEVENTF_UNICODE), Keyboard(0, (ushort)input.Data, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
                }

                break;
        }
    }

    /// <summary>
    /// Places a point of the picture (0..65535 each way) on the virtual desktop, as SendInput's absolute 0..65535 of
    /// <paramref name="desk"/>: first the pixel of <paramref name="picture"/> it falls on, then the value Windows turns
    /// back into that pixel.
    /// </summary>
    internal static (int X, int Y) ToDesktop(int x, int y, ScreenArea picture, ScreenArea desk) =>
        (Absolute(picture.Left + Pixel(x, picture.Width) - desk.Left, desk.Width),
         Absolute(picture.Top + Pixel(y, picture.Height) - desk.Top, desk.Height));

    private static int Pixel(int normalized, int size) =>
        (int)(MathCompat.Clamp(normalized, 0, 65535) * (long)size / 65536);

    private static int Absolute(int pixel, int size) =>
        size <= 0 ? 0 : (int)Math.Min(65535, ((long)pixel * 65536 + size - 1) / size);

    /// <summary>Switches the foreground window to the keyboard layout of a culture (fa-IR, en-US).</summary>
    public bool SetLanguage(string cultureName)
    {
        int layout;
        try
        {
            layout = CultureInfo.GetCultureInfo(cultureName).KeyboardLayoutId;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }

        return DesktopSwitcher.Run(_ =>
        {
            var hkl = LoadKeyboardLayout(layout.ToString("X8"), KLF_ACTIVATE);
            return hkl != 0 && PostMessage(GetForegroundWindow(), WM_INPUTLANGCHANGEREQUEST, 0, hkl);
        });
    }

    /// <summary>Moves the foreground window on to the next installed keyboard layout.</summary>
    public bool NextLanguage() =>
        DesktopSwitcher.Run(_ => PostMessage(GetForegroundWindow(), WM_INPUTLANGCHANGEREQUEST, 0x02, 1));

    private static (uint Down, uint Up)? ButtonFlags(int button) => (MouseButton)button switch
    {
        MouseButton.Left => (0x0002, 0x0004),
        MouseButton.Right => (0x0008, 0x0010),
        MouseButton.Middle => (0x0020, 0x0040),
        _ => null
    };

    private static bool UnderProtection(nint window)
    {
        if (window == 0)
        {
            return false;
        }

        var root = GetAncestor(window, GA_ROOT);
        lock (Protected)
        {
            return Protected.Contains(window) || Protected.Contains(root);
        }
    }

    private static nint PointerWindow() => GetCursorPos(out var point) ? WindowFromPoint(point) : 0;

    private static void Mouse(uint flags, int data, int x = 0, int y = 0) =>
        Send(new INPUT { Type = INPUT_MOUSE, Data = { Mouse = new MOUSEINPUT { X = x, Y = y, MouseData = data, Flags = flags } } });

    private static void Key(int vk, bool up)
    {
        var flags = up ? KEYEVENTF_KEYUP : 0;
        if (Extended(vk))
        {
            flags |= KEYEVENTF_EXTENDEDKEY;
        }

        Send(Keyboard((ushort)vk, (ushort)MapVirtualKey((uint)vk, 0), flags));
    }

    // Keys whose scan code carries the E0 prefix.
    private static bool Extended(int vk) =>
        vk is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5 or >= 0xA6 and <= 0xB7;

    private static INPUT Keyboard(ushort vk, ushort scan, uint flags) =>
        new() { Type = INPUT_KEYBOARD, Data = { Keyboard = new KEYBDINPUT { Vk = vk, Scan = scan, Flags = flags } } };

    private static void Send(params INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    // The hooks live on a thread of their own, which must pump messages for Windows to call them.
    private void StartHooks()
    {
        lock (_gate)
        {
            if (_hookThread is not null)
            {
                return;
            }

            using var ready = new ManualResetEventSlim();
            _hookThread = new Thread(() =>
            {
                _hookThreadId = GetCurrentThreadId();
                var module = GetModuleHandle(null);
                var mouse = SetWindowsHookEx(WH_MOUSE_LL, _mouseHook, module, 0);
                var keyboard = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardHook, module, 0);
                ready.Set();
                while (GetMessage(out var message, 0, 0, 0) > 0)
                {
                    DispatchMessage(ref message);
                }

                UnhookWindowsHookEx(mouse);
                UnhookWindowsHookEx(keyboard);
            })
            {
                IsBackground = true,
                Name = "DorvaVia input hooks"
            };
            _hookThread.Start();
            ready.Wait();
        }
    }

    private nint OnMouse(int code, nint message, nint info)
    {
        if (code >= 0 && (Marshal.ReadInt32(info, 12) & LLMHF_INJECTED) == 0)
        {
            if (_locked)
            {
                return 1;
            }

            // Said once when the viewer was driving the pointer lately, not for every local move.
            var now = Clock.TickCount64;
            var taken = now - Volatile.Read(ref _remoteAt) < 2000;
            Volatile.Write(ref _localMoveAt, now);
            if (taken && !_takenBack)
            {
                MouseTakenBack?.Invoke();
            }

            _takenBack = taken;
        }

        return CallNextHookEx(0, code, message, info);
    }

    private nint OnKeyboard(int code, nint message, nint info)
    {
        if (code >= 0 && _locked && (Marshal.ReadInt32(info, 8) & LLKHF_INJECTED) == 0)
        {
            return 1;
        }

        return CallNextHookEx(0, code, message, info);
    }

    /// <summary>Lets go of whatever the viewer still holds down, frees the local input and removes the hooks.</summary>
    public void Dispose()
    {
        _locked = false;
        DesktopSwitcher.Run(_ =>
        {
            foreach (var vk in _heldKeys)
            {
                Key(vk, true);
            }

            foreach (var button in _heldButtons)
            {
                if (ButtonFlags(button) is { } flags)
                {
                    Mouse(flags.Up, 0);
                }
            }

            _heldKeys.Clear();
            _heldButtons.Clear();
            return true;
        });

        if (_hookThread is not null)
        {
            PostThreadMessage(_hookThreadId, WM_QUIT, 0, 0);
        }
    }

    private delegate nint HookProc(int code, nint message, nint info);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint Window;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public POINT Point;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int X, Y, MouseData;
        public uint Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public int Type;
        public InputUnion Data;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadKeyboardLayout(string id, uint flags);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG message, nint window, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG message);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
