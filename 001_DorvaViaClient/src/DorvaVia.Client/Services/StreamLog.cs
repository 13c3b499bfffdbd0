using System;
using System.IO;

namespace DorvaVia.Client.Services
{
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
    }
}
