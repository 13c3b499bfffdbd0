namespace DorvaVia.Core.Api;

/// <summary>An account's role. It travels as its name.</summary>
public enum UserRole
{
    Guest,
    Support,
    SeniorSupport,
    Admin,
    SuperAdmin
}
