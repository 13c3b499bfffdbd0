using DorvaVia.Client.Views;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DorvaVia.Client.Services;

/// <summary>The program's local record, so they can see it, read it to us or throw it away.</summary>
public static class LogFiles
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaVia");
    private static readonly string ViewPath = Path.Combine(Folder, "logs-view.txt");

    /// <summary>Where 1.4.51 put the update record.</summary>
    private static readonly string OldUpdateLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorvaVia", "update.log");

    /// <summary>What looks like a log on this computer, including the error log that was set aside.</summary>
    private static string[] Paths => [CrashLog.LogPath, StreamLog.LogPath, ErrorReporter.LogPath,
        Path.Combine(Path.GetDirectoryName(ErrorReporter.LogPath)!, "errors.old.log"),
        OldUpdateLog, Service.ServiceConfig.LogPath];

    /// <summary>Shows them all in one file and opens it in Notepad. Returns false when there is nothing to show.</summary>
    public static bool Show()
    {
        var all = new StringBuilder();
        var any = false;
        foreach (var path in Paths)
        {
            var text = TryRead(path, out var denied);
            // A missing or locked file is left out, but one we are not allowed to read still gets
            // its section so the reader knows it exists.
            if (text is null && !denied) continue;
            any = true;
            all.AppendLine(new string('#', 100)).AppendLine("# " + path).AppendLine(new string('#', 100)).AppendLine()
                .AppendLine(text ?? "(no access: run the program as a Windows administrator to read this file)").AppendLine();
        }
        // With nothing to show, no file is written and Notepad is not opened.
        if (!any) return false;

        Directory.CreateDirectory(Folder);   // the folder may not exist yet
        // The byte order mark lets Notepad read the text as UTF-8; each call overwrites the
        // previous view.
        File.WriteAllText(ViewPath, all.ToString(), new UTF8Encoding(true));
        // The quotes keep a path with spaces as one argument. Start failures come back as
        // IOException, so callers handle one exception type.
        try { Process.Start("notepad.exe", '"' + ViewPath + '"')?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { throw new IOException(ex.Message, ex); }
        return true;
    }

    /// <summary>Gets rid of everything. Returns the files that could not be: not one bad file may stop the others from being looked at.</summary>
    public static List<string> Clear()
    {
        var failed = new List<string>();
        try { ErrorReporter.ClearLog(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed.Add(ErrorReporter.LogPath); }
        // The combined view goes too. Each file has its own try, so one failure only adds that
        // path to the list.
        foreach (var path in new[] { CrashLog.LogPath, StreamLog.LogPath, OldUpdateLog, Service.ServiceConfig.LogPath, ViewPath })
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed.Add(path); }
        return failed;
    }

    /// <summary>Whether we could not read because we are not allowed to, which is something the support picture should say rather than pass off as an empty log.</summary>
    private static string? TryRead(string path, out bool denied)
    {
        denied = false;
        try
        {
            // A missing file returns null with denied false, so Show skips it entirely.
            if (!File.Exists(path)) return null;
            // The file may be open for writing, so share it while reading.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(s, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (UnauthorizedAccessException) { denied = true; return null; }
        catch (IOException) { return null; }
    }
}
