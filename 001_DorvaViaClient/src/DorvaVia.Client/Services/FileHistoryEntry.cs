namespace DorvaVia.Client.Services;
// One transfer's local history record.
public sealed record FileHistoryEntry(
    System.DateTime TimeUtc,
    string Account,
    bool Outgoing,
    string Name,
    long Size,
    string Peer,
    string Result,
    string Detail,
    bool Paste);
