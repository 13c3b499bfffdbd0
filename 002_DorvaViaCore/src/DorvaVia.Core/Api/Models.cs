/*
 * Immutable records that carry chat sessions, a list of a user's chats, report filter criteria and
 * per-day totals between the API layer and its callers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
namespace DorvaVia.Core.Api;
public sealed record ChatSessionDto(long SessionId, DateTime StartedUtc, string SupportUsername, string SupportName, string GuestId, string GuestName, List<ChatLineDto> Lines);
public sealed record MyChatsDto(List<ChatSessionDto> Sessions, int Limit, bool Truncated);
/// <summary>
/// Every criterion is a nullable init-only property, so a criterion left unset stays null.
/// </summary>
public sealed record ReportFilter
{
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
    public int? SupportUserId { get; init; }
    public int? GuestUserId { get; init; }
    public string? Text { get; init; }
    public string? EndReason { get; init; }
    public double? MinMinutes { get; init; }
    public double? MaxMinutes { get; init; }
    public decimal? MinRating { get; init; }
    public decimal? MaxRating { get; init; }
    public bool? Rated { get; init; }
    public int? CompanyId { get; init; }
    public bool? HasChat { get; init; }
    public bool? Running { get; init; }
    public string? Outcome { get; init; }
    public string? OutcomeGroup { get; init; }
    public string? OutcomeSub { get; init; }
    /// <summary>
    /// True when any criterion other than the FromUtc/ToUtc date range is set. Strings count only
    /// if they hold non-whitespace text, so a filter with only dates, or with Text set to "  ",
    /// gives false.
    /// </summary>
    public bool IsNarrowed => SupportUserId is not null || GuestUserId is not null || !string.IsNullOrWhiteSpace(Text) || !string.IsNullOrWhiteSpace(EndReason) || MinMinutes is not null || MaxMinutes is not null || MinRating is not null || MaxRating is not null || Rated is not null || CompanyId is not null || HasChat is not null || Running is not null || !string.IsNullOrWhiteSpace(Outcome) || !string.IsNullOrWhiteSpace(OutcomeGroup) || !string.IsNullOrWhiteSpace(OutcomeSub);
}
/// <summary>
/// OfflineMinutes defaults to 0 when a caller omits it.
/// </summary>
public sealed record DayBucket(DateOnly Date, double Minutes, int Sessions, double OfflineMinutes = 0);
