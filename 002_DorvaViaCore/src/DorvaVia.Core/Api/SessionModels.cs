using System;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Api;

/// <summary>Respuesta de start: tope (y desgloses opcionales para futuro modo work).</summary>
public sealed record StartSessionResponse(
    long SessionId,
    int? MaxSeconds,
    int? GuestSeconds = null,
    int? CompanySeconds = null,
    int? CompanyId = null);

/// <summary>Cierre de sesión con segundos acumulados en pausa (no cuentan para facturación).</summary>
public sealed record EndSessionRequest(
    string Reason,
    int PausedSeconds = 0);

/// <summary>Corrección de reloj y estado de pausa.</summary>
public sealed record SessionClockRequest(
    int PausedSeconds,
    bool Paused,
    long Revision,
    DateTime? ObservedUtc = null);

/// <summary>Reanudación iniciada por soporte: el servidor re-valida saldo de ambos.</summary>
public sealed record ResumeSessionRequest(
    int SupportUserId,
    int GuestUserId);

/// <summary>
/// Outcome of a support-initiated resume; ReasonCode accompanies Allowed as a non-nullable string.
/// </summary>
public sealed record ResumeSessionResponse(
    bool Allowed,
    string ReasonCode);

/// <summary>
/// SentUtc is meant as UTC, but DateTime does not enforce Kind, so the sender must supply a UTC
/// value.
/// </summary>
public sealed record SaveChatRequest(
    int SenderUserId,
    string Text,
    DateTime SentUtc);

/// <summary>
/// Sender username, name and role travel with each line alongside SenderUserId.
/// </summary>
public sealed record ChatLineDto(
    long Id,
    long SessionId,
    int SenderUserId,
    string SenderUsername,
    string SenderName,
    UserRole SenderRole,
    string Text,
    DateTime SentUtc);
