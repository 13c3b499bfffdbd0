/*
 * Immutable per-support-user rating row holding a nullable average, a count and an eligible tally.
 */
namespace DorvaVia.Core.Api;

public sealed record SupportRatingRow(
    int SupportUserId,
    string SupportUsername,
    string SupportName,
    double? Average,
    int Count,
    int Eligible);
