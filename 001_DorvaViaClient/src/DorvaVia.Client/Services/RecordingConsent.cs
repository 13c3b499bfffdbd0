using System.Windows;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>Before a session is recorded: whether the account may record, and the recorder's word that the other side agrees.</summary>
public static class RecordingConsent
{
    /// <summary>Null when the recording may start, otherwise why not.</summary>
    public static async Task<string?> Prompt(UserDto user)
    {
        if (!user.CanRecordVideo) return Loc.T("Record_NotAllowed");
        var ask = ApproveWindow.Custom(Loc.T("Record_ConsentTitle"), Loc.T("Record_ConsentText"));
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current?.MainWindow;
        var agreed = owner is not null ? await ask.AskAsync(owner) : ask.ShowDialog() == true;
        return agreed ? null : Loc.T("Record_ConsentDeclined");
    }
}
