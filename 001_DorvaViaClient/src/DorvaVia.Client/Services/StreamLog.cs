using System;
using System.IO;

namespace DorvaVia.Client.Services
{
    /// <summary>
    /// Carries the note's text into ErrorReporter without a thrown exception, so there is no stack
    /// trace.
    /// </summary>
    public sealed class StreamNoteException : Exception
    {
        public StreamNoteException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Outcomes of the stream worth reading afterwards rather than a stack trace worth attaching.
    /// </summary>
    public static class StreamLog
    {
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorvaVia");

        /// <summary>
        /// Where the log is kept, in the application's local data folder.
        /// </summary>
        public static string LogPath { get; } = Path.Combine(Folder, "stream.log");

        private static readonly object Gate = new object();

        /// <summary>
        /// Puts one outcome down, one line with its code, and reports it without a stack trace.
        /// </summary>
        public static void Note(string code, string text)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var file = new FileInfo(LogPath);
                    // Above 256 KiB (262,144 bytes) the whole file is deleted and started over,
                    // not trimmed, so the older lines are lost.
                    if (file.Exists && file.Length > 256 * 1024) File.Delete(LogPath);
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{code}] {text}{Environment.NewLine}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            // Outside the lock, and run even when writing the file failed; the exception is
            // created but never thrown.
            ErrorReporter.Record("handled", "stream " + code, new StreamNoteException(text), false);
        }
    }
}
