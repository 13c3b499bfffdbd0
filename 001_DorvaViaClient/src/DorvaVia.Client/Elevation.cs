using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

/// <summary>Starts this program again with administrator rights, signed in as before.</summary>
public static class Elevation
{
    /// <summary>The argument the elevated copy is started with.</summary>
    public const string RelaunchArgument = "--elevated-relaunch";

    // UAC prompt cancelled by the user.
    private const int ErrorCancelled = 1223;

    /// <summary>Whether this process is the elevated copy a previous one started.</summary>
    public static bool IsRelaunched { get; } = IsRelaunch(Environment.GetCommandLineArgs().Skip(1));

    /// <summary>Whether the arguments (without the program's own path) carry the relaunch marker.</summary>
    public static bool IsRelaunch(IEnumerable<string> args)
        => args.Any(a => a.Equals(RelaunchArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts the elevated copy after handing it the sign-in. False when the user cancels the UAC prompt or the
    /// copy cannot be started; this process then goes on as it is.
    /// </summary>
    public static bool TryRelaunch()
    {
        var path = ProcessInfo.Path;
        if (path is null) return false;
        CredentialHandover.Write();
        try
        {
            using var copy = Process.Start(new ProcessStartInfo(path, RelaunchArgument)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(path)!,
            });
            if (copy is not null) return true;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            // The user said no.
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Record("handled", "elevation", e, false);
        }
        CredentialHandover.Discard();
        return false;
    }
}
