namespace DorvaVia.Core.Api;

/// <summary>The admin login account re-check: Username+Password →
/// UserId+Role.</summary>
public sealed record AccountCheck(int UserId, UserRole Role);
