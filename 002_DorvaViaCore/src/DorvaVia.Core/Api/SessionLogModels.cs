using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// A row of the session reporting log: who worked a call, for whom, when it started and
    /// ended, and how it ended, with the call Outcome, the PausedMinutes and the guest's
    /// CompanyName. The optional members default to null (or zero) when absent.
    /// </summary>
    public sealed record SessionRow(
        long Id,
        int SupportUserId,
        string SupportUsername,
        string SupportName,
        string GuestId,
        string GuestName,
        DateTime StartedUtc,
        DateTime? EndedUtc,
        double Minutes,
        string EndReason,
        decimal? Rating = null,
        string? Outcome = null,
        double PausedMinutes = 0,
        string? CompanyName = null,
        string? OutcomeGroup = null,
        string? OutcomeSub = null,
        List<SessionCategoryDto>? Categories = null);

    /// <summary>The capped result page of the session log.</summary>
    public sealed record SessionLogReport(List<SessionRow> Sessions, int Limit, bool Truncated);
}
