using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>
/// Göndərilən history cavabı — son N mesaj.
/// </summary>
public sealed record ChatHistory(
    List<ChatLineDto> Lines,
    int Limit,
    bool Truncated);
