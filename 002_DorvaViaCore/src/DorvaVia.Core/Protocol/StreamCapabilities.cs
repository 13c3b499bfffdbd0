using System.Collections.Generic;

namespace DorvaVia.Core.Protocol;

/// <summary>
/// "StreamCapabilities" payload: which codecs a receiver can decode
/// and, optionally, the requested output scale.
/// </summary>
public sealed record StreamCapabilities(
    List<string> Codecs,
    StreamScale? Scale = null);

/// <summary>
/// Output scale carried inside StreamCapabilities. Valid levels for
/// Percent are 50, 75 and 100.
/// </summary>
public sealed record StreamScale(
    string Target,
    int Percent,
    long Revision,
    string? SessionId = null)
{
    /// <summary>
    /// The record itself accepts any Percent, so callers check here; every other value, including 0
    /// and negatives, returns false.
    /// </summary>
    public static bool IsLevel(int percent) =>
        percent is 50 or 75 or 100;
}
