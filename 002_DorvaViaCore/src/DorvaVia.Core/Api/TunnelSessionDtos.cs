/*
 * Immutable records for setting a session outcome, reporting a pending outcome and managing
 * favorite guests; being records, instances compare by value.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// Only Outcome is required; Note, Group, Sub and Categories default to null when omitted.
    /// </summary>
    public sealed record SetOutcomeRequest(
        string Outcome,
        string? Note = null,
        string? Group = null,
        string? Sub = null,
        List<SessionCategoryDto>? Categories = null
    );

    public sealed record PendingOutcomeDto(
        long   SessionId,
        string GuestId,
        string GuestName,
        DateTime StartedUtc,
        DateTime EndedUtc,
        double Minutes
    );

    /// <summary>
    /// Pending is nullable, and Busy is false unless passed explicitly.
    /// </summary>
    public sealed record PendingOutcomeResponse(
        PendingOutcomeDto? Pending,
        bool Busy = false
    );

    public sealed record FavoriteGuestDto(
        int       GuestUserId,
        string?   GuestId,
        string?   GuestName,
        bool      IsActive,
        string?   CompanyName,
        string?   Phone,
        string?   LockNumber,
        DateTime  AddedUtc
    );

    public sealed record AddFavoriteGuestRequest(string GuestId);
}
