using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using DorvaVia.Client.Input;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

public partial class App : Application
{
    private bool _elevationAsked;

    /// <summary>
    /// The update dialog's restart choice, read after the main window closes.
    /// </summary>
    internal bool RestartAfterServiceUpdate { get; private set; }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Closing the login window would otherwise end the app. Shutdown is
        // called explicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        UseBundledIconFontIfNeeded();
        Loc.Load(Resources);
        base.OnStartup(e);
        ApiClientBase.ClientVersion = AppVersion.Text;

        // The group drop box: a helper the main process starts on the desktop
        // user's screen, fed over the named pipe given after the switch.
        if (e.Args.Length > 1 && e.Args[0].Equals(FileDropHostLauncher.HelperArgument, StringComparison.OrdinalIgnoreCase))
        {
            FileDropHostClient.Run(this, e.Args[1]);
            return;
        }

        // The interactive half of one service-mode sign-in: the logged-in
        // desktop process spawns this for the service.
        if (e.Args.Any(a => a.Equals("--service-agent", StringComparison.OrdinalIgnoreCase)))
        {
            StartAgent();
            return;
        }
        ErrorReporter.Start(AppSettings.Load().ApiBaseUrl);

        // This build has no H.264 decoder, so the codec test only says so.
        if (e.Args.Any(a => a.Equals("--codec-test", StringComparison.OrdinalIgnoreCase)))
        {
            RunCodecTest();
            return;
        }

        // Start refuses to queue: a second copy that merely waited would show a
        // second connection screen the moment the first one closed. Only the
        // relaunch this machine asked for is allowed to wait, and only briefly.
        var firstInstance = Elevation.IsRelaunched
            ? SingleInstance.TryAcquire(TimeSpan.FromSeconds(10))
            : SingleInstance.TryAcquire();
        if (!firstInstance)
        {
            // The copy holding the lock can be stuck on its way out; end it and
            // try once more before giving up.
            if (!SingleInstance.EndStuckCopy() || !SingleInstance.TryAcquire(TimeSpan.FromSeconds(3)))
            {
                SingleInstance.NotifyAlreadyRunning();
                Shutdown();
                return;
            }
        }

        // The previous start never finished, so this run draws in software for
        // its whole lifetime.
        var recoveringFromCrash = CrashLog.BeginStart();
        if (recoveringFromCrash)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        var settings = AppSettings.Load();
        ThemeManager.Apply(settings.Theme);

        // The version check runs in the background while the login screen is
        // prepared.
        var api = TryCreateApi(settings);
        var checkTask = api is null
            ? Task.FromResult<UpdateCheckDto?>(null)
            : Task.Run(async () =>
            {
                using (api)
                {
                    return await VersionGate.CheckAsync(api);
                }
            });

        // The boot chime says "the app has started", and a relaunch is the same
        // app coming back up.
        var isRelaunch = Elevation.IsRelaunched
            || e.Args.Contains("--after-service-update", StringComparer.OrdinalIgnoreCase);

        if (!isRelaunch && !recoveringFromCrash && !CrashLog.SoftwareRenderingRequested)
        {
            SplashWindow.Play(settings.SplashSoundFor(settings.LastUsername));
        }
        StartInteractive(checkTask, isRelaunch);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Re-assert the policy in case a crash happened while it was disabled.
        try
        {
            (new UacGuard(Microsoft.Win32.RegistryHive.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", null)).Restore();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Machine policy the user does not own is not ours to restore.
        }

        CrashLog.StartFinished(windowShown: false);
        ErrorReporter.Shutdown();
        SingleInstance.Release();
        LeaveForSure(e.ApplicationExitCode);
        base.OnExit(e);
    }

    /// <summary>
    /// Ends the process a few seconds after shutdown unless it has ended on its
    /// own.
    /// </summary>
    /// <param name="exitCode">The exit code the process ends with.</param>
    private static void LeaveForSure(int exitCode)
    {
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(6));
            TerminateProcess(GetCurrentProcess(), (uint)exitCode);
        })
        {
            IsBackground = true,
            Name = "DorvaVia exit guard"
        };
        watchdog.Start();
    }

    private static ApiClient? TryCreateApi(AppSettings settings)
    {
        try
        {
            return new ApiClient(settings.ApiBaseUrl);
        }
        catch (UriFormatException)
        {
            // A saved setting can be anything; the login screen has the proper
            // message for an address that is not there.
            return null;
        }
    }

    private async void StartInteractive(Task<UpdateCheckDto?> checkTask, bool autoSignIn)
    {
        // A short grace only — longer would hold the login screen back over a
        // stopped server.
        var check = await Task.WhenAny(checkTask, Task.Delay(VersionCheckGrace)) == checkTask
            ? await checkTask : null;
        var blocked = check is { Blocked: true } ? VersionGate.MessageFor(check) : null;
        ShowLogin(autoSignIn: autoSignIn, blockedMessage: blocked);
    }

    /// <summary>
    /// How long startup waits for the version probe before drawing the login
    /// screen.
    /// </summary>
    private static readonly TimeSpan VersionCheckGrace = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Uses a bundled icon font when the host machine has neither Segoe MDL2
    /// Assets nor Segoe Fluent Icons, so the icon glyphs still draw.
    /// </summary>
    private void UseBundledIconFontIfNeeded()
    {
        bool hasIconFont;
        try
        {
            hasIconFont = Fonts.SystemFontFamilies.Any(f =>
                f.Source.Equals("Segoe MDL2 Assets", StringComparison.OrdinalIgnoreCase) ||
                f.Source.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Enumerating installed fonts has been seen to throw on broken font caches.
            CrashLog.Write("fonts", ex, terminating: false);
            hasIconFont = false;
        }

        if (!hasIconFont)
        {
            Resources["IconFont"] = new FontFamily(new Uri("pack://application:,,,/Fonts/"), "./#DalvalixIcons");
        }
    }

    /// <summary>
    /// The codec test command: this build cannot run it, so it tells the user
    /// and exits.
    /// </summary>
    private void RunCodecTest()
    {
        MessageBox.Show(
            "این نسخه‌ی گیتی‌دسک آزمون H.264 ندارد (نسخه‌ی .NET Framework).",
            "آزمون H.264", MessageBoxButton.OK, MessageBoxImage.Information);
        Shutdown();
    }

    /// <summary>
    /// Runs a service-mode sign-in's interactive half: sign in with the job's
    /// credentials, then show the session window off-screen until it closes.
    /// </summary>
    private async void StartAgent()
    {
        Services.Service.ServiceAgent.Enter();
        var signedIn = await ServiceAgent.SignInAsync(CancellationToken.None);
        if (signedIn is not { } agentSession)
        {
            // Refused credentials and every other failure leave with different
            // exit codes.
            Shutdown(ServiceAgent.CredentialsRefused ? 2 : 1);
            return;
        }
        var (agentSettings, session) = agentSession;
        ErrorReporter.Start(agentSettings.ApiBaseUrl);

        ThemeManager.Apply(agentSettings.Theme);
        ErrorReporter.SetUser(session.User.Username, session.User.Role.ToString());

        var main = new MainWindow(agentSettings, session);
        // Kept off the alt-tab list and off the screen.
        main.ShowInTaskbar = false;
        main.ShowActivated = false;
        main.WindowState = WindowState.Normal;
        main.WindowStartupLocation = WindowStartupLocation.Manual;
        main.Left = -32000;
        main.Top = -32000;
        MainWindow = main;
        main.Closed += (_, _) =>
        {
            session.Api.Dispose();
            // A logout ends with exit code 1, any other close with 0.
            Shutdown(main.LoggedOut ? 1 : 0);
        };
        main.Show();
    }

    private void ShowLogin(string? notice = null, bool autoSignIn = false, string? blockedMessage = null)
    {
        var settings = AppSettings.Load();
        ThemeManager.Apply(settings.Theme);
        var login = new LoginWindow(settings, notice, autoSignIn, blockedMessage);
        // Once the login window has drawn, the start counts as finished.
        login.ContentRendered += (_, _) => CrashLog.StartFinished(windowShown: true);
        if (login.ShowDialog() != true || login.Session is null)
        {
            Shutdown();
            return;
        }

        // A guest shares the operator's screen, which a standard session cannot
        // fully capture — so offer the elevated relaunch once. A guest that
        // declines keeps the limited local session.
        if (login.Session.IsGuest && !_elevationAsked
            && !Elevation.IsRelaunched && !ServiceManager.IsAdministrator())
        {
            _elevationAsked = true;
            if (Elevation.TryRelaunch())
            {
                login.Session.Api.Dispose();
                Shutdown();
                return;
            }
        }

        var session = login.Session;
        ErrorReporter.SetUser(session.User.Username, session.User.Role.ToString());
        var main = new MainWindow(settings, session);
        MainWindow = main;
        main.Closed += (_, _) =>
        {
            session.Api.Dispose();
            ErrorReporter.SetUser(null, null);
            RestartAfterServiceUpdate = main.RestartAfterServiceUpdate;

            // A logout returns to the login screen instead of ending the
            // process. A service-update restart exits outright.
            if (!RestartAfterServiceUpdate && main.LoggedOut)
            {
                ShowLogin(main.LogoutNotice, blockedMessage: main.LogoutBlockedMessage);
                return;
            }

            Shutdown();
        };
        main.Show();
    }
}
