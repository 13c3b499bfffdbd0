using System;

namespace DorvaVia.Client.Services;

public static partial class CrashLog
{
    private static readonly string[] CrashKinds = ["fatal", "thread", "task", "ui"];

    /// <summary>Puts an error down in the crash log and hands it to the error report.</summary>
    /// <param name="where">What ran: one of the crash kinds (fatal, thread, task, ui), or the place of an error
    /// that was caught.</param>
    /// <param name="terminating">Whether the program ends because of it.</param>
    public static void Write(string where, Exception? error, bool terminating)
    {
        Append($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] DorvaVia {AppVersion.Text}"
            + (terminating ? ", the program ends" : "") + Environment.NewLine
            + (error?.ToString() ?? "(no exception)") + Environment.NewLine + Environment.NewLine);
        if (error is null) return;

        var kind = CrashKinds.FirstOrDefault(k => where == k || where.StartsWith(k + ",", StringComparison.Ordinal)) ?? "handled";
        ErrorReporter.Record(kind, where == kind ? "" : where, error, terminating);
    }
}
