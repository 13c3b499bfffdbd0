/*
 * Sends and receives typed JSON messages over a stream, each framed as a four-byte length followed
 * by UTF-8 JSON of at most 256 KiB. WriteStateAsync and ReadStateAsync build on WriteAsync and
 * ReadAsync to send a host state whose recent-file list may be long. They split it into a first
 * message of ten rows, which records how many rows follow, and then row-only messages of up to ten
 * each. IsValid checks the shape of a request before anything acts on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Client.Compat;
namespace DorvaVia.Client.Services;
public sealed record FileDropHostState(
    string Revision,
    bool Visible,
    string Theme,
    string ReceiveFolder,
    System.Collections.Generic.List<FileDropHostPeer> Peers,
    int ReceivedFiles = 0,
    System.Collections.Generic.List<RecentFileRow>? RecentFiles = null,
    int RemainingRows = 0,
    bool IsGuest = false);
public sealed record FileDropHostRequest(
    string Revision,
    string Peer,
    string[] Paths,
    long? DismissOrder = null,
    bool ClearRecent = false)
{
    /// <summary>
    /// JsonIgnore keeps this out of the JSON in both directions, so a deserialized request has it
    /// null until code sets it through init.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SourceUserSid { get; init; }
}
public static class FileDropPipeProtocol
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and MaxDepth 8 rejects
    /// deeper nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8
    };
    public const int MaxFiles = 50;
    public const int MaxPathChars = 32767;
    public const int MaxMessageBytes = 256 * 1024;
    private const int RowsPerMessage = 10;
    public static async Task WriteStateAsync(Stream stream, FileDropHostState state, CancellationToken ct)
    {
        var rows = state.RecentFiles;
        // Ten rows or fewer fit in one message, which leaves RemainingRows at 0.
        if (rows is null || rows.Count <= RowsPerMessage)
        {
            await WriteAsync(stream, state, ct).ConfigureAwait(false);
            return;
        }
        // For 23 rows, this sends rows 0 to 9 with RemainingRows 13, and the loop then sends 10
        // rows and then 3.
        await WriteAsync(stream, state with
        {
            RecentFiles = rows.GetRange(0, RowsPerMessage),
            RemainingRows = rows.Count - RowsPerMessage
        }, ct).ConfigureAwait(false);
        for (var offset = RowsPerMessage; offset < rows.Count; offset += RowsPerMessage)
        {
            await WriteAsync(stream, rows.GetRange(offset, Math.Min(RowsPerMessage, rows.Count - offset)), ct)
                .ConfigureAwait(false);
        }
    }
    public static async Task<FileDropHostState?> ReadStateAsync(Stream stream, CancellationToken ct)
    {
        var state = await ReadAsync<FileDropHostState>(stream, ct).ConfigureAwait(false);
        // RemainingRows 0 means the whole list came in one message.
        if (state is null || state.RemainingRows == 0) return state;
        var rows = state.RecentFiles;
        // When rows follow, the first message must carry exactly ten rows, since a shorter first
        // part means a malformed stream.
        if (state.RemainingRows < 0 || rows?.Count != RowsPerMessage)
            throw new InvalidDataException("Invalid transfer list.");
        for (var remaining = state.RemainingRows; remaining > 0;)
        {
            var chunk = await ReadAsync<System.Collections.Generic.List<RecentFileRow>>(stream, ct)
                .ConfigureAwait(false);
            // Each chunk must be exactly the expected size, for example 10 and then 3 when 13 rows
            // remain, or the list is rejected.
            if (chunk is null || chunk.Count != Math.Min(remaining, RowsPerMessage))
                throw new InvalidDataException("Incomplete transfer list.");
            rows.AddRange(chunk);
            remaining -= chunk.Count;
        }
        // Resetting RemainingRows returns a state that reads as complete.
        return state with { RemainingRows = 0 };
    }

    // A clear carries no DismissOrder, peer or paths; a dismiss carries only a
    // positive DismissOrder; a drop carries a peer id and 1..MaxFiles fully
    // qualified paths of bounded length.
    public static bool IsValid(FileDropHostRequest? request) => request is { } &&
        Guid.TryParseExact(request.Revision, "N", out _) &&
        (request.ClearRecent
            ? !request.DismissOrder.HasValue && request.Peer == "" && request.Paths is { Length: 0 }
            : request.DismissOrder.HasValue
                ? request.DismissOrder > 0 && request.Peer == "" && request.Paths is { Length: 0 }
                : Guid.TryParseExact(request.Peer, "N", out _) &&
                  request.Paths is { Length: > 0 and <= MaxFiles } &&
                  request.Paths.All(path => !string.IsNullOrWhiteSpace(path) &&
                                            path.Length <= MaxPathChars && path.IndexOf('\0') < 0 &&
                                            PathCompat.IsFullyQualified(path)));
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        where T : class
    {
        var header = new byte[sizeof(int)];
        // A clean end of stream before any header byte yields null, so the caller sees that the
        // peer closed rather than getting an error.
        if (!await ReadAllAsync(stream, header, allowEnd: true, cancellationToken).ConfigureAwait(false))
            return null;
        // BitConverter uses the machine's byte order, so both ends must share it.
        var length = BitConverter.ToInt32(header, 0);
        // The bound rejects zero, negative and oversized lengths before the buffer is allocated.
        if (length <= 0 || length > MaxMessageBytes)
            throw new InvalidDataException("Invalid drop message length.");
        var bytes = new byte[length];
        await ReadAllAsync(stream, bytes, allowEnd: false, cancellationToken).ConfigureAwait(false);
        // A JSON null literal deserializes to null and is treated as a protocol error.
        return JsonSerializer.Deserialize<T>(bytes, Json)
            ?? throw new InvalidDataException("Empty drop message.");
    }
    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The writer enforces the same cap as the reader, so every frame it writes can be read
        // back.
        if (bytes.Length == 0 || bytes.Length > MaxMessageBytes)
            throw new InvalidDataException("Drop message is too large.");
        var length = BitConverter.GetBytes(bytes.Length);
        await stream.WriteAsync(length, 0, length.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        // Flushing pushes the whole frame to the peer before the method returns.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
private static async Task<bool> ReadAllAsync(
        Stream stream, byte[] bytes, bool allowEnd, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < bytes.Length;)
        {
            var read = await stream
                .ReadAsync(bytes, offset, bytes.Length - offset, cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                // Only an end before the first byte counts as a clean close, and ending partway
                // through a frame throws.
                if (allowEnd && offset == 0) return false;
                throw new EndOfStreamException("Incomplete drop message.");
            }
            offset += read;
        }
        return true;
    }
}
