/*
 * Report shapes nest downward: an offline work report holds support rows and day buckets, and each
 * support row holds guest rows.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>Desktop API shapes for admin reports (offline work summary).</summary>
public sealed record OfflineGuestRow(
    int GuestUserId,
    string GuestId,
    string GuestName,
    int Minutes,
    int Entries);

/// <summary>
/// One support user's row; offline minutes are whole numbers while live minutes are a double.
/// </summary>
public sealed record OfflineSupportRow(
    int SupportUserId,
    string SupportUsername,
    string SupportName,
    int OfflineMinutes,
    int Entries,
    double LiveMinutes,
    List<OfflineGuestRow> Guests);

/// <summary>
/// Minutes and entries for one calendar day, keyed by a date with no time part.
/// </summary>
public sealed record OfflineDayBucket(
    DateOnly Date,
    int Minutes,
    int Entries);

/// <summary>
/// Top-level report that carries the range bounds and the totals beside the support and day lists.
/// </summary>
public sealed record OfflineWorkReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int TotalOfflineMinutes,
    int TotalEntries,
    double TotalLiveMinutes,
    List<OfflineSupportRow> Supports,
    List<OfflineDayBucket> Days);
