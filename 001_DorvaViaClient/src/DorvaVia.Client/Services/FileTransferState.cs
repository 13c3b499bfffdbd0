namespace DorvaVia.Client.Services;

/// <summary>The steps of one file transfer, in order; the last four are final.</summary>
public enum FileTransferState
{
    Queued,
    Confirming,
    Waiting,
    Active,
    Completed,
    Declined,
    Cancelled,
    Failed
}

/// <summary>
/// One line of the recent-files list. It also crosses the drop box's pipe as JSON, so it stays a plain record:
/// Status is the text shown, State the step it stands for.
/// </summary>
public sealed record RecentFileRow(long Order, string Name, string Status, string? Direction, int Percent,
    FileTransferState State, bool Outgoing)
{
    public bool Pending => State is not (FileTransferState.Completed or FileTransferState.Declined
        or FileTransferState.Cancelled or FileTransferState.Failed);

    public bool InProgress => State == FileTransferState.Active;
}
