/*
 * Holds one guest's display data for a WPF view: the source GuestDto alongside preformatted text,
 * a presence brush and Visibility values that decide which optional fields show.
 */
using System.Windows;
using System.Windows.Media;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views
{
    /// <summary>
    /// As a positional record, two rows are equal only when every component, the Dto and Brush
    /// included, is equal by its own Equals.
    /// </summary>
    public sealed record GuestRow(GuestDto Dto, string Name, string FormattedId, string Quota, string Used, string Remaining, bool IsActive, string StatusText, Visibility ConnectVisibility, string Details, string Company, Visibility CompanyVisibility, string Contact, Visibility ContactVisibility, string PresenceText, Brush PresenceBrush, Visibility GrantVisibility, string DefinedBy, Visibility DefinedByVisibility, string Tags, Visibility TagsVisibility, string Note, Visibility NoteVisibility);
}
