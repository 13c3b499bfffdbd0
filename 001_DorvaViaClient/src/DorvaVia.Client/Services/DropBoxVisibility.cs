/*
 * Marks a window with a property named after an account, and lets any process on the same desktop
 * find that window or test whether it is visible. Register attaches a Registration that sets the
 * property once the window has a handle and removes it when the window closes or the registration
 * is disposed. ShouldShow and InteractiveShell enumerate top-level windows and look up the same
 * property, so both sides must derive the name through PropertyName from the same account text.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>Finds the interface window that was marked for an account.</summary>
/// <remarks>A window is marked with a window property whose name is derived from the account, so
/// that another process can find it and tell whether it is visible.</remarks>
public static class DropBoxVisibility
{
    private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetProp(IntPtr window, string name, IntPtr value);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetProp(IntPtr window, string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr RemoveProp(IntPtr window, string name);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    private sealed class Registration : IDisposable
    {
        private readonly Window _window;
        private readonly string _property;
        /// <summary>
        /// Zero until SetProp succeeds; when non-zero it shows the marker is set and is the handle
        /// it must later be removed from.
        /// </summary>
        private IntPtr _handle;
        private bool _disposed;

        public Registration(Window window, string property)
        {
            _window = window;
            _property = property;
            _window.SourceInitialized += Initialized;
            _window.Closed += Closed;
            // Before SourceInitialized the handle is still zero, so this call does nothing and the
            // Initialized handler sets the marker instead.
            SetMarker();
        }

        private void Initialized(object? sender, EventArgs e) => SetMarker();
        private void Closed(object? sender, EventArgs e) => Dispose();

        private void SetMarker()
        {
            // After disposal, or once the marker is set, a further call does nothing, so the
            // marker is set at most once.
            if (_disposed || _handle != IntPtr.Zero) return;
            var handle = new WindowInteropHelper(_window).Handle;
            if (handle != IntPtr.Zero && SetProp(handle, _property, new IntPtr(1)))
                _handle = handle;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first so that a late call to SetMarker cannot put the marker back.
            _disposed = true;
            _window.SourceInitialized -= Initialized;
            _window.Closed -= Closed;
            if (_handle != IntPtr.Zero) RemoveProp(_handle, _property);
            _handle = IntPtr.Zero;
        }
    }

    public static IDisposable Register(Window window, string account)
        => new Registration(window, PropertyName(account));

    public static bool ShouldShow(Window mainWindow, bool agent, string account)
    {
        if (!agent) return mainWindow.IsVisible;
        string property = PropertyName(account);
        bool found = false, visible = false;
        EnumWindows((window, _) =>
        {
            if (GetProp(window, property) == IntPtr.Zero) return true;
            found = true;
            visible = IsWindowVisible(window);
            // Returning false stops the enumeration at the first visible marked window, while
            // hidden marked windows let it go on looking.
            return !visible;
        }, IntPtr.Zero);
        // With no marked window at all the result is true; if marked windows exist but none is
        // visible, it is false.
        return !found || visible;
    }

    /// <summary>Returns the window marked for this account, or zero if there is none.</summary>
    public static IntPtr InteractiveShell(string account)
        => FindWindowWithMarker(PropertyName(account));

    private static IntPtr FindWindowWithMarker(string property)
    {
        IntPtr shell = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            if (GetProp(window, property) == IntPtr.Zero) return true;
            shell = window;
            return false;
        }, IntPtr.Zero);
        return shell;
    }

    private static string PropertyName(string account)
    {
        // Normalizing and lowercasing first gives differently cased spellings of one account the
        // same name, and the SHA-256 hash always yields 64 hex digits.
        string normalized = IdText.Normalize(account).ToLowerInvariant();
        using var sha = SHA256.Create();
        return "DorvaVia.InteractiveShell." + BitConverter.ToString(
            sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "");
    }
}
