using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;

namespace DorvaVia.Client.Services;

/// <summary>Records what the program could not survive, so a bug can be read out afterwards.</summary>
public static partial class CrashLog
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaVia");

    public static string LogPath { get; } = Path.Combine(Folder, "crash.log");
    private static readonly string SoftwareFlagPath = Path.Combine(Folder, "software-rendering");

    private static readonly HashSet<int> GraphicsErrors = new()
    {
        unchecked((int)0x88980406), // the WPF render thread
        unchecked((int)0x88980400),
        unchecked((int)0x88980411),
        unchecked((int)0x8898009B),
        unchecked((int)0x887A0005), // DXGI, while drawing a frame
        unchecked((int)0x887A0006),
        unchecked((int)0x887A0007),
        unchecked((int)0x887A0020),
    };

    private static readonly Queue<DateTime> Survived = new();

    /// <summary>Present while a start is under way; holds how many starts in a row have not finished.</summary>
    private static readonly string StartingPath = Path.Combine(Folder, "starting");

    private static bool _rescueStart;

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("thread", e.ExceptionObject as Exception, terminating: true);

        // An exception thrown on a task that is never awaited passes through here.
        TaskScheduler.UnobservedTaskException += (_, e) => Write("task", e.Exception, terminating: false);
    }

    /// <summary>Whether this PC is known to need the program to draw in software.</summary>
    public static bool SoftwareRenderingRequested
        => File.Exists(SoftwareFlagPath);

    /// <summary>Records that this start is under way, and how many in a row already were.</summary>
    /// <remarks>Returns whether the previous starts kept ending before any window appeared, in
    /// which case this one draws in software.</remarks>
    public static bool BeginStart()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            int previous = File.Exists(StartingPath)
                && int.TryParse(File.ReadAllText(StartingPath).Trim(), out int seen)
                    ? seen : 0;
            File.WriteAllText(StartingPath,
                (previous + 1).ToString(CultureInfo.InvariantCulture));

            _rescueStart = previous >= 2;
            if (_rescueStart)
                Append($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [start] DorvaVia {AppVersion.Text}: the "
                    + $"last {previous} starts ended before any window appeared; this one draws in software "
                    + $"and skips the splash.{Environment.NewLine}{Environment.NewLine}");
            return _rescueStart;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Without the record, the start goes on drawing as usual.
            return false;
        }
    }

    /// <summary>Called once the first window is shown and has drawn, or once the start has been
    /// abandoned, so the next start does not react to one that was supposed to end.</summary>
    /// <remarks>When a start that drew in software showed its window, that is remembered for this
    /// PC.</remarks>
    public static void StartFinished(bool windowShown)
    {
        try
        {
            if (File.Exists(StartingPath)) File.Delete(StartingPath);

            if (windowShown && _rescueStart && !SoftwareRenderingRequested)
            {
                File.WriteAllText(SoftwareFlagPath, DateTime.Now.ToString("o"));
                Append($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [start] drawing in software let the program "
                    + $"start; it stays on for this PC (delete the file 'software-rendering' beside this "
                    + $"log to go back).{Environment.NewLine}{Environment.NewLine}");
            }
            _rescueStart = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Puts a record down unless that is not possible.</summary>
    private static void Append(string text)
    {
        try { File.AppendAllText(LogPath, text); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether an error that escaped to a ui event ought to let the program go on.</summary>
    /// <remarks>Only while a window is open, never for a graphics error, and only a handful of
    /// times in quick succession, because an error repeating forever is a loop, not a momentary
    /// slip.</remarks>
    public static bool TrySurvive(Exception error, bool anyWindowOpen)
    {
        if (!anyWindowOpen || LooksLikeGraphicsProblem(error)) return false;

        var now = DateTime.UtcNow;
        lock (Survived)
        {
            while (Survived.Count > 0 && now - Survived.Peek() > TimeSpan.FromSeconds(30))
                Survived.Dequeue();
            if (Survived.Count >= 4) return false;
            Survived.Enqueue(now);
        }

        Write("ui, went on", error, terminating: false);

        if (error is OutOfMemoryException) GC.Collect();
        return true;
    }

    private static bool LooksLikeGraphicsProblem(Exception error)
    {
        for (var e = error; e is not null; e = e.InnerException)
            if (e is COMException com && GraphicsErrors.Contains(com.HResult)) return true;
        return false;
    }

    public static void ShowFatal(Exception error)
    {
        Write("fatal", error, terminating: true);

        // A short chance to send the report before the program ends.
        ErrorReporter.TrySendNow(TimeSpan.FromSeconds(4));

        try
        {
            MessageBox.Show(
                Loc.Has("Crash_Message") ? Loc.T("Crash_Message", LogPath)
                    : $"DorvaVia stopped because of an error. Details were saved in:\n{LogPath}",
                "DorvaVia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception e) when (e is InvalidOperationException or COMException)
        {
        }
    }

    /// <summary>Whether this process runs elevated.</summary>
    private static bool RunsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception e) when (e is InvalidOperationException or SecurityException) { return false; }
    }
}
