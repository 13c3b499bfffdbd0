using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Input;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;
using DorvaVia.Core.Transport;
using Microsoft.Win32;

namespace DorvaVia.Client;

public static class Program
{
    // Switch the process relaunches itself with after an update has installed a new service.
    internal const string ServiceRestartArgument = "--after-service-update";

    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before any client setup. Only the first argument counts, in any letter case.
        if (args.Length > 0 && args[0].Equals("--service", StringComparison.OrdinalIgnoreCase))
            return HostService.Run();

        // TLS 1.2 on Windows versions older than 8.1.
        if (Environment.OSVersion.Version < new Version(6, 3))
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // Wire the relay certificate-chain revocation policy into the shared connection code.
        WebSocketConnection.GetCachedRelayRevocationCheck = () => RelayRevocation.Check;

        // Handlers before the app object exists, so even a failure during startup is
        // caught, logged, and shown as a dialog rather than a silent process exit.
        CrashLog.Install();
        ErrorReporter.Install();
        // Set before App exists, so every window is created with the process-wide render mode
        // already chosen.
        if (CrashLog.SoftwareRenderingRequested)
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.DispatcherUnhandledException += (_, e) =>
            {
                // Handled first, so the dispatcher survives while TrySurvive decides, given
                // whether any window is still visible.
                e.Handled = true;
                if (CrashLog.TrySurvive(e.Exception, app.Windows.OfType<Window>().Any(w => w.IsVisible))) return;
                CrashLog.ShowFatal(e.Exception);
                // Put the UAC policy back before the process ends.
                try { new UacGuard(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", null).Restore(); }
                catch (Exception guardException) when (guardException is IOException or UnauthorizedAccessException) { }
                // Ends the process at once instead of returning through Run.
                Environment.Exit(1);
            };
            var code = app.Run();
            // After an update of the service, the updated client is started again.
            if (app.RestartAfterServiceUpdate)
                StartUpdatedClient();
            return code;
        }
        catch (Exception ex)
        {
            CrashLog.ShowFatal(ex);
            return 1;
        }
    }

    private static void StartUpdatedClient()
    {
        try
        {
            var path = ProcessInfo.Path ?? throw new InvalidOperationException();
            // Written before the child starts so it can find the credentials.
            CredentialHandover.Write(); // the updated client signs in on its own
            // Disposing releases only this process's handle; the child keeps running. A null from
            // Process.Start counts as a failure.
            using var child = Process.Start(new ProcessStartInfo(path, ServiceRestartArgument)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)!,
            }) ?? throw new InvalidOperationException();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            // A failed restart only shows a message. Main still returns the exit code from Run.
            MessageBox.Show(Loc.T("Service_RestartFailed"), "DorvaVia");
        }
    }
}
