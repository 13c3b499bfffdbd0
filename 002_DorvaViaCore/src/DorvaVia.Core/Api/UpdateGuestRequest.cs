/*
 * Immutable record holding the input for updating a guest: DisplayName and IsActive are required,
 * and unlike the create request, Username and UnlimitedQuota are optional and default to null like
 * the rest.
 */
namespace DorvaVia.Core.Api;

public sealed record UpdateGuestRequest(
    string DisplayName,
    bool IsActive,
    string? CompanyName = null,
    string? Phone = null,
    string? LockNumber = null,
    string? Username = null,
    int? QuotaMinutes = null,
    bool? UnlimitedQuota = null,
    string? Tags = null,
    string? Note = null,
    int? CompanyId = null,
    string? LockType = null,
    int? TaxpayerCount = null
);
