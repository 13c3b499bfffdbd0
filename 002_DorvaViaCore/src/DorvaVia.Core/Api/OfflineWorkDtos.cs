/*
 * Records for offline work entries: a listing row with support user, guest and company details,
 * request bodies for creating and updating an entry, and a list wrapper.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    public sealed record OfflineWorkItemDto(
        long Id,
        int SupportUserId,
        string SupportUsername,
        string SupportName,
        int GuestUserId,
        string GuestId,
        string GuestName,
        string CompanyName,
        DateTime WorkedUtc,
        int Minutes,
        string Note,
        DateTime CreatedUtc);

    /// <summary>
    /// WorkedUtc and Note are optional and default to null when the caller omits them.
    /// </summary>
    public sealed record CreateOfflineWorkRequest(
        string GuestId,
        int Minutes,
        DateTime? WorkedUtc = null,
        string Note = null);

    /// <summary>
    /// Unlike the create request, this carries no GuestId, only minutes, time and note.
    /// </summary>
    public sealed record UpdateOfflineWorkRequest(
        int Minutes,
        DateTime? WorkedUtc = null,
        string Note = null);

    /// <summary>
    /// Limit and Truncated are returned alongside Items.
    /// </summary>
    public sealed record OfflineWorkListDto(
        List<OfflineWorkItemDto> Items,
        int Limit,
        bool Truncated);
}
