using System.Text.Json.Serialization;
using DorvaVia.Core.Models;

namespace DorvaVia.Core.Api;

/// <summary>POST /api/referrals (ADM/SUP).</summary>
public sealed record CreateReferralRequest(
    string GuestId,
    int AssignedToUserId,
    string Title,
    string? Description = null);

/// <summary>PATCH /api/referrals/{id} (ADM/SUP).</summary>
public sealed record UpdateReferralRequest(
    string? Title,
    string? Description = null,
    int? AssignedToUserId = null);

/// <summary>PATCH /api/referrals/{id}/status.</summary>
public sealed record SetReferralStatusRequest(
    string Status,
    string? Result = null);

/// <summary>GET /api/referrals/assignees — op:"pickers".</summary>
public sealed record ReferralAssigneeDto(
    int Id,
    string Username,
    string DisplayName,
    [property: JsonConverter(typeof(CaseInsensitiveJsonStringEnumConverter<UserRole>))]
    UserRole Role,
    int OpenCount);

/// <summary>Linha de stats.byAssignee (G.stats/S.stats).</summary>
public sealed record ReferralAssigneeRow(
    int UserId,
    string Username,
    string Name,
    int Total,
    int Open,
    int InProgress,
    int Done,
    int Cancelled,
    double? AverageCompletionMinutes);

/// <summary>Linha de stats.byGuest.</summary>
public sealed record ReferralGuestRow(
    int GuestUserId,
    string GuestId,
    string GuestName,
    int Total,
    int Done);
