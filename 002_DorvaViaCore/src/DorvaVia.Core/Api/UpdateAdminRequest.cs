/*
 * Immutable record holding the display name and active flag for an admin update.
 */
namespace DorvaVia.Core.Api
{
    public sealed record UpdateAdminRequest(
        string DisplayName,
        bool IsActive);
}
