/*
 * Immutable positional records for grant reporting: one summarises a support user's budget,
 * granted and remaining amounts over periods.
 */
using System;

namespace DorvaVia.Core.Api;

public sealed record GrantSummaryRow(
    int SupportUserId,
    string? SupportUsername,
    string? SupportName,
    int? Budget,
    int Granted,
    int? Remaining,
    int PeriodMinutes,
    int PeriodCount);

/// <summary>
/// One record per single grant, linking a support user to a guest with its minutes and an optional
/// note.
/// </summary>
public sealed record GrantRowDto(
    DateTime CreatedUtc,
    int SupportUserId,
    string? SupportUsername,
    string? SupportName,
    string GuestId,
    string? GuestName,
    int Minutes,
    string? Note);
