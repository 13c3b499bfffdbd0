using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DorvaVia.Client.Compat;
using Microsoft.Win32.SafeHandles;

namespace DorvaVia.Client.Services;

/// <summary>
/// The user signed in at this computer's screen. The service's copy of the program runs as SYSTEM, and an elevated
/// copy takes no drops from Explorer, so the drop box runs as a helper process of that user, and what the user
/// dropped or chose is opened as them.
/// </summary>
public static class FileDropHostLauncher
{
    /// <summary>The switch the helper is started with; the pipe's name follows it.</summary>
    public const string HelperArgument = "--file-drop";

    private const uint TokenAssignPrimary = 0x1, TokenDuplicate = 0x2, TokenImpersonate = 0x4, TokenQuery = 0x8;
    private const uint MaximumAllowed = 0x02000000, QueryLimitedInformation = 0x1000, UnicodeEnvironment = 0x400;
    private const int SecurityImpersonation = 2, TokenPrimary = 1;

    /// <summary>The desktop user's SID, or null when nobody is signed in at the screen.</summary>
    public static string? GetTargetUserSid()
    {
        using var token = DesktopToken();
        if (token == null) return null;
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        return identity.User?.Value;
    }

    /// <summary>Runs <paramref name="action"/> impersonating the desktop user, who must still be <paramref name="sid"/>.</summary>
    /// <exception cref="UnauthorizedAccessException">Someone else, or nobody, is at the screen now.</exception>
    public static T AsDesktopUser<T>(string sid, Func<T> action)
    {
        using var token = DesktopToken();
        using var identity = token == null ? null : new WindowsIdentity(token.DangerousGetHandle());
        if (identity?.User is not { } user || !string.Equals(user.Value, sid, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(Loc.T("Browser_NoDesktop"));
        return WindowsIdentity.RunImpersonated(identity.AccessToken, action);
    }

    /// <summary>Opens a dropped file for reading with the rights of the user who dropped it.</summary>
    public static Stream OpenRead(string path, string? sid) =>
        AsDesktopUser(sid ?? throw new UnauthorizedAccessException(Loc.T("Browser_NoDesktop")),
            () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));

    /// <summary>Starts the drop box helper on the desktop user's screen, as that user, to talk over <paramref name="pipe"/>.</summary>
    internal static Process Start(string pipe)
    {
        var path = ProcessInfo.Path ?? throw new InvalidOperationException("No process path.");
        var arguments = $"{HelperArgument} {pipe}";
        using var self = WindowsIdentity.GetCurrent();
        if (!self.IsSystem && !new WindowsPrincipal(self).IsInRole(WindowsBuiltInRole.Administrator))
            return Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false })
                ?? throw new InvalidOperationException("The drop box did not start.");

        using var token = DesktopToken() ?? throw new UnauthorizedAccessException(Loc.T("Browser_NoDesktop"));
        if (!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
            throw new Win32Exception();
        using (primary)
        {
            if (!CreateEnvironmentBlock(out var environment, primary, false)) environment = IntPtr.Zero;
            try
            {
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
                var commandLine = new StringBuilder($"\"{path}\" {arguments}");
                var directory = Path.GetDirectoryName(path);
                ProcessInformation info;
                // SYSTEM may hand a process a token; an elevated administrator goes through the secondary logon.
                var started = self.IsSystem
                    ? CreateProcessAsUserW(primary, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        UnicodeEnvironment, environment, directory, ref startup, out info)
                    : CreateProcessWithTokenW(primary, 0, null, commandLine, UnicodeEnvironment, environment,
                        directory, ref startup, out info);
                if (!started) throw new Win32Exception();
                CloseHandle(info.Thread);
                try { return Process.GetProcessById(info.ProcessId); }
                finally { CloseHandle(info.Process); }
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            }
        }
    }

    // The console session's user when this is the service's copy; otherwise the owner of the shell on this
    // desktop, or this process's own user where there is no shell.
    private static SafeAccessTokenHandle? DesktopToken()
    {
        SafeAccessTokenHandle token;
        using (var self = WindowsIdentity.GetCurrent())
            if (self.IsSystem)
                return WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token) ? token : null;
        const uint access = TokenQuery | TokenDuplicate | TokenImpersonate | TokenAssignPrimary;
        var shell = GetShellWindow();
        if (shell != IntPtr.Zero && GetWindowThreadProcessId(shell, out var id) != 0)
        {
            using var process = OpenProcess(QueryLimitedInformation, false, id);
            if (!process.IsInvalid && OpenProcessToken(process, access, out token)) return token;
        }
        using var current = new SafeProcessHandle(new IntPtr(-1), false);
        return OpenProcessToken(current, access, out token) ? token : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountX, CountY, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token, string? application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment,
        string? directory, ref StartupInfo startup, out ProcessInformation info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logonFlags, string? application,
        StringBuilder commandLine, uint flags, IntPtr environment, string? directory, ref StartupInfo startup,
        out ProcessInformation info);
}
