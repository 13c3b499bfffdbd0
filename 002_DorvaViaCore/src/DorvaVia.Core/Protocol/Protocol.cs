/*
 * Immutable records describing file transfer messages tied together by a shared TransferId, plus
 * group membership lists and directory browsing entries.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Protocol
{
    /// <summary>
    /// Only TransferId, Name and Size are required; Paste defaults to false, the batch fields to
    /// zero and the two optional strings to null when omitted.
    /// </summary>
    public sealed record FileOffer(
        int TransferId,
        string Name,
        long Size,
        bool Paste = false,
        int Batch = 0,
        int BatchCount = 0,
        long BatchBytes = 0,
        string? ClipboardRequest = null,
        string? BrowserDestination = null);
    public sealed record FileAnswer(int TransferId, bool Accepted);
    public sealed record FileEnd(int TransferId, long Size, string Sha256);
    public sealed record FileCancel(int TransferId, string Reason);
    public sealed record GroupMember(string Id, string Name, bool Support);
    public sealed record GroupMembers(string Group, List<GroupMember> Members);
    public sealed record BrowserEntry(string Name, bool Directory, long Size);
}
