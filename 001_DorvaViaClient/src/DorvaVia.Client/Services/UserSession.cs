using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>A signed-in account: its API connection, who it is, and what its role lets it do.</summary>
public sealed class UserSession
{
    public UserSession(ApiClient api, LoginResponse response)
    {
        Api = api;
        User = response.User;
        Token = response.Token;
    }

    public ApiClient Api { get; }
    public UserDto User { get; }

    /// <summary>The sign-in token, also handed to the relay.</summary>
    public string Token { get; }

    public bool IsGuest => User.Role == UserRole.Guest;

    /// <summary>A support user of either grade.</summary>
    public bool IsSupport => User.Role.IsSupportClass();

    public bool IsSenior => User.Role == UserRole.SeniorSupport;

    /// <summary>An admin; a super-admin is one too.</summary>
    public bool IsAdmin => User.Role is UserRole.Admin or UserRole.SuperAdmin;

    public bool IsSuperAdmin => User.Role == UserRole.SuperAdmin;

    /// <summary>Admins and senior support: they share referrals and canned replies with the team.</summary>
    public bool IsManager => IsAdmin || IsSenior;

    /// <summary>Whether this account may connect to someone else's screen.</summary>
    public bool CanConnect => User.Role.CanConnect();

    public bool CanCreateGuests => !IsGuest && User.CanCreateGuests;
}
