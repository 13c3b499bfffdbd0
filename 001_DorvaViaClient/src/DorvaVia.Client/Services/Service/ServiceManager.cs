using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using DorvaVia.Client.Compat;

namespace DorvaVia.Client.Services.Service
{
    /// <summary>
    /// Installs, removes and inspects the background host service through sc.exe, which
    /// ships with Windows everywhere this runs.
    /// </summary>
    public static class ServiceManager
    {
        private const int ServiceDoesNotExist = 1060; // ERROR_SERVICE_DOES_NOT_EXIST

        public static bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static ServiceState Query()
        {
            var (code, output) = Sc("query", "DorvaViaHost");
            return StateOf(code, output);
        }

        /// <summary>What sc.exe's answer to a query says of the service.</summary>
        internal static ServiceState StateOf(int code, string output)
        {
            if (code == ServiceDoesNotExist) return ServiceState.NotInstalled;

            // The output carries "STATE : 4  RUNNING"; the number is the whole point, the
            // label after it is locale-dependent and has changed between Windows releases.
            var match = StatePattern.Match(output);
            if (match.Success)
            {
                // Only the number is read: 1 is stopped, 4 is running, and any other value, such
                // as pending or paused, is Changing.
                return match.Groups[1].Value switch
                {
                    "4" => ServiceState.Running,
                    "1" => ServiceState.Stopped,
                    _ => ServiceState.Changing,
                };
            }
            // Output with no STATE line, for example a failed query with another code, reads as
            // not installed.
            return ServiceState.NotInstalled;
        }

        /// <summary>The program the registered service actually runs, without the switch.</summary>
        public static string? ProgramPath()
        {
            var (code, output) = Sc("qc", "DorvaViaHost");
            if (code != 0) return null;

            var match = BinaryPathPattern.Match(output);
            if (!match.Success) return null;
            // For BINARY_PATH_NAME : "C:\App\Host.exe" --service, this yields C:\App\Host.exe. An
            // unquoted path stops before the trailing --service.
            var path = (match.Groups["quoted"].Success ? match.Groups["quoted"].Value
                                                       : match.Groups["plain"].Value).Trim();
            return path.Length == 0 ? null : path;
        }

        /// <summary>The file version of the program at the path, or null when it carries none or cannot be read.</summary>
        public static Version? FileVersionOf(string path)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                return info.FileMajorPart == 0 && info.FileMinorPart == 0
                    && info.FileBuildPart == 0 && info.FilePrivatePart == 0
                    ? null
                    : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the registration runs something other than this session's copy while reporting an
        /// older version. Only such a registration is something a session may replace quietly: from a
        /// machine-wide installation a copy of the user's own binary is not, and from the user's own
        /// directory replacing a registration that already names it would not change what runs.
        /// </summary>
        public static bool RunsOlderCopy(string? servicePath, string? running, Version current)
        {
            if (string.IsNullOrEmpty(servicePath) || string.IsNullOrEmpty(running)) return false;
            try
            {
                if (string.Equals(Path.GetFullPath(servicePath), Path.GetFullPath(running),
                    StringComparison.OrdinalIgnoreCase)) return false;
                // A registered program that no longer exists counts as older and may be replaced.
                if (!File.Exists(servicePath)) return true;
                var registered = FileVersionOf(servicePath);
                // An unknown version is never treated as older.
                return registered != null && registered < current;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException
                or UnauthorizedAccessException) { return false; }
        }

        /// <summary>Returns null on success, otherwise a message suitable for showing to the user.</summary>
        public static string? Install(ServiceConfig config, AppSettings preferences,
            string? programPath = null)
        {
            // Failures found here come back as short codes; later ones come back as sc.exe's or
            // the exception's message.
            if (!IsAdministrator()) return "not_admin";

            var exe = programPath ?? ProcessInfo.Path;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "no_exe";

            // The settings and the Host's marker alone, nothing else of the user's. Writing
            // them is a file operation, so a machine that cannot be written fails here rather
            // than after the registration has changed.
            try
            {
                config.Save();
                // WriteHostMarker absorbs its own file errors, so only Save and SaveTo can end the
                // install here.
                ServiceConfig.WriteHostMarker(config.GuestId, config.ForSupport);
                preferences.SaveTo(ServiceConfig.AgentSettingsPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return ex.Message;
            }

            // Replaces whatever was installed before, so the service always matches this build.
            if (Query() != ServiceState.NotInstalled) Remove();

            // sc.exe takes each option name with its "=" as one argument and the value as the
            // next. The quotes keep a path with spaces intact.
            var (addCode, addOutput) = Sc("create", "DorvaViaHost",
                "binPath=", $"\"{exe}\" --service",
                "start=", "auto",
                "DisplayName=", "DorvaVia Host");
            if (addCode != 0) return addOutput.Trim();

            Sc("description", "DorvaViaHost",
                "Keeps this PC reachable for DorvaVia remote support, also at the sign-in screen and after a restart.");

            // Restart after a crash, not on a clean stop, so an update in progress is not fought.
            Sc("failure", "DorvaViaHost", "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/30000");

            // The failure actions above reset their count after 86400 s, one day. The first two
            // crashes restart after 5 s and later ones after 30 s.
            var (startCode, startOutput) = Sc("start", "DorvaViaHost");
            return startCode == 0 || startCode == 1056 // 1056: already running
                ? null
                : startOutput.Trim();
        }

        /// <summary>
        /// Repoints the installed service at the running copy and starts it again. Only for a registration this
        /// machine's own hosts wrote: the caller checks who the registration is for and what runs it before
        /// calling, and refuses to prompt when this is not running as an administrator.
        /// Returns null on success, otherwise a message suitable for showing to the user.
        /// </summary>
        public static string? UpdateInstalled()
        {
            if (!IsAdministrator()) return "not_admin";
            var state = Query();
            // A missing registration is reported with the same code as a missing program.
            if (state == ServiceState.NotInstalled) return "no_exe";

            var exe = ProcessInfo.Path;
            if (exe == null || !File.Exists(exe)) return "no_exe";
            var previous = ProgramPath();
            // The current path is captured before any change so that it can be restored below.
            if (previous == null) return "no_exe";

            // Stopped first, so that what starts afterwards is the repointed program.
            if (state != ServiceState.Stopped)
            {
                var (stopCode, stopOutput) = Sc("stop", "DorvaViaHost");
                if (stopCode != 0 && stopCode != 1062) // 1062: already stopped
                    return stopOutput.Trim();
                // Waits at most 60 × 250 ms = 15 s for the stop.
                for (var i = 0; i < 60 && Query() != ServiceState.Stopped; i++) System.Threading.Thread.Sleep(250);
                if (Query() != ServiceState.Stopped)
                    return Loc.T("Maintenance_StopTimeout");
            }

            var (changeCode, changeOutput) = Sc("config", "DorvaViaHost",
                "binPath=", $"\"{exe}\" --service");
            if (changeCode != 0)
            {
                // A failed config leaves the registration unchanged, so the service is only
                // restarted if it had been running.
                if (state == ServiceState.Running) Sc("start", "DorvaViaHost");
                return changeOutput.Trim();
            }

            var (startCode, startOutput) = Sc("start", "DorvaViaHost");
            if (startCode == 0 || startCode == 1056) // 1056: already running
            {
                // Up to 15 s is allowed for a pending start, and only Running counts as success.
                for (var i = 0; i < 60 && Query() == ServiceState.Changing; i++) System.Threading.Thread.Sleep(250);
                if (Query() == ServiceState.Running) return null;
            }

            // Starting the new copy did not work, and leaving the registration pointing at a copy that will not start would end a support session for
            // good: the old copy, which worked, is put back and, if it was running before, started again.
            if (Sc("config", "DorvaViaHost", "binPath=", $"\"{previous}\" --service").Item1 == 0 && state == ServiceState.Running)
                Sc("start", "DorvaViaHost");

            return startCode == 0 || startCode == 1056 ? Loc.T("Maintenance_StartFailed") : startOutput.Trim();
        }

        /// <summary>Returns null on success, otherwise a message suitable for showing to the user.</summary>
        public static string? Uninstall()
        {
            if (!IsAdministrator()) return "not_admin";

            // The service is removed before its files, so nothing is still reading them.
            var removeError = Remove();

            // System-wide files next, once nothing reads them any more.
            ServiceConfig.Delete();
            ServiceConfig.DeleteHostMarker();
            try { File.Delete(ServiceConfig.AgentSettingsPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            return removeError;
        }

        private static string? Remove()
        {
            if (Query() == ServiceState.NotInstalled) return null;

            Sc("stop", "DorvaViaHost");
            // Wait for the stop rather than assume it: delete refuses while the service is still up.
            for (var i = 0; i < 30 && Query() is ServiceState.Running or ServiceState.Changing; i++)
                System.Threading.Thread.Sleep(500);

            var (code, output) = Sc("delete", "DorvaViaHost");
            // Waits up to 20 × 250 ms = 5 s for the registration to disappear.
            for (var i = 0; i < 20 && Query() != ServiceState.NotInstalled; i++)
                System.Threading.Thread.Sleep(250);
            return code == 0 || code == ServiceDoesNotExist ? null : output.Trim();
        }

        private static (int exit, string output) Sc(params string[] arguments)
        {
            var info = new ProcessStartInfo("sc.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            ProcessArguments.AddAll(info, arguments);

            using var process = Process.Start(info)!;
            // Standard error is appended to the output so that returned messages carry either
            // stream.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static readonly Regex StatePattern = new(@"STATE\s*:\s*(\d+)");
        private static readonly Regex BinaryPathPattern = new(
            @"BINARY_PATH_NAME\s*:\s*(?:""(?<quoted>[^""]+)""|(?<plain>.+?))"
            + @"\s*(?:--service)?\s*$", RegexOptions.Multiline);
    }
}
