using System;
using System.Globalization;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services
{
    /// <summary>One file transfer as the UI sees it: the file, how far along it is, and which way it is going. Immutable —
    /// the service swaps the whole record in for each update, so the UI binds to a stable snapshot.</summary>
    public sealed record FileTransferInfo(
        int Id,
        string Name,
        long Size,
        long Done,
        bool Outgoing,
        FileTransferState State,
        string? Detail)
    {
        // Each transfer takes the next value of this counter when it is created.
        private static long _nextOrder;

        /// <summary>The most recently issued creation number.</summary>
        internal static long LatestOrder => System.Threading.Interlocked.Read(ref _nextOrder);

        /// <summary>Position in the list: strictly increasing in creation order and never reused.</summary>
        public long Order { get; } = System.Threading.Interlocked.Increment(ref _nextOrder);

        /// <summary>
        /// A `with` copy keeps the original Order instead of drawing a new number, so updates hold
        /// their list position.
        /// </summary>
        public FileTransferInfo At(long done, FileTransferState state, string? detail = null)
            => this with { Done = done, State = state, Detail = detail };
    }

    /// <summary>Presentation helpers for file transfers: a whole-percent completion value and a one-line status description.
    /// Pure and static.</summary>
    public static class FileStatus
    {
        /// <summary>Whole percent transferred; a file with NO size would otherwise divide by zero (and reads as 100% once done).</summary>
        public static int Percent(FileTransferInfo info)
            => info.Size <= 0 ? (info.State is FileTransferState.Completed or FileTransferState.Confirming ? 100 : 0)
                               : (int)Math.Min(100, info.Done * 100 / info.Size);

        /// <summary>True once the row can no longer change.</summary>
        public static bool IsFinal(FileTransferInfo info)
            => info.State is FileTransferState.Completed or FileTransferState.Declined or FileTransferState.Failed or FileTransferState.Cancelled;

        /// <summary>A failure's machine code as a readable reason: a known code maps to its FileFail_{code} text;
        /// an unknown code shows as its own text.</summary>
        public static string FailReason(string? code)
            => code == "too_large"
                ? Loc.T("FileFail_too_large", 1024L)
                : string.IsNullOrEmpty(code) ? string.Empty
                : Loc.Has("FileFail_" + code) ? Loc.T("FileFail_" + code)
                : code;

        /// <summary>
        /// Failed, and any state not listed, falls to the failure text, with Detail read as the
        /// failure code. Queued and Confirming put the name first rather than passing it into the
        /// text.
        /// </summary>
        public static string Describe(FileTransferInfo info) => info.State switch
        {
            FileTransferState.Queued     => info.Name + " · " + Loc.T("File_Queued"),
            FileTransferState.Confirming => info.Name + " · " + Loc.T("File_Confirming"),
            FileTransferState.Waiting    => Loc.T(info.Outgoing ? "File_Waiting" : "File_IncomingWaiting", info.Name),
            FileTransferState.Active     => Loc.T(info.Outgoing ? "File_Sending" : "File_Receiving", info.Name, FileStatus.Percent(info)),
            FileTransferState.Completed  => Loc.T(info.Outgoing ? "File_Sent" : "File_Received", info.Name, FileStatus.Percent(info)),
            FileTransferState.Declined   => Loc.T(info.Outgoing ? "File_Declined" : "File_IncomingDeclined", info.Name),
            FileTransferState.Cancelled  => Loc.T("File_Cancelled", info.Name),
            _                            => Loc.T("File_Failed", info.Name, FailReason(info.Detail)),
        };

        /// <summary>
        /// Units step by 1024. Invariant culture keeps "." as the decimal mark whatever the UI
        /// culture. For example, 1,572,864 bytes gives "1.5" MB and 1500 bytes gives "1" KB.
        /// </summary>
        public static string Size(long bytes)
            => bytes < 1024 ? Loc.T("Fmt_Bytes", bytes)
            : bytes < 1024 * 1024 ? Loc.T("Fmt_KB", (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture))
            : Loc.T("Fmt_MB", (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture));
    }
}
