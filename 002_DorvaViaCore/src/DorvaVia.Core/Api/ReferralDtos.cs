/*
 * Defines the allowed referral status words as lowercase string constants with a check for them,
 * plus immutable records for a single referral and for a list of referrals with a limit and a
 * truncation flag.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

public static class ReferralStatuses
{
    public const string Open = "open";
    public const string InProgress = "in_progress";
    public const string Done = "done";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The match is exact and case-sensitive against the four constants, so null, an empty string
    /// or "Open" all return false.
    /// </summary>
    public static bool IsValid(string? status)
        => status == Open || status == InProgress || status == Done || status == Cancelled;
}

/// <summary>
/// Status is a plain string here, and nothing in this record holds it to the ReferralStatuses
/// values.
/// </summary>
public sealed record ReferralDto(
    long Id,
    string Title,
    string? Description,
    string Status,
    int GuestUserId,
    string GuestId,
    string? GuestName,
    string? CompanyName,
    int AssignedToUserId,
    string AssignedToUsername,
    string? AssignedToName,
    int CreatedByUserId,
    string CreatedByUsername,
    string? CreatedByName,
    DateTime CreatedUtc,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    string? Result,
    double? CompletionMinutes);

public sealed record ReferralListDto(
    List<ReferralDto> Items,
    int Limit,
    bool Truncated);
