/*
 * Immutable record pairing a reason text with its occurrence count.
 */
namespace DorvaVia.Core.Api;

public sealed record EndReasonCount(string Reason, int Count);
