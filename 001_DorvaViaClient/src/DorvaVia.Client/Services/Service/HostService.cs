using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace DorvaVia.Client.Services.Service;

/// <summary>
/// The Guest Host service: a Windows service whose entire
/// job is to launch DorvaVia in the console session, in guest mode, with the credentials given at
/// installation, so the machine receives unattended connections before anybody signs in - and keep
/// it running if the program is closed or crashes
///
/// The service runs as LocalSystem in session 0, which can never show the interface. So it supervises
/// a copy of the program started in the console session, and replaces that copy when the console
/// session changes
///
/// A service is a program of its own: `Main` runs this instead of the interface when the command
/// line says so
/// </summary>
public static class HostService
{
    public const string ServiceName = "DorvaViaHost";
    public const string AgentArgument = "--service-agent";
    public const int ExitSignedOut = 1;
    public const int ExitCredentials = 2;

    private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
    private const int SERVICE_START_PENDING = 2;
    private const int SERVICE_STOP_PENDING = 3;
    private const int SERVICE_RUNNING = 4;
    private const int SERVICE_STOPPED = 1;
    private const int SERVICE_ACCEPT_STOP = 0x1;
    private const int SERVICE_ACCEPT_SHUTDOWN = 0x4;
    private const int SERVICE_CONTROL_STOP = 0x1;
    private const int SERVICE_CONTROL_INTERROGATE = 0x4;
    private const int SERVICE_CONTROL_SHUTDOWN = 0x5;
    private const uint WAIT_OBJECT_0 = 0;
    private const uint NoSession = 0xFFFFFFFF;

    private static IntPtr _statusHandle;

    // Kept in fields so the delegates stay alive while native code holds pointers to them
    private static ServiceMainProc _serviceMain;
    private static HandlerEx _handler;

    private static readonly ManualResetEvent StopRequested = new(false);

    // Logs a failed Win32 call with its error code and reports the failure
    internal static bool LogWin32Failure(string api)
    {
        ServiceConfig.Log($"{api} failed (Win32 error {Marshal.GetLastWin32Error()})");
        return false;
    }

    // ---- entry ----

    /// <summary>Runs the control dispatcher and returns when the service stops</summary>
    public static int Run()
    {
        _serviceMain = ServiceMain;

        var table = new[]
        {
            new SERVICE_TABLE_ENTRY { lpServiceName = ServiceName, lpServiceProc = Marshal.GetFunctionPointerForDelegate(_serviceMain) },
            new SERVICE_TABLE_ENTRY(),
        };
        return StartServiceCtrlDispatcherW(table) ? 0 : Marshal.GetLastWin32Error();
    }

    private static void ServiceMain(int argc, IntPtr argv)
    {
        _handler = Handler;
        _statusHandle = RegisterServiceCtrlHandlerExW(ServiceName, _handler, IntPtr.Zero);
        if (_statusHandle == IntPtr.Zero) return;

        SetState(SERVICE_START_PENDING, 0, 5000);

        var supervisor = new Thread(Supervise) { IsBackground = true, Name = "DorvaViaHost supervisor" };
        supervisor.Start();

        SetState(SERVICE_RUNNING, SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN);
        ServiceConfig.Log("service started");

        StopRequested.WaitOne();
        SetState(SERVICE_STOP_PENDING, 0, 15000);
        supervisor.Join(12000);
        ServiceConfig.Log("service stopped");
        SetState(SERVICE_STOPPED, 0);
    }

    private static int Handler(int control, int eventType, IntPtr eventData, IntPtr context)
    {
        switch (control)
        {
            case SERVICE_CONTROL_STOP:
            case SERVICE_CONTROL_SHUTDOWN:
                StopRequested.Set();
                break;
        }
        return 0;
    }

    private static void SetState(int state, int accepted, int waitHint = 0)
    {
        var status = new SERVICE_STATUS
        {
            dwServiceType = SERVICE_WIN32_OWN_PROCESS,
            dwCurrentState = state,
            dwControlsAccepted = accepted,
            dwWaitHint = waitHint,
            dwCheckPoint = state is SERVICE_START_PENDING or SERVICE_STOP_PENDING ? 1 : 0,
        };
        SetServiceStatus(_statusHandle, ref status);
    }

    // ---- the supervisor ----

    /// <summary>
    /// Keeps exactly one agent running in the console session, and restarts it if it stops.
    /// It wakes up often enough to notice a console handover (a sign-in, a switch to the logon
    /// screen) within a second or two
    /// </summary>
    private static void Supervise()
    {
        nint process = 0;
        uint processSession = 0;
        DateTime launchedFor = DateTime.MinValue;
        DateTime nextAttempt = DateTime.MinValue;
        int quickExits = 0;
        DateTime? held = null; // the configuration a refused sign-in came from; null = not refused

        while (!StopRequested.WaitOne(2000))
        {
            try
            {
                var session = WTSGetActiveConsoleSessionId();

                if (process != 0 && WaitForSingleObject(process, 0) == WAIT_OBJECT_0)
                {
                    GetExitCodeProcess(process, out var code);
                    CloseHandle(process);
                    process = 0;

                    quickExits = code == ExitSignedOut ? quickExits + 1 : 0;
                    if (code == ExitCredentials)
                    {
                        // The stored password no longer works: retrying every few seconds achieves nothing
                        // and only produces log noise. Wait until the sign-in itself changes (a new account,
                        // a rewritten configuration)
                        held = launchedFor;
                        ServiceConfig.Log("agent: the stored password is wrong; not trying again until the guest signs in at the program or the service is updated");
                    }
                    nextAttempt = DateTime.UtcNow + TimeSpan.FromSeconds(code == ExitSignedOut ? Math.Min(60, 10 * quickExits) : 3);
                    ServiceConfig.Log($"agent exited with code {code}");
                }

                if (held is { } refusedFor && ConfigStamp() != refusedFor)
                {
                    held = null;
                    nextAttempt = DateTime.MinValue;
                    ServiceConfig.Log("agent: the stored sign-in changed; starting again");
                }

                bool wantAgent = ServiceConfig.Exists;

                if (process != 0 && (processSession != session || !wantAgent))
                {
                    TerminateProcess(process, 0);
                    WaitForSingleObject(process, 3000);
                    CloseHandle(process);
                    process = 0;
                    ServiceConfig.Log(wantAgent ? $"agent stopped: console session is now {session}" : "agent stopped: no configuration");
                }

                if (process == 0 && wantAgent && held == null
                    && session != NoSession && DateTime.UtcNow >= nextAttempt)
                {
                    // The sign-in the agent will start under, so a successful start is remembered against it
                    var stamp = ConfigStamp();

                    if (LaunchAgent(session, out process))
                    {
                        processSession = session;
                        launchedFor = stamp;
                        ServiceConfig.Log($"agent started in session {session}");
                    }
                    else
                    {
                        nextAttempt = DateTime.UtcNow + TimeSpan.FromSeconds(10);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceConfig.Log($"supervisor error: {ex.Message}");
            }
        }

        if (process != 0)
        {
            TerminateProcess(process, 0);
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Starts a copy of the program in the given session, under a copy of this service's own token
    /// moved to that session, so the program runs on that session's screen
    /// </summary>
    private static bool LaunchAgent(uint session, out nint process)
    {
        process = 0;

        const uint MAXIMUM_ALLOWED = 0x02000000;
        const uint TOKEN_ALL_ACCESS = 0xF01FF;
        const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;

        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out var token))
            return LogWin32Failure("OpenProcessToken");

        try
        {
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero,
                    SecurityImpersonation, TokenPrimary, out var tokenDup))
                return LogWin32Failure("DuplicateTokenEx");

            try
            {
                // Without this the copy would start in session 0, where nothing can be seen
                if (!SetTokenInformation(tokenDup, TokenSessionId, ref session, sizeof(uint)))
                    return LogWin32Failure("SetTokenInformation");

                nint environment = 0;
                try
                {
                    if (!CreateEnvironmentBlock(out environment, tokenDup, true))
                    {
                        environment = 0;
                    }

                    var path = DorvaVia.Client.Compat.ProcessInfo.Path
                               ?? throw new InvalidOperationException("No process path.");

                    var startup = new STARTUPINFO
                    {
                        cb = Marshal.SizeOf<STARTUPINFO>(),
                        lpDesktop = @"winsta0\default",
                    };

                    var commandLine = new StringBuilder($"\"{path}\" {AgentArgument}");

                    // CREATE_NO_WINDOW: the copy gets no console window
                    if (!CreateProcessAsUserW(tokenDup, null, commandLine, IntPtr.Zero, IntPtr.Zero,
                            false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                            environment, Path.GetDirectoryName(path), ref startup, out var info))
                        return LogWin32Failure("CreateProcessAsUser");

                    CloseHandle(info.hThread);
                    process = info.hProcess;
                    return true;
                }
                finally
                {
                    if (environment != 0) DestroyEnvironmentBlock(environment);
                }
            }
            finally
            {
                CloseHandle(tokenDup);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>When the configuration file was last written - a new sign-in rewrites it</summary>
    private static DateTime ConfigStamp() => File.GetLastWriteTimeUtc(ServiceConfig.FilePath);

    /// <summary>The Terminal Services session a process is in</summary>
    public static uint? SessionOf(int processId) =>
        ProcessIdToSessionId(processId, out var session) ? session : null;

    private delegate void ServiceMainProc(int argc, IntPtr argv);
    private delegate int HandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SERVICE_TABLE_ENTRY
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string lpServiceName;
        public IntPtr lpServiceProc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public int dwServiceType;
        public int dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    // ---- kernel32 / advapi32 / userenv ----

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcherW([MarshalAs(UnmanagedType.LPArray)] SERVICE_TABLE_ENTRY[] table);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandlerExW(string name, HandlerEx handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref SERVICE_STATUS status);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint code);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint code);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(int processId, out uint sessionId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonation, int tokenType, out nint newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int informationClass, ref uint information, int length);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string application, StringBuilder commandLine, nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION info);
}
