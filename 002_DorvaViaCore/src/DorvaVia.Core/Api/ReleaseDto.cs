/*
 * Immutable release record; BlockMessage and CreatedBy are optional and default to null when a
 * caller omits them.
 */
namespace DorvaVia.Core.Api
{
    public sealed record ReleaseDto(
        int Id,
        string Version,
        System.DateTime CreatedUtc,
        bool Mandatory,
        bool ShowNotes,
        string Notes,
        bool Published,
        string BlockMessage = null,
        string CreatedBy = null);
}
