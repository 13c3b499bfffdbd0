namespace DorvaVia.Core.Api;

/// <summary>
/// Session-a aid bir (Group, Sub) cütü. Group boş
/// ola bilər (yalnız Sub).
/// </summary>
public sealed record SessionCategoryDto(
    string? Group,
    string? Sub);
