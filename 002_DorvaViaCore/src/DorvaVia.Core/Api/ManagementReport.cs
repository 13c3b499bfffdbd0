using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>The server-side built management report.</summary>
/// <param name="Resolved">Outcome split — a tagged ENDED session counts
/// exactly one of these. Sums to the TOTAL SESSIONS tile.</param>
/// <param name="Days">Additions: per-day buckets (TRAFFIC TREND), company dimension.
/// Additive over the earlier contract (server "new fields are additive"), so a report
/// row that PREDATES the field still deserializes on a newer client during the
/// brief mixed-version window.</param>
/// <param name="Hours">Additions: time-of-day buckets (BUSIEST HOURS). Same
/// additive rule — rows predating the field still deserialize.</param>
/// <param name="Weekdays">Addition: day-of-week buckets (WEEKLY PATTERN, LOCAL DayOfWeek
/// 0..6). Same additive rule.</param>
/// <param name="OfflineMinutes">Offline aggregate for the MANAGEMENT
/// panel. Additive: 0 (not null) when no offline ranges overlap the window, so
/// the <c>TrafficPageViewModel</c>'s "HIDDEN WHEN 0" rule is a plain
/// <c>== 0</c> check and a report row predating the fields deserializes on a
/// newer client during the brief mixed-version window.</param>
/// <param name="OutcomeCategories">Outcome categories — server BUILD order (most
/// recently LAST USED first; unused in-window categories fill from the top
/// by (Ord, Id)). Additive-default so an older row deserializes unchanged;
/// a null or empty list just means no category counts/chart is shown.</param>
/// <param name="Incomplete">INCOMPLETE count — explicit ENDED rows with an
/// empty (non-null) outcome whiteboard id: a user explicitly ended the
/// session without tagging an outcome (an older/imported row doesn't
/// count). Additive-default 0 so an older row deserializes unchanged.
/// <c>NoOutcome</c> stays the AUTO bucket (null outcome) — Resolved +
/// Referred + Incomplete + NoOutcome = TotalSessions.</param>
public sealed record ManagementReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int TotalSessions,
    double TotalMinutes,
    double PausedMinutes,
    double AverageSessionMinutes,
    int ShortSessions,
    int Resolved,
    int Referred,
    int NoOutcome,
    double? RatingAverage,
    int RatingCount,
    List<ManagementSupportRow> Supports,
    List<DayBucket> Days,
    List<HourBucket> Hours,
    List<WeekdayBucket> Weekdays,
    List<GuestUsageRow> TopGuests,
    List<EndReasonCount> EndReasons,
    List<int> RatingDistribution,
    List<ManagementCompanyRow> Companies,
    double OfflineMinutes = 0d,
    int OfflineEntries = 0,
    List<OutcomeCategoryCount>? OutcomeCategories = null,
    int Incomplete = 0,
    double? SessionMinutes = null);
