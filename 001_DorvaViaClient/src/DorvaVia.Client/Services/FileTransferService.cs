using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

/// <summary>
/// Files both ways over one session. The sender offers each file (FileOffer), waits for the answer (FileAnswer),
/// sends the body in chunks (FileData) and closes with its size and SHA-256 (FileEnd). The receiver writes to a
/// temporary name, and only when size and hash match moves the file into place and sends the FileEnd back as its
/// confirmation. FileCancel stops a transfer from either end; its reason is "cancelled" or what went wrong.
/// Each side numbers its own transfers: the host even, the viewer odd, so a number says whose transfer it is.
/// </summary>
public sealed class FileTransferService
{
    /// <summary>The largest file either side takes (FileFail_too_large names it in MB).</summary>
    public const long MaxSize = 1024L * 1024 * 1024;

    private const int ChunkSize = 64 * 1024;

    private readonly Func<Message, Task> _send;
    private readonly Func<SessionRole?> _role;
    private readonly object _lock = new();
    private readonly Dictionary<int, Transfer> _transfers = new();
    private readonly Dictionary<int, string> _batches = new();        // the peer's batch → folder accepted for it
    private readonly Dictionary<string, string> _destinations = new(); // browser "get" token → folder
    private readonly SemaphoreSlim _turn = new(1, 1);                  // one outgoing batch at a time
    private int _parity = 1, _nextId = 1;

    public FileTransferService(Func<Message, Task> send, Func<SessionRole?> role)
    {
        _send = send;
        _role = role;
    }

    /// <summary>Where received files go unless the user chose another folder: Downloads\DorvaVia.</summary>
    public static string ReceiveFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DorvaVia");

    /// <summary>The folder the user chose for received files; null or empty means <see cref="ReceiveFolder"/>.</summary>
    public Func<string?>? DefaultFolder { get; set; }

    /// <summary>
    /// Asks whether to take an offered file: gets the offer, the folder suggested for it and a token that fires
    /// when the sender gives up; gives the folder to save into, or null to decline. The first offer of a batch is
    /// asked about, the rest of it follows that answer. With no prompt set every offer is taken into
    /// <see cref="Folder"/>: that is how the group drop box receives, where no window asks.
    /// </summary>
    public Func<FileOffer, string, CancellationToken, Task<string?>>? Prompt { get; set; }

    /// <summary>A transfer made a step. Raised on whichever thread made it.</summary>
    public event Action<FileTransferInfo>? Changed;

    /// <summary>The folder received files go to now.</summary>
    public string Folder => DefaultFolder?.Invoke() is { } folder && !string.IsNullOrWhiteSpace(folder) ? folder : ReceiveFolder;

    /// <summary>A session (or a new role in it) begins: what was under way ends as cancelled, numbering starts over.</summary>
    public void Reset(SessionRole role)
    {
        List<Transfer> open;
        lock (_lock)
        {
            _parity = role == SessionRole.Host ? 0 : 1;
            _nextId = _parity == 0 ? 2 : 1;
            _batches.Clear();
            _destinations.Clear();
            open = _transfers.Values.ToList();
        }

        foreach (var t in open) Stop(t, FileTransferState.Cancelled, null, null);
    }

    /// <summary>Cancels every transfer under way, telling the peer while the session is there.</summary>
    public void CancelAll()
    {
        List<Transfer> open;
        lock (_lock) open = _transfers.Values.ToList();
        var tell = _role() != null;
        foreach (var t in open) Stop(t, FileTransferState.Cancelled, null, tell ? "cancelled" : null);
    }

    /// <summary>Cancels the transfer with this order number; false where none such is under way here.</summary>
    public bool CancelTransfer(long order)
    {
        Transfer? t;
        lock (_lock) t = _transfers.Values.FirstOrDefault(x => x.Info.Order == order);
        return t != null && Stop(t, FileTransferState.Cancelled, null, "cancelled");
    }

    /// <summary>A token for a browser "get": files the host sends with it go into this folder without asking.</summary>
    public string GrantDestination(string folder)
    {
        var token = Guid.NewGuid().ToString("N");
        lock (_lock) _destinations[token] = folder;
        return token;
    }

    /// <summary>
    /// Sends files one after another, after any batch already going. Each is opened with <paramref name="open"/>
    /// (a file of another user's, or of a browsed folder) or else read directly. A declined offer declines the rest
    /// of the batch. <paramref name="browserDestination"/> is the token of the browser "get" asking for them.
    /// </summary>
    public async Task SendBatchAsync(IReadOnlyList<string> paths, Func<string, Stream>? open = null, string? browserDestination = null)
    {
        if (paths.Count == 0) return;
        var batch = new List<Transfer>();
        var sizes = paths.Select(SizeOf).ToList();
        lock (_lock)
        {
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                var t = new Transfer(new FileTransferInfo(_nextId, Path.GetFileName(path), sizes[i], 0, true, FileTransferState.Queued, null), path);
                _nextId += 2;
                _transfers[t.Id] = t;
                batch.Add(t);
            }
        }

        foreach (var t in batch) Changed?.Invoke(t.Info);
        if (_role() == null)
        {
            foreach (var t in batch) Stop(t, FileTransferState.Failed, "session_ended", null);
            return;
        }

        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            var batchId = batch.Count > 1 ? batch[0].Id : 0;
            var batchBytes = batch.Sum(t => t.Info.Size);
            foreach (var t in batch)
            {
                var offer = new FileOffer(t.Id, t.Info.Name, 0, Batch: batchId, BatchCount: batch.Count, BatchBytes: batchBytes,
                    BrowserDestination: browserDestination);
                if (!await SendOneAsync(t, offer, open).ConfigureAwait(false))
                {
                    foreach (var rest in batch) Stop(rest, FileTransferState.Declined, null, null);
                    break;
                }
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Takes a message of the transfer channel. A malformed one is dropped.</summary>
    public void Handle(Message message)
    {
        if (_role() == null) return;
        try
        {
            switch (message.Type)
            {
                case MessageType.FileOffer when message.ReadJson<FileOffer>() is { } offer:
                    OnOffer(offer);
                    break;
                case MessageType.FileAnswer when message.ReadJson<FileAnswer>() is { } answer:
                    if (Find(answer.TransferId, outgoing: true) is { Info.State: FileTransferState.Waiting } asked)
                        asked.Reply?.TrySetResult(answer.Accepted);
                    break;
                case MessageType.FileData:
                    OnChunk(FileChunk.Parse(message.Payload));
                    break;
                case MessageType.FileEnd when message.ReadJson<FileEnd>() is { } end:
                    OnEnd(end);
                    break;
                case MessageType.FileCancel when message.ReadJson<FileCancel>() is { } cancel:
                    if (Find(cancel.TransferId, outgoing: null) is { } stopped)
                        Stop(stopped, cancel.Reason == "cancelled" ? FileTransferState.Cancelled : FileTransferState.Failed,
                            cancel.Reason == "cancelled" ? null : cancel.Reason, null);
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
        {
        }
    }

    // ---- Sending ----

    /// <returns>False when the peer declined.</returns>
    private async Task<bool> SendOneAsync(Transfer t, FileOffer offer, Func<string, Stream>? open)
    {
        if (t.Final) return true;
        try
        {
            using var stream = open?.Invoke(t.Source!) ?? new FileStream(t.Source!, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true);
            var size = stream.Length;
            if (size > MaxSize)
            {
                Stop(t, FileTransferState.Failed, "too_large", null);
                return true;
            }

            var answer = Expect(t, t.Info with { Size = size, State = FileTransferState.Waiting });
            t.Offered = true;
            await _send(Message.FromJson(MessageType.FileOffer, offer with { Size = size })).ConfigureAwait(false);
            if (!await answer.ConfigureAwait(false)) return t.Info.State != FileTransferState.Waiting;

            Update(t, t.Info.At(0, FileTransferState.Active));
            using var sha = SHA256.Create();
            var buffer = new byte[ChunkSize];
            long sent = 0;
            var sequence = 0;
            while (sent < size && !t.Final)
            {
                var read = await stream.ReadAsync(buffer, 0, (int)Math.Min(ChunkSize, size - sent)).ConfigureAwait(false);
                if (read == 0) break;
                sha.TransformBlock(buffer, 0, read, null, 0);
                await _send(new FileChunk(t.Id, sequence++, buffer.AsMemory(0, read)).ToMessage()).ConfigureAwait(false);
                sent += read;
                Progress(t, sent, FileTransferState.Active);
            }

            if (t.Final) return true;
            sha.TransformFinalBlock([], 0, 0);
            t.Hash = Hex(sha.Hash);
            var confirmed = Expect(t, t.Info.At(sent, FileTransferState.Confirming));
            await _send(Message.FromJson(MessageType.FileEnd, new FileEnd(t.Id, sent, t.Hash))).ConfigureAwait(false);
            if (await confirmed.ConfigureAwait(false)) Update(t, t.Info.At(sent, FileTransferState.Completed));
            else Stop(t, FileTransferState.Failed, "hash", t.Offered ? "hash" : null);
        }
        catch (Exception ex)
        {
            // A file that cannot be read, or a session that went away under the transfer.
            Stop(t, FileTransferState.Failed, ex.Message, t.Offered ? ex.Message : null);
        }

        return true;
    }

    /// <summary>Moves a transfer to its next step and arms the wait for the peer's reply to it.</summary>
    private Task<bool> Expect(Transfer t, FileTransferInfo next)
    {
        TaskCompletionSource<bool> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (t.Final) return Task.FromResult(false);
            t.Reply = reply;
        }

        Update(t, next);
        return reply.Task;
    }

    // ---- Receiving ----

    private void OnOffer(FileOffer offer)
    {
        Transfer t;
        lock (_lock)
        {
            if ((offer.TransferId & 1) == _parity || _transfers.ContainsKey(offer.TransferId)) return;
            t = new Transfer(new FileTransferInfo(offer.TransferId, SafeName(offer.Name), offer.Size, 0, false, FileTransferState.Waiting, null), null);
            _transfers[t.Id] = t;
        }

        Changed?.Invoke(t.Info);
        if (offer.Size is < 0 or > MaxSize) Stop(t, FileTransferState.Failed, "too_large", "too_large");
        else _ = DecideAsync(t, offer);
    }

    private async Task DecideAsync(Transfer t, FileOffer offer)
    {
        string? folder, remembered = null, destination = null;
        lock (_lock)
        {
            if (offer.Batch != 0) _batches.TryGetValue(offer.Batch, out remembered);
            if (offer.BrowserDestination != null) _destinations.TryGetValue(offer.BrowserDestination, out destination);
        }

        if (offer.BrowserDestination != null) folder = destination;   // asked for from the browser; a stale token is declined
        else if (remembered != null) folder = remembered;
        else if (Prompt is { } ask)
        {
            using var gone = new CancellationTokenSource();
            t.Asking = gone;
            try { folder = t.Final ? null : await ask(offer, Folder, gone.Token).ConfigureAwait(false); }
            catch (Exception) { folder = null; }   // a prompt that fails or is called off declines
            t.Asking = null;
        }
        else folder = Folder;

        if (folder != null && offer.Batch != 0)
            lock (_lock) _batches[offer.Batch] = folder;
        if (t.Final) return;
        if (folder == null)
        {
            Stop(t, FileTransferState.Declined, null, null);
            await Quietly(Message.FromJson(MessageType.FileAnswer, new FileAnswer(t.Id, false))).ConfigureAwait(false);
            return;
        }

        try
        {
            Directory.CreateDirectory(folder);
            lock (_lock)
            {
                if (t.Final) return;
                t.Folder = folder;
                t.Temp = Path.Combine(folder, t.Info.Name + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part");
                t.File = new FileStream(t.Temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                t.Sha = SHA256.Create();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Stop(t, FileTransferState.Failed, ex.Message, ex.Message);
            return;
        }

        Update(t, t.Info.At(0, FileTransferState.Active));
        if (t.Final) return;
        await Quietly(Message.FromJson(MessageType.FileAnswer, new FileAnswer(t.Id, true))).ConfigureAwait(false);
    }

    private void OnChunk(FileChunk chunk)
    {
        if (Find(chunk.TransferId, outgoing: false) is not { File: not null } t) return;
        long done;
        lock (_lock)
        {
            if (t.Final || t.File == null) return;
            if (chunk.Sequence != t.Sequence || t.Info.Done + chunk.Data.Length > t.Info.Size)
                done = -1;
            else
            {
                var data = MemoryMarshal.TryGetArray(chunk.Data, out var segment) ? segment : new ArraySegment<byte>(chunk.Data.ToArray());
                try
                {
                    t.File.Write(data.Array!, data.Offset, data.Count);
                    t.Sha!.TransformBlock(data.Array!, data.Offset, data.Count, null, 0);
                }
                catch (IOException ex)
                {
                    t.Error = ex.Message;
                }

                t.Sequence++;
                done = t.Info.Done + data.Count;
            }
        }

        if (t.Error != null) Stop(t, FileTransferState.Failed, t.Error, t.Error);
        else if (done < 0) Stop(t, FileTransferState.Failed, "corrupt", "corrupt");
        else Progress(t, done, FileTransferState.Active);
    }

    private void OnEnd(FileEnd end)
    {
        if ((end.TransferId & 1) == _parity)
        {
            // The receiver's confirmation of a file of ours.
            if (Find(end.TransferId, outgoing: true) is { Reply: { } reply, Info.State: FileTransferState.Confirming } mine)
                reply.TrySetResult(end.Size == mine.Info.Done && string.Equals(end.Sha256, mine.Hash, StringComparison.OrdinalIgnoreCase));
            return;
        }

        if (Find(end.TransferId, outgoing: false) is not { File: not null } t) return;
        string? final = null;
        lock (_lock)
        {
            if (t.Final || t.File == null) return;
            t.File.Dispose();
            t.File = null;
            t.Sha!.TransformFinalBlock([], 0, 0);
            var hash = Hex(t.Sha.Hash);
            t.Sha.Dispose();
            t.Sha = null;
            if (end.Size == t.Info.Done && string.Equals(end.Sha256, hash, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    final = FreeName(t.Folder!, t.Info.Name);
                    File.Move(t.Temp!, final);
                    t.Temp = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    t.Error = ex.Message;
                }
            }
        }

        if (final == null)
        {
            var reason = t.Error ?? "hash";
            Stop(t, FileTransferState.Failed, reason, reason);
            return;
        }

        Update(t, t.Info.At(end.Size, FileTransferState.Completed, final));
        _ = Quietly(Message.FromJson(MessageType.FileEnd, end));
    }

    // ---- Steps ----

    private Transfer? Find(int id, bool? outgoing)
    {
        lock (_lock)
            return _transfers.TryGetValue(id, out var t) && (outgoing == null || ((id & 1) == _parity) == outgoing) ? t : null;
    }

    /// <summary>Moves a transfer on; a final step takes it off the list.</summary>
    private void Update(Transfer t, FileTransferInfo next)
    {
        lock (_lock)
        {
            if (t.Final) return;
            t.Info = next;
            if (FileStatus.IsFinal(next)) _transfers.Remove(t.Id);
        }

        Changed?.Invoke(next);
    }

    /// <summary>Reports progress when the whole percent moves.</summary>
    private void Progress(Transfer t, long done, FileTransferState state)
    {
        var before = FileStatus.Percent(t.Info);
        var next = t.Info.At(done, state);
        if (FileStatus.Percent(next) != before || done == next.Size)
        {
            Update(t, next);
            return;
        }

        lock (_lock)
            if (!t.Final) t.Info = next;
    }

    /// <summary>Ends a transfer that is still under way, drops its partial file and tells the peer
    /// <paramref name="tell"/> as the reason, when given. False when it had already ended.</summary>
    private bool Stop(Transfer t, FileTransferState state, string? detail, string? tell)
    {
        lock (_lock)
        {
            if (t.Final) return false;
            t.Info = t.Info.At(t.Info.Done, state, detail);
            _transfers.Remove(t.Id);
            t.File?.Dispose();
            t.File = null;
            t.Sha?.Dispose();
            if (t.Temp != null)
                try { File.Delete(t.Temp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        t.Reply?.TrySetResult(false);
        try { t.Asking?.Cancel(); }
        catch (ObjectDisposedException) { }
        Changed?.Invoke(t.Info);
        if (tell != null && (!t.Info.Outgoing || t.Offered))
            _ = Quietly(Message.FromJson(MessageType.FileCancel, new FileCancel(t.Id, tell)));
        return true;
    }

    private async Task Quietly(Message message)
    {
        try { await _send(message).ConfigureAwait(false); }
        catch (Exception) { }   // the session is gone; the peer's side ends with it
    }

    private static long SizeOf(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
                                   or System.Security.SecurityException) { return 0; }
    }

    private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

    /// <summary>The peer's name as a plain file name: no folders, no characters Windows refuses.</summary>
    private static string SafeName(string? name)
    {
        var last = name?.Substring(name.LastIndexOfAny(['/', '\\']) + 1) ?? "";
        var invalid = Path.GetInvalidFileNameChars().Concat([':', '*', '?', '"', '<', '>', '|']).ToArray();
        var safe = new string(last.Select(c => invalid.Contains(c) || c < ' ' ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "file" : safe.Length > 200 ? safe.Substring(safe.Length - 200) : safe;
    }

    /// <summary>A name in the folder that nothing has yet: "name (2).ext" and so on.</summary>
    private static string FreeName(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
        return path;
    }

    private sealed class Transfer(FileTransferInfo info, string? path)
    {
        public FileTransferInfo Info = info;
        public int Id => Info.Id;
        public bool Final => FileStatus.IsFinal(Info);
        public readonly string? Source = path;    // outgoing: the file
        public bool Offered;
        public string? Hash;
        public TaskCompletionSource<bool>? Reply;  // outgoing: the peer's answer, then its confirmation
        public CancellationTokenSource? Asking;    // incoming: the open prompt
        public string? Folder, Temp, Error;        // incoming
        public FileStream? File;
        public SHA256? Sha;
        public int Sequence;
    }
}
