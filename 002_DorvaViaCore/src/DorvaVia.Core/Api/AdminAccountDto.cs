/*
 * Immutable admin account record; LastLoginUtc may be null, and the three counts default to zero
 * when omitted.
 */
namespace DorvaVia.Core.Api
{
    public sealed record AdminAccountDto(
        int Id,
        string Username,
        string DisplayName,
        bool IsActive,
        System.DateTime CreatedUtc,
        System.DateTime? LastLoginUtc,
        int SeniorCount = 0,
        int SupportCount = 0,
        int GuestCount = 0);
}
