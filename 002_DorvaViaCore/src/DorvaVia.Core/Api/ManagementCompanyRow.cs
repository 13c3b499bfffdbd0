/*
 * Immutable per-company usage row; quota and remaining minutes may be null, and offline minutes
 * default to zero.
 */
namespace DorvaVia.Core.Api;

public sealed record ManagementCompanyRow(
    int CompanyId,
    string Name,
    int Sessions,
    double Minutes,
    double PausedMinutes,
    int Guests,
    int? QuotaMinutes,
    double? RemainingMinutes,
    double OfflineMinutes = 0);
