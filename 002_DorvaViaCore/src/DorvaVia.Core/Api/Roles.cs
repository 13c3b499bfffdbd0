
/*
 * Groups roles two ways, as arrays and as extension checks; the checks repeat the array
 * memberships by hand, so both must change together.
 */
namespace DorvaVia.Core.Api;

/// <summary>Role groups shared between the servers (authorization) and clients (UX).</summary>
public static class UserRoles
{
    public static readonly UserRole[] SupportClass = { UserRole.Support, UserRole.SeniorSupport };
    public static readonly UserRole[] Connecting = { UserRole.Support, UserRole.SeniorSupport, UserRole.Admin };

    public static bool IsSupportClass(this UserRole role) => role is UserRole.Support or UserRole.SeniorSupport;
    public static bool CanConnect(this UserRole role) => role.IsSupportClass() || role == UserRole.Admin;
}
