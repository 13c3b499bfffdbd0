/*
 * Immutable records describing a referral report over a UTC time range, with counts by status and
 * grouped rows.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>
/// Counts of referrals created and completed on one calendar date.
/// </summary>
public sealed record ReferralDayBucket(DateOnly Date, int Created, int Completed);

public sealed record ReferralReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int Total,
    int Open,
    int InProgress,
    int Done,
    int Cancelled,
    double? AverageCompletionMinutes,
    List<ReferralAssigneeRow> Assignees,
    List<ReferralGuestRow> Guests,
    List<ReferralDayBucket> Days);
