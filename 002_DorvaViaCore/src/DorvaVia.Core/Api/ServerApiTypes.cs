/*
 * Defines immutable records for the server API: a canned-reply save request and a usage report
 * nested in three levels, report to support rows to guest rows, each level carrying minutes and
 * session counts.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    /// <summary>Create or update a canned-reply snippet. Shared marks it as shared.</summary>
    public sealed record SaveCannedReplyRequest(string Title, string Text, bool Shared = false);

    /// <summary>Support-usage report for a date range.</summary>
    public sealed record SupportUsageReport(
        DateTime FromUtc, DateTime ToUtc,
        double TotalMinutes, int TotalSessions, List<SupportUsageRow> Supports,
        double TotalPausedMinutes = 0, double TotalOfflineMinutes = 0);
    /// <summary>
    /// One support user's figures within the report; paused and offline minutes default to 0 when
    /// omitted.
    /// </summary>
    public sealed record SupportUsageRow(
        int SupportUserId, string SupportUsername, string SupportName,
        double TotalMinutes, int Sessions, List<GuestUsageRow> Guests,
        double PausedMinutes = 0, double OfflineMinutes = 0);
    /// <summary>
    /// One guest's figures, held in a support row's Guests list.
    /// </summary>
    public sealed record GuestUsageRow(
        int GuestUserId, string GuestId, string GuestName, double Minutes, int Sessions,
        double PausedMinutes = 0, double OfflineMinutes = 0);
}
