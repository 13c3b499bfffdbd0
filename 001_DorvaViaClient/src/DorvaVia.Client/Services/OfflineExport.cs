using DorvaVia.Client.Compat;
using DorvaVia.Core.Api;
using System.Globalization;

namespace DorvaVia.Client.Services;

/// <summary>
/// Builds the one sheet the offline work list becomes once it is handed over as a file:
/// Jalali dates, local times, and the minutes as a number.
/// </summary>
public static class OfflineExport
{
    /// <summary>One header row above one line per worked item, in the order the items arrive.</summary>
    public static ExportTable Table(string sheet, IEnumerable<OfflineWorkItemDto> items)
    {
        // The header order must match the order of the values passed to Add below.
        var table = new ExportTable(sheet, [Loc.T("Exp_Date"), Loc.T("Exp_Time"), Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"), Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"), Loc.T("Exp_Company"), Loc.T("Exp_Minutes"), Loc.T("Exp_Note")]);
        foreach (var w in items)
        {
            // SpecifyKind makes the conversion treat the value as UTC whatever Kind it arrived
            // with.
            var local = DateTime.SpecifyKind(w.WorkedUtc, DateTimeKind.Utc).ToLocalTime();
            // The date comes from local time, so work just after local midnight falls on the local
            // day.
            table.Add(Format.JalaliDate(DateOnly.FromDateTime(local)), local.ToString("HH:mm", CultureInfo.InvariantCulture),
                w.SupportName, w.SupportUsername, w.GuestId, w.GuestName, w.CompanyName, w.Minutes, w.Note);
        }
        return table;
    }
}
