/*
 * Pairs one support user's DTO with preformatted display texts, an active flag and a WPF
 * visibility value.
 */
namespace DorvaVia.Client.Views
{
    /// <summary>
    /// As a positional record, two rows are equal only when the DTO and every other value are
    /// equal.
    /// </summary>
    public sealed record SupportUserRow(
        DorvaVia.Core.Api.SupportUserDto Dto,
        string Name,
        string Username,
        bool IsActive,
        string StatusText,
        string LastLogin,
        string RatingsText,
        string RecordText,
        string OverallRating,
        string RoleText,
        string CreateGuestsText,
        string CreatedBy,
        System.Windows.Visibility AccessVisibility,
        string AccessTip);
}
