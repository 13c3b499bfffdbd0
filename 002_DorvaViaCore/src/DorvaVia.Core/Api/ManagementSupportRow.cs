/*
 * Immutable per-support-user row of session, time, outcome and rating totals, compared by value.
 */
namespace DorvaVia.Core.Api;

/// <summary>
/// The final four parameters default to zero or null, so callers may omit them.
/// </summary>
public sealed record ManagementSupportRow(
    int SupportUserId,
    string SupportUsername,
    string SupportName,
    int Sessions,
    double Minutes,
    double PausedMinutes,
    int Guests,
    int ActiveDays,
    int Resolved,
    int Referred,
    int NoOutcome,
    int ShortSessions,
    double? RatingAverage,
    int RatingCount,
    int LowRatings,
    double OfflineMinutes = 0,
    int OfflineEntries = 0,
    int Incomplete = 0,
    double? SessionMinutes = null);
