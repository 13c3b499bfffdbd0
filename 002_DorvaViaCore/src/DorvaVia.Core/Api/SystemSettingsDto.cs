namespace DorvaVia.Core.Api;

/// <summary>System settings response.</summary>
public sealed record SystemSettingsDto(bool RatingsEnabled);
