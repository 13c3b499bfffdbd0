/*
 * Immutable record holding the input for creating a guest: only Username, DisplayName and Password
 * must be given, and every other value defaults to null, or to false for UnlimitedQuota.
 */
namespace DorvaVia.Core.Api;

public sealed record CreateGuestRequest(
    string Username,
    string DisplayName,
    string Password,
    string? CompanyName = null,
    string? Phone = null,
    string? LockNumber = null,
    int? QuotaMinutes = null,
    bool UnlimitedQuota = false,
    string? Tags = null,
    string? Note = null,
    int? CompanyId = null,
    string? LockType = null,
    int? TaxpayerCount = null
);
