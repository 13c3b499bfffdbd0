using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using DorvaVia.Client.Services.Service;

namespace DorvaVia.Client.Capture;

/// <summary>
/// Keeps a host's capture work on whichever Windows desktop currently has input.
///
/// A thread may only draw to, grab, and send the input of a desktop it is attached to, and
/// the secure desktop (the logon screen, a UAC prompt, a locked workstation) is a different
/// desktop from the user's. Work handed to <see cref="Run{T}"/> is carried out on one
/// dedicated thread, which is moved to the input desktop before each piece of work.
/// </summary>
public static class DesktopSwitcher
{
    private const uint GenericAll = 0x10000000;

    private const uint DesktopReadObjects = 0x0001;

    private const uint UoiName = 2;

    /// <summary>
    /// Only the one worker takes from this queue, so pieces of work run one at a time in the order
    /// they were added.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// Lazy, so the thread starts only on the first Run with switching on, and only once. As a
    /// background thread it does not keep the process alive.
    /// </summary>
    private static readonly Lazy<Thread> Worker = new(() =>
    {
        var thread = new Thread(() =>
        {
            foreach (var action in Work.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true,
            Name = "DorvaVia input desktop"
        };
        thread.Start();
        return thread;
    });

    /// <summary>
    /// Attach is the only code that touches these three fields, and it runs only on the worker, so
    /// they need no lock.
    /// </summary>
    private static nint _attached;

    private static string? _attachedName;

    private static string? _lastRefused;

    /// <summary>
    /// Whether to act at all. Turned off, work runs on the calling thread and no desktop
    /// is switched.
    /// </summary>
    public static volatile bool Enabled;

    /// <summary>
    /// Names the desktop that currently has input, without attaching to it or switching to
    /// it.
    /// </summary>
    public static string DescribeInputDesktop()
    {
        // Reading the name needs only this minimal access, and the desktop is neither attached nor
        // switched.
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == 0)
        {
            return $"cannot be opened (Win32 error {Marshal.GetLastWin32Error()})";
        }

        var name = NameOf(desktop);
        CloseDesktop(desktop);
        return name.Length > 0 ? name : "(no name)";
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the dedicated desktop thread after moving that thread
    /// to the desktop that currently has input, and hands it the name of the desktop the
    /// thread is on. With switching off, runs it on the calling thread with no name.
    /// </summary>
    public static T Run<T>(Func<string?, T> work)
    {
        if (!Enabled)
        {
            return work(null);
        }

        var worker = Worker.Value;

        // Already on the worker: attach here rather than queue behind ourselves and wait forever.
        if (Thread.CurrentThread == worker)
        {
            return work(Attach());
        }

        // These are written on the worker and read only after done.Wait returns, once done.Set has
        // been called.
        T result = default!;
        ExceptionDispatchInfo? error = null;

        using (var done = new ManualResetEventSlim())
        {
            Work.Add(() =>
            {
                try
                {
                    result = work(Attach());
                }
                catch (Exception ex)
                {
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            });

            done.Wait();

            // Rethrown here, on the caller's thread, with its original stack.
            error?.Throw();
            return result;
        }
    }

    /// <summary>
    /// Moves the calling thread to the desktop that has input, unless it is already there,
    /// and returns the name of the desktop it is attached to afterwards.
    /// </summary>
    private static string? Attach()
    {
        // SetThreadDesktop needs wide access. If the input desktop cannot be opened, the thread
        // stays where it is and reports that desktop's name, which is null before the first move.
        var desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == 0)
        {
            return _attachedName;
        }

        var name = NameOf(desktop);
        // Already on this desktop: the new handle is closed so that only one handle stays open.
        if (name == _attachedName)
        {
            CloseDesktop(desktop);
            return name;
        }

        if (SetThreadDesktop(desktop))
        {
            // The old handle is closed only once the thread is off it.
            if (_attached != 0)
            {
                CloseDesktop(_attached);
            }

            _attached = desktop;
            _attachedName = name;
            _lastRefused = null;
            ServiceConfig.Log($"input desktop: {name}");
            return name;
        }

        // Read before CloseDesktop, which may overwrite the last error.
        var failed = Marshal.GetLastWin32Error();
        CloseDesktop(desktop);

        // Said once per desktop rather than on every pass.
        if (name != _lastRefused)
        {
            ServiceConfig.Log($"input desktop: cannot move to {name} (Win32 error {failed})");
        }

        _lastRefused = name;
        return _attachedName;
    }

    /// <summary>
    /// The name of a desktop handle, via GetUserObjectInformation.
    /// </summary>
    private static string NameOf(nint desktop)
    {
        // 64 UTF-16 characters, passed as a length in bytes. A longer name fails the call, and ""
        // is returned.
        var name = new char[64];
        if (!GetUserObjectInformation(desktop, (int)UoiName, name, name.Length * 2, out _))
        {
            return "";
        }

        return new string(name).TrimEnd('\0');
    }

    [DllImport("user32.dll", EntryPoint = "OpenInputDesktop", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", EntryPoint = "SetThreadDesktop", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll", EntryPoint = "CloseDesktop", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(nint obj, int index, char[] info, int length, out int needed);
}
