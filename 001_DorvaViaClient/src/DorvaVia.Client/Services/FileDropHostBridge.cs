using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DorvaVia.Client.Services;

/// <summary>
/// The main process's end of the drop box. It starts the helper as the desktop user, serves it the latest state
/// over a pipe only that user and this process may open, and raises what the helper asks for. Requests are checked,
/// and a drop carries the SID of the pipe's client. A helper that ends is started again.
/// </summary>
public sealed class FileDropHostBridge : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30), RetryDelay = TimeSpan.FromSeconds(5);

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _changed = new(0, 1);
    private readonly object _gate = new();
    private FileDropHostState? _state;
    private bool _started, _disposed;

    /// <summary>A drop to send; its SourceUserSid is filled.</summary>
    public Func<FileDropHostRequest, Task>? FilesDropped { get; set; }

    /// <summary>The helper asks to clear the recent files of a revision.</summary>
    public event Action<string>? ClearRequested;

    /// <summary>The helper dismissed a recent file, by revision and order.</summary>
    public event Action<string, long>? RecentFileDismissed;

    /// <summary>The helper could not be started or its link broke, with the reason.</summary>
    public event Action<string>? Failed;

    /// <summary>Hands the helper a new state; the first call starts it.</summary>
    public void Update(FileDropHostState state)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _state = state;
            if (_changed.CurrentCount == 0) _changed.Release();
            if (_started) return;
            _started = true;
        }
        _ = Task.Run(RunAsync);
    }

    /// <summary>Closes the pipe, which ends the helper.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _stop.Cancel();
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try { await ServeAsync(token).ConfigureAwait(false); }
            catch (Exception ex) when (!token.IsCancellationRequested) { Failed?.Invoke(ex.Message); }
            catch (Exception) { }   // closing
            try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task ServeAsync(CancellationToken token)
    {
        var name = "DorvaVia.FileDrop." + Guid.NewGuid().ToString("N");
        var user = FileDropHostLauncher.GetTargetUserSid() ?? throw new UnauthorizedAccessException(Loc.T("Browser_NoDesktop"));
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(user), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        using (var self = WindowsIdentity.GetCurrent())
            security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));

        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
        using var closing = token.Register(pipe.Dispose);
        using var helper = FileDropHostLauncher.Start(name);
        Task? reading = null, writing = null;
        try
        {
            var connecting = pipe.WaitForConnectionAsync();
            if (await Task.WhenAny(connecting, Task.Delay(ConnectTimeout, token)).ConfigureAwait(false) != connecting)
            {
                Observe(connecting);
                throw new TimeoutException("The drop box helper did not connect.");
            }
            await connecting.ConfigureAwait(false);
            // Only the helper started here may speak for the user.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client) || client != helper.Id)
                throw new UnauthorizedAccessException("Another process opened the drop box pipe.");
            string? sender = null;
            pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                sender = identity.User?.Value;
            });

            reading = ReadAsync(pipe, sender);
            writing = WriteAsync(pipe, token);
            await await Task.WhenAny(reading, writing).ConfigureAwait(false);
            throw new IOException("The drop box helper closed its pipe.");
        }
        finally
        {
            pipe.Dispose();
            Observe(reading);
            Observe(writing);
            try
            {
                if (!helper.WaitForExit(3000)) helper.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        }
    }

    private async Task ReadAsync(Stream pipe, string? sender)
    {
        while (await FileDropPipeProtocol.ReadAsync<FileDropHostRequest>(pipe, CancellationToken.None).ConfigureAwait(false)
               is { } request)
        {
            if (!FileDropPipeProtocol.IsValid(request)) continue;
            if (request.ClearRecent) ClearRequested?.Invoke(request.Revision);
            else if (request.DismissOrder is long order) RecentFileDismissed?.Invoke(request.Revision, order);
            else if (FilesDropped is { } dropped) await dropped(request with { SourceUserSid = sender }).ConfigureAwait(false);
        }
    }

    // A new helper starts with the latest state; after that, each change is sent, the newest one only.
    private async Task WriteAsync(Stream pipe, CancellationToken token)
    {
        lock (_gate)
            if (_state != null && _changed.CurrentCount == 0) _changed.Release();
        while (true)
        {
            await _changed.WaitAsync(token).ConfigureAwait(false);
            FileDropHostState state;
            lock (_gate) state = _state!;
            await FileDropPipeProtocol.WriteStateAsync(pipe, state, token).ConfigureAwait(false);
        }
    }

    private static void Observe(Task? task) =>
        task?.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int processId);
}
