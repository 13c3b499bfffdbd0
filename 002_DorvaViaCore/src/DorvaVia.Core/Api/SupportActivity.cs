/*
 * Immutable records carry a support activity summary over a UTC window: total minutes, sessions,
 * average session length, and day, hour and weekday breakdowns of minutes and sessions.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

public sealed record SupportActivityReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int? SupportUserId,
    double TotalMinutes,
    int TotalSessions,
    double AverageSessionMinutes,
    List<DayBucket> Days,
    List<HourBucket> Hours,
    List<WeekdayBucket> Weekdays,
    // Total offline minutes within [FromUtc, ToUtc].
    double TotalOfflineMinutes = 0);

public sealed record HourBucket(int Hour, double Minutes, int Sessions);
/// <summary>
/// OfflineMinutes defaults to zero, so callers that track no offline time can leave it out.
/// </summary>
public sealed record WeekdayBucket(
    int Index,
    double Minutes,
    int Sessions,
    // Offline minutes counted for this weekday.
    double OfflineMinutes = 0);
