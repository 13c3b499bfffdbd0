/*
 * Immutable record holding the three values needed to create an admin account.
 */
namespace DorvaVia.Core.Api
{
    public sealed record CreateAdminRequest(
        string Username,
        string DisplayName,
        string Password);
}
