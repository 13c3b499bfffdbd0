/*
 * Plain records carry company data through the API: CompanyDto reports a company's quota, minutes
 * used and remaining, guest count and per-period totals, while SaveCompanyRequest holds the fields
 * for saving one.
 */
using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    // --- ENTREPRISES : Modèles pour la communication ---

    public sealed record CompanyDto(
       int Id,
       string Name,
       int? QuotaMinutes,
       double UsedMinutes,
       double? RemainingMinutes,
       int GuestCount,
       string Note,
       string CreatedBy,
       DateTime CreatedUtc,
       double PeriodMinutes = 0,
       int PeriodSessions = 0,
       double PeriodPausedMinutes = 0,
       double PeriodOfflineMinutes = 0,
       string Phone = null,
       string LockNumber = null,
       DateOnly? PurchaseDate = null,
       string LockType = null,
       int? TaxpayerCount = null
   );

    /// <summary>
    /// PurchaseDate is a string here, unlike the DateOnly? in CompanyDto, so turning it into a date
    /// happens outside this record.
    /// </summary>
    public sealed record SaveCompanyRequest(
        string Name,
        int? QuotaMinutes = null,
        bool UnlimitedQuota = false,
        string Note = null,
        string Phone = null,
        string LockNumber = null,
        string PurchaseDate = null,
        string LockType = null,
        int? TaxpayerCount = null
    );

    /// <summary>
    /// The identifier is carried as a string, not an int.
    /// </summary>
    public sealed record NextGuestIdDto(string Id);
    /// <summary>
    /// GuestIds is a mutable List, so holders of the record can change its contents.
    /// </summary>
    public sealed record CompanyMembersDto(List<int> GuestIds);
}
