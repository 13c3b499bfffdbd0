/*
 * Immutable record pairing a minimum version string with a blocked flag and a message.
 */
namespace DorvaVia.Core.Api
{
    public sealed record UpdateCheckDto(
        string MinimumVersion,
        bool Blocked,
        string Message);
}
