using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

/// <summary>
/// The drop box helper process (started with <see cref="FileDropHostLauncher.HelperArgument"/>): shows
/// <see cref="FileDropWindow"/> with the state the main process sends over the pipe, and sends back what the user
/// does. It ends when the pipe closes.
/// </summary>
public static class FileDropHostClient
{
    public static async void Run(Application app, string pipeName)
    {
        var window = new FileDropWindow();
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        var writing = new SemaphoreSlim(1, 1);
        async void Send(FileDropHostRequest request)
        {
            await writing.WaitAsync();
            try { await FileDropPipeProtocol.WriteAsync(pipe, request, CancellationToken.None); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException) { }   // the read ends the helper
            finally { writing.Release(); }
        }

        try
        {
            await Task.Run(() => pipe.Connect(10000));
            window.FilesDropped += (revision, key, paths) => Send(new FileDropHostRequest(revision, key, paths));
            window.RecentFileDismissed += (revision, order) => Send(new FileDropHostRequest(revision, "", [], order));
            window.ClearRequested += revision => Send(new FileDropHostRequest(revision, "", [], ClearRecent: true));
            string? theme = null;
            while (await FileDropPipeProtocol.ReadStateAsync(pipe, CancellationToken.None) is { } state)
            {
                if (state.Theme != theme && Enum.TryParse<AppTheme>(state.Theme, out var chosen)) ThemeManager.Apply(chosen);
                theme = state.Theme;
                window.SetState(state);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                                       or TimeoutException or UnauthorizedAccessException) { }
        finally
        {
            window.Finish();
            app.Shutdown();
        }
    }
}
