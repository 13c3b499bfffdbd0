using System.Text.Json.Serialization;

namespace DorvaVia.Core.Api;

/// <summary>Respuesta predefinida compartida (DalvalixCloud GET /api/companies/me/canned-replies).
/// Cualquier miembro de la empresa la obtiene; Shared indica las de la empresa, CanEdit si es
/// del usuario o (para admins) de la empresa.</summary>
public sealed record CannedReplyDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("shared")] bool Shared,
    [property: JsonPropertyName("canEdit")] bool CanEdit);
