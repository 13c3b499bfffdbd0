/*
 * Immutable records that System.Text.Json fills from the guest endpoints' JSON, each constructor
 * parameter bound to its camelCase key through JsonPropertyName on the generated property.
 * GuestReportDto is the root object, carrying quota and usage figures, period metrics and nested
 * lists, and GuestReportSupportDto is the element type of its BySupport list. Renaming a C#
 * parameter is harmless, but changing a JsonPropertyName string breaks binding.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Api;

/// <summary>Reporte/info de un invitado: lo que devuelve GET /api/guests/{id} (y el agregado de GET /api/guests/{id}/report).
/// Coincide con GuestReportDto del servidor.</summary>
public sealed record GuestReportSupportDto(
    [property: JsonPropertyName("supportName")] string SupportName,
    [property: JsonPropertyName("sessions")] int Sessions,
    [property: JsonPropertyName("minutes")] double Minutes,
    [property: JsonPropertyName("pausedMinutes")] double PausedMinutes,
    [property: JsonPropertyName("offlineMinutes")] double OfflineMinutes);

/// <summary>
/// QuotaMinutes, RemainingMinutes, LastSessionUtc and Company are nullable, so a JSON null binds to
/// null rather than failing. A key missing from the payload gets its parameter's default: 0 or
/// false for value types, null for the lists and strings.
/// </summary>
public sealed record GuestReportDto(
    [property: JsonPropertyName("guestId")] string GuestId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("companyName")] string CompanyName,

    [property: JsonPropertyName("quotaMinutes")] int? QuotaMinutes,
    [property: JsonPropertyName("extraMinutes")] int ExtraMinutes,
    [property: JsonPropertyName("usedMinutes")] double UsedMinutes,
    [property: JsonPropertyName("remainingMinutes")] double? RemainingMinutes,

    // Métricas del informe (reporte agregado).
    [property: JsonPropertyName("periodMinutes")] double PeriodMinutes,
    [property: JsonPropertyName("periodSessions")] int PeriodSessions,
    [property: JsonPropertyName("periodPausedMinutes")] double PeriodPausedMinutes,
    [property: JsonPropertyName("periodOfflineMinutes")] double PeriodOfflineMinutes,
    [property: JsonPropertyName("averageMinutes")] double AverageMinutes,
    [property: JsonPropertyName("longestMinutes")] double LongestMinutes,
    [property: JsonPropertyName("lastSessionUtc")] DateTime? LastSessionUtc,

    [property: JsonPropertyName("bySupport")] List<GuestReportSupportDto> BySupport,
    [property: JsonPropertyName("byDay")] List<DayBucket> ByDay,
    [property: JsonPropertyName("byHour")] List<HourBucket> ByHour,
    [property: JsonPropertyName("byWeekday")] List<WeekdayBucket> ByWeekday,
    [property: JsonPropertyName("sessions")] List<GuestReportSessionDto> Sessions,
    [property: JsonPropertyName("offline")] List<GuestReportOfflineDto> Offline,
    [property: JsonPropertyName("truncated")] bool Truncated,

    [property: JsonPropertyName("company")] CompanyUsageDto? Company);
