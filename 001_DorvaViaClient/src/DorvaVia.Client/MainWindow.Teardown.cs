/*
 * Changes the account password through a form dialog, and closes the main window by running a
 * time-limited asynchronous teardown. On the first close request, Window_Closing cancels the
 * close, hides the window and awaits TearDownAsync. It then sets _tornDown and calls Close again,
 * so the repeated Closing event lets the window close. TearDownAsync stops timers and UI-bound
 * work synchronously. It wraps every asynchronous stop, dispose and save in Quietly, so that one
 * failing step cannot stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

public partial class MainWindow
{
    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Captured by the submit callback and set only after the server accepts the change, so it
        // stays null if the dialog is cancelled.
        string? newPassword = null;
        var dialog = new FormDialog(Loc.T("Dialog_ChangePassword"), Loc.T("Dialog_ChangePassword_Hint"),
            Loc.T("Btn_Save"), new[]
            {
                new FormField { Key = "current", Label = Loc.T("Field_CurrentPassword"), Kind = FieldKind.Password, MaxLength = 128 },
                new FormField { Key = "new", Label = Loc.T("Field_NewPassword"), Kind = FieldKind.Password, MaxLength = 128 },
                new FormField { Key = "again", Label = Loc.T("Field_NewPasswordAgain"), Kind = FieldKind.Password, MaxLength = 128 },
            },
            async values =>
            {
                // Returning a message reports failure without calling the server; returning null
                // reports success.
                if (values["new"] != values["again"])
                    return Loc.T("Err_PasswordsDiffer");
                try
                {
                    await _session.Api.ChangePasswordAsync(values["current"], values["new"]);
                    newPassword = values["new"];
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            }) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        AddLog(Loc.T("Log_PasswordChanged"));

        // For a guest session, any installed service counts as signed in; otherwise the service
        // must belong to this user. If the service cannot be given the new password, the log
        // records that its stored password is stale.
        if (UsesService)
        {
            var serviceSignedIn = _session.IsGuest
                ? Services.Service.ServiceManager.Query() != ServiceState.NotInstalled : ServiceIsMine();
            if (serviceSignedIn && newPassword is not null && !UpdateServicePassword(newPassword))
                AddLog(Loc.T("Log_ServicePasswordStale"));
        }
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Second pass, reached from the Close call after teardown: the close is allowed to go
        // ahead.
        if (_tornDown)
            return;
        // Closing cannot wait for asynchronous work, so the first request is cancelled and the
        // window is closed again later.
        e.Cancel = true;
        // Further close requests during teardown are cancelled and ignored.
        if (_closing)
            return;

        _closing = true;
        _leaving = true;
        _welcome = null;
        DorvaVia.Client.Services.OutcomeCatalog.EndSession(_session.Api);
        StayOnline = false;
        EndHostedSessionsOnLeave();
        CloseDropBox();
        _textClipboard?.Dispose();
        _textClipboard = null;
        try { Hide(); }
        catch (InvalidOperationException) { IsEnabled = false; }
        // Tear down in the background once the window is hidden; if a stray worker outlives
        // the limit, close anyway rather than pinning the process.
        await Task.Yield();
        // A timeout or one of these exceptions still leads to closing, so the process is not held
        // open.
        try { await TearDownAsync().WaitAsync(TeardownLimit); }
        catch (Exception teardown) when (teardown is TimeoutException or InvalidOperationException or IOException) { }
        // Set before Close so that the Closing event it raises returns early without cancelling.
        _tornDown = true;
        Close();
    }

    /// <summary>
    /// Stops the timers, every session, recording, observer and connection, signs the
    /// service out, closes the other windows and waits for all of it.
    /// </summary>
    private async Task TearDownAsync()
    {
        // The other windows are collected before anything is closed.
        var windows = Application.Current.Windows.OfType<Window>().Where(IsOtherWindow).ToArray();

        _saveTimer.Stop();
        _pendingTimer.Stop();
        _referralTimer.Stop();
        _offlineTimer?.Suspend();
        foreach (var slot in _slots.Values)
        {
            slot.Countdown.Stop();
            slot.TransferHide.Stop();
        }

        // Each entry is started at once, and the list is awaited at the end so the steps overlap.
        var work = new List<Task> { Quietly(() => _client.StopAsync()) };
        work.Add(Quietly(FinishOwnRecordingAsync));
        foreach (var viewer in AllViewers())
            work.Add(Quietly(viewer.FinishRecordingAsync));
        var busy = new List<Task>();
        foreach (var slot in _slots.Values.Where(s => s.BusyClient))
            busy.Add(Quietly(() => slot.Client.StopAsync()));
        // Iterates a copy of the observers.
        var observers = _observers.ToArray();
        foreach (var observer in observers)
            work.Add(Quietly(() => observer.StopAsync()));
        // Busy slot clients must finish stopping before any connection is disposed.
        await Task.WhenAll(busy);
        foreach (var client in _connections.All)
            work.Add(Quietly(() => client.DisposeOwned()));
        work.Add(Quietly(DisposeConnectionsAsync));
        work.Add(Quietly(SaveSettingsAsync));
        work.Add(Quietly(SignOutServiceAsync));

        foreach (var slot in _slots.Values)
        {
            slot.Chat?.Close();
            slot.Toast?.Close();
        }
        CloseAllViewerTabs();
        foreach (var window in windows)
            window.Close();

        // Waits for every asynchronous step, each of which already swallows its own exceptions.
        await Task.WhenAll(work);
    }

    /// <summary>One step of teardown, unable to fail: a step that throws must neither
    /// abort the others nor leak into the asynchronous void closing handler.</summary>
    private static async Task Quietly(Func<Task> step)
    {
        // Every exception is discarded, so the teardown handler sees no failure from this step.
        try { await step(); }
        catch (Exception) { }
    }

}
