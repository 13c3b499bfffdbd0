using System.IO;
using System.Net.Http;
using System.Text.Json;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>
/// Keeps the errors of this run in errors.log and sends them to the server, so a bug that happens on
/// someone's PC can be seen without asking them for files. The same error again only counts up.
/// </summary>
public static class ErrorReporter
{
    private const long MaxLogBytes = 512 * 1024;
    private const int MaxPending = 50, MaxSentPerRun = 200;
    private static readonly TimeSpan SendEvery = TimeSpan.FromSeconds(30);

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaVia");

    public static string LogPath { get; } = Path.Combine(Folder, "errors.log");
    private static readonly string OldLogPath = Path.Combine(Folder, "errors.old.log");

    private static readonly object Gate = new();
    private static readonly object LogGate = new();
    private static readonly List<ClientErrorReport> Pending = new();
    private static ApiClient? _api;
    private static Timer? _timer;
    private static string? _user, _role;
    private static int _sent;
    private static ClientSystemInfo? _system;

    [ThreadStatic] private static bool _recording;

    /// <summary>Also notes the kinds of exception that are bugs wherever they happen, even when some catch swallows them.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
        {
            if (e.Exception is NullReferenceException or InvalidCastException or IndexOutOfRangeException)
                Record("first-chance", "", e.Exception, false);
        };
    }

    /// <summary>Starts sending to the server at this address, now and every half minute.</summary>
    public static void Start(string apiBaseUrl)
    {
        lock (Gate)
        {
            if (_api is not null) return;
            try { _api = new ApiClient(apiBaseUrl); }
            catch (UriFormatException) { return; }   // the log still has them
            _timer = new Timer(_ => _ = SendAsync(), null, TimeSpan.FromSeconds(5), SendEvery);
        }
    }

    /// <summary>The account the next reports are made under; null when no one is signed in.</summary>
    public static void SetUser(string? user, string? role)
    {
        lock (Gate) (_user, _role) = (user, role);
    }

    /// <summary>Notes an error: kind is fatal, thread, task, ui, handled or first-chance.</summary>
    public static void Record(string kind, string where, Exception error, bool terminating)
    {
        if (_recording) return;   // an error while noting one is not noted again
        _recording = true;
        try
        {
            var type = error.GetType().FullName ?? error.GetType().Name;
            var stack = error.ToString();
            var system = _system ??= SystemProfile.Collect();
            lock (Gate)
            {
                var same = Pending.FindIndex(r => r.Kind == kind && r.Where == where && r.ExceptionType == type && r.Stack == stack);
                if (same >= 0)
                    Pending[same] = Pending[same] with { Count = Pending[same].Count + 1 };
                else if (Pending.Count < MaxPending)
                    Pending.Add(new ClientErrorReport(Guid.NewGuid().ToString("N"), DateTime.UtcNow, kind, where, type,
                        error.Message, stack, AppVersion.Text, _user!, _role ?? "", 1, system));
            }
            Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{kind}] {where}{Environment.NewLine}{stack}{Environment.NewLine}{Environment.NewLine}");
        }
        finally
        {
            _recording = false;
        }
        if (terminating) TrySendNow(TimeSpan.FromSeconds(3));
    }

    /// <summary>Sends what is waiting, giving up after the limit: for the moments before the program ends.</summary>
    public static void TrySendNow(TimeSpan limit)
    {
        try { Task.Run(SendAsync).Wait(limit); }
        catch (AggregateException) { }
    }

    public static void Shutdown()
    {
        Timer? timer;
        lock (Gate) (timer, _timer) = (_timer, null);
        timer?.Dispose();
        TrySendNow(TimeSpan.FromSeconds(2));
    }

    /// <summary>Deletes the log and the one set aside. Throws when a file cannot be deleted.</summary>
    public static void ClearLog()
    {
        lock (LogGate)
        {
            if (File.Exists(LogPath)) File.Delete(LogPath);
            if (File.Exists(OldLogPath)) File.Delete(OldLogPath);
        }
    }

    private static async Task SendAsync()
    {
        ApiClient? api;
        List<ClientErrorReport> batch;
        lock (Gate)
        {
            api = _api;
            if (api is null || Pending.Count == 0 || _sent >= MaxSentPerRun) return;
            batch = Pending.ToList();
            Pending.Clear();
            _sent += batch.Count;
        }
        try
        {
            await api.ReportErrorsAsync(new ClientErrorBatch(batch)).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or JsonException
            or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // Kept for the next round; what has come since goes after it.
            lock (Gate)
            {
                _sent -= batch.Count;
                Pending.InsertRange(0, batch.Take(Math.Max(0, MaxPending - Pending.Count)));
            }
        }
    }

    private static void Append(string text)
    {
        lock (LogGate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var file = new FileInfo(LogPath);
                if (file.Exists && file.Length > MaxLogBytes) FileCompat.MoveOver(LogPath, OldLogPath);
                File.AppendAllText(LogPath, text);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
