using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorvaVia.Client.Services;

/// <summary>Puts a window's title bar and its buttons in step with the app's theme.</summary>
/// <remarks>The attribute is set again whenever the theme changes, until the window is closed.</remarks>
public static class DarkTitleBar
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window)
    {
        Update(window);
        ThemeManager.Changed += ThemeChanged;
        // The event is static, so it would otherwise keep a closed window alive and keep updating
        // it.
        window.Closed += (_, _) => ThemeManager.Changed -= ThemeChanged;

        // Changed may be raised on another thread, so the update is queued on the window's own
        // dispatcher.
        void ThemeChanged() => window.Dispatcher.InvokeAsync(() => Update(window));
    }

    private static void Update(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // There is no handle before the window source exists, so nothing is set until the next
        // theme change.
        if (handle == IntPtr.Zero) return;
        int enabled = ThemeManager.IsDark ? 1 : 0;
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
    }
}
