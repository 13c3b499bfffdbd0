using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DorvaVia.Client.Services
{
    /// <summary>
    /// Ensures only one interactive copy of the client runs at a time.
    ///
    /// <para>
    /// The mutex lives in the session's own namespace (<c>Local\</c>), so the guard covers the
    /// interactive session the copy was started in.
    /// </para>
    /// </summary>
    public static class SingleInstance
    {
        private const string MutexName = @"Local\DorvaVia.Client.Interactive";
        /// <summary>
        /// Kept in a field so the handle stays open for the life of the process. Until Release, it
        /// is what marks this copy as the running one.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Tries to claim the instance. Fails closed if the mutex cannot be created.
        /// </summary>
        public static bool TryAcquire()
        {
            // Catching only what mutex creation can actually allow.
            try
            {
                // createdNew is the whole point: true means this process created the mutex and
                // therefore owns it, so this client is the only interactive copy.
                _mutex = new Mutex(true, MutexName, out bool createdNew);

                // The mutex was requested as initially owned, so a new mutex is already held by
                // this thread.
                if (createdNew)
                    return true;

                // Another copy exists. Drop our handle and refuse to start.
                _mutex.Dispose();
                _mutex = null;
                return false;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                                    || ex is WaitHandleCannotBeOpenedException
                                    || ex is System.IO.IOException)
            {
                // FAIL CLOSED. If the single-instance mutex cannot be created, refuse to start
                // rather than silently running without the guard.
                _mutex = null;
                return false;
            }
        }

        /// <summary>Releases the mutex on a deliberate exit so an update can replace the file.</summary>
        public static void Release()
        {
            // Taken into a local rather than read and then cleared through the field afterwards,
            // so a second call cannot release a mutex the first had already let go.
            Mutex held = Interlocked.Exchange(ref _mutex, null);
            if (held == null) return;

            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex. The handle is disposed either way.
            try { held.ReleaseMutex(); }
            catch (Exception ex) when (ex is ApplicationException || ex is ObjectDisposedException) { }
            held.Dispose();
        }

        /// <summary>
        /// Ends a copy in this session that has stopped answering, so a launch does not have to
        /// answer "already open" for a window that will never open.
        /// </summary>
        /// <returns>True when a stuck copy was ended and the caller should start again.</returns>
        public static bool EndStuckCopy()
        {
            try
            {
                using var self = Process.GetCurrentProcess();

                bool ended = false;

                foreach (var other in Process.GetProcessesByName(self.ProcessName))
                {
                    using (other)
                    {
                        try
                        {
                            // GetProcessesByName lists every session, so this copy and copies in
                            // other sessions are skipped.
                            if (other.Id == self.Id || other.SessionId != self.SessionId) continue;
                            if (!IsStuck(other)) continue;

                            // Kill or the checks before it can throw if the copy exits meanwhile.
                            // That is caught per process, so the rest are still looked at.
                            other.Kill();
                            // The wait is bounded; ended is set even if the copy has not gone
                            // within five seconds.
                            other.WaitForExit(5000);
                            ended = true;
                        }
                        catch (Exception ex) when (ex is InvalidOperationException
                                                || ex is System.ComponentModel.Win32Exception
                                                || ex is NotSupportedException) { }
                    }
                }

                return ended;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                                    || ex is System.ComponentModel.Win32Exception
                                    || ex is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A copy at least twenty seconds old, running as an ordinary user, that has no main
        /// window. Looked at three times rather than once, so a copy that is merely busy is not
        /// taken for one that will never speak again.
        /// </summary>
        private static bool IsStuck(Process other)
        {
            // StartTime is local time, hence DateTime.Now. A copy younger than this may still be
            // creating its window.
            if (DateTime.Now - other.StartTime < TimeSpan.FromSeconds(20)) return false;
            if (!RunsAsOrdinaryUser(other)) return false;

            // Three looks spread over about three seconds, with two pauses of 1.5 s.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) Thread.Sleep(1500);

                // Process caches MainWindowHandle; Refresh makes each look a fresh one.
                other.Refresh();
                if (other.HasExited) return false;
                if (other.MainWindowHandle != IntPtr.Zero) return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps trying for a short while before giving up, so a second launch that arrives while
        /// the first is still shutting down does not mistake that for a fault.
        /// </summary>
        public static bool TryAcquire(TimeSpan wait)
        {
            var deadline = DateTime.UtcNow + wait;
            // TryAcquire returns false both when another copy holds the mutex and when creating it
            // failed; both are retried until the deadline.
            while (!TryAcquire())
            {
                if (DateTime.UtcNow >= deadline) return false;
                System.Threading.Thread.Sleep(200);
            }
            return true;
        }

        // A copy running as SYSTEM is never ended from here; anything else in this session is.
        private static bool RunsAsOrdinaryUser(Process other)
        {
            // A token that cannot be opened counts as not ordinary, so that copy is never ended.
            if (!OpenProcessToken(other.SafeHandle, 0x0008, out IntPtr token)) return false;
            try
            {
                using (var identity = new WindowsIdentity(token))
                    return !identity.IsSystem;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                // Only reached after the token was opened, so there is always a handle to close.
                CloseHandle(token);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Tells the user a copy is already running, and raises it.
        /// </summary>
        public static void NotifyAlreadyRunning()
        {
            BringOtherToFront();

            // The box is laid out right to left.
            System.Windows.MessageBox.Show(
                Loc.T("Instance_Running"),
                Loc.T("Instance_Title"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information,
                System.Windows.MessageBoxResult.OK,
                System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
        }

        /// <summary>
        /// Brings the existing copy's window to the front, restoring it first if it is minimised.
        ///
        /// <para>
        /// A window parked off-screen is left alone.
        /// </para>
        /// </summary>
        private static void BringOtherToFront()
        {
            try
            {
                using var self = Process.GetCurrentProcess();

                foreach (var other in Process.GetProcessesByName(self.ProcessName))
                {
                    using (other)
                    {
                        if (other.Id == self.Id || other.SessionId != self.SessionId) continue;
                        if (other.MainWindowHandle == IntPtr.Zero) continue;

                        bool iconic = IsIconic(other.MainWindowHandle);
                        // Only windows that are not minimised are tested for being parked; a
                        // minimised one is restored instead.
                        if (!iconic
                            && GetWindowRect(other.MainWindowHandle, out Rect where)
                            && where.Left <= -30000)
                            continue;   // parked off-screen; leave it hidden

                        if (iconic) ShowWindow(other.MainWindowHandle, SwRestore);
                        SetForegroundWindow(other.MainWindowHandle);
                        // Stops at the first window raised.
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException) { }
        }

        private const int SwRestore = 9;

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
