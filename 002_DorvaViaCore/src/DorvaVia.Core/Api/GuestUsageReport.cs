/*
 * Positional records holding usage report data: a company record nests a list of guest records,
 * and separate session and offline rows sit beside them.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>
/// IsMe defaults to false, so callers can omit it.
/// </summary>
public sealed record GuestUsageDto(
    int GuestId, string Username, string DisplayName,
    double UsedMinutes, double OfflineMinutes, int Sessions,
    double PausedMinutes, DateTime? LastSessionUtc, double SharePercent,
    bool IsMe = false);

/// <summary>
/// Quota and remaining minutes are nullable, so either may be absent.
/// </summary>
public sealed record CompanyUsageDto(
    int CompanyId, string Name, int? QuotaMinutes,
    double UsedMinutes, double? RemainingMinutes,
    List<GuestUsageDto> Guests);

public sealed record GuestReportSessionDto(
    long Id, DateTime StartedUtc, DateTime? EndedUtc, string SupportName,
    double Minutes, double PausedMinutes, string EndReason, string Outcome);

/// <summary>
/// Minutes here is an int, unlike the double minute fields in the other records.
/// </summary>
public sealed record GuestReportOfflineDto(
    DateTime WorkedUtc, string SupportName, int Minutes);
