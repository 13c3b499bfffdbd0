using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>
/// Bir session-un tam təsviri.
/// </summary>
public sealed record SessionItemDto(
    long Id,
    int SupportUserId,
    string? SupportUsername,
    string? SupportName,
    int GuestUserId,
    string GuestId,
    string? GuestName,
    string? CompanyName,
    string? Phone,
    string? LockNumber,
    DateTime StartedUtc,
    DateTime? EndedUtc,
    double Minutes,
    string? EndReason,
    int ChatCount,
    decimal? Rating = null,
    string? RatingReason = null,
    string? Outcome = null,
    string? Note = null,
    double PausedMinutes = 0,
    string? OutcomeGroup = null,
    string? OutcomeSub = null,
    List<SessionCategoryDto>? Categories = null);
