/*
 * Declares immutable records that only carry data: a guest snapshot with identity, active flag,
 * minute totals and optional contact, lock, company and tag fields, and a request to grant
 * minutes.
 */
using System;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// Datos del invitado para el panel: minutos asignados (MaxMinutes), consumo y saldo.
    /// </summary>
    public sealed record GuestDto(
        int Id,
        string Username,
        string DisplayName,
        bool IsActive,
        int? MaxMinutes,
        double MinutesUsed,
        double? MinutesRemaining,
        DateTime CreatedUtc,
        string CreatedBy,
        string? CompanyName = null,
        string? Phone = null,
        string? LockNumber = null,
        int ExtraMinutes = 0,
        string Presence = "offline",
        string? Tags = null,
        string? Note = null,
        int? CompanyId = null,
        double? CompanyMinutesRemaining = null,
        string? LockType = null,
        int? TaxpayerCount = null);

    /// <summary>
    /// Minutes has no range check in this record, so zero or negative counts pass through
    /// unchanged; Note is null when omitted.
    /// </summary>
    public sealed record GrantMinutesRequest(
        int Minutes,
        string? Note = null);
}
