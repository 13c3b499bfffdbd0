using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>One customer's accumulated work over the report period.
/// <paramref name="PausedMinutes"/> is in-session time marked paused;
/// <paramref name="OfflineMinutes"/> is session time lost to outages.</summary>
public sealed record CustomerRow(
    int GuestUserId,
    string GuestId,
    string GuestName,
    string CompanyName,
    int Sessions,
    double Minutes,
    double PausedMinutes,
    double OfflineMinutes,
    DateTime? LastUtc,
    List<CustomerWorkRow> Work);

/// <summary>
/// Aggregate over sessions in [FromUtc, ToUtc].
/// <paramref name="TotalMinutes"/> is the fleet total.
/// </summary>
public sealed record CustomerReport(
    DateTime FromUtc,
    DateTime ToUtc,
    double TotalMinutes,
    int TotalSessions,
    double OfflineMinutes,
    List<CustomerRow> Customers);

/// <summary>Per-support rating aggregate. When <paramref name="Visible"/> is false
/// <paramref name="Average"/>/<paramref name="Count"/>/<paramref name="Distribution"/>
/// are blank — never render suppressed numbers as a verdict.</summary>
public sealed record RatingReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int? SupportUserId,
    bool RatingsEnabled,
    bool Visible,
    double? Average,
    int Count,
    int Eligible,
    List<int> Distribution,
    List<SupportRatingRow> Supports,
    int MinRatingsForAverage = RatingLimits.MinRatingsForAverage);
