/*
 * Rebuilds messages split across UDP datagrams. Each datagram carries an 8-byte little-endian
 * header of message id (uint32), chunk index and chunk count (uint16 each), followed by a 1–1200
 * byte chunk. A single-chunk message is returned at once. Other chunks collect in a Partial per id
 * until all have arrived, then they are joined in index order. _bytes tracks the sum of every
 * Partial's Bytes. Memory limits are kept by evicting the earliest-created other partial, and
 * partials idle for over two seconds are swept at most every half second.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using DorvaVia.Core.Compat;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Core.Transport;

/// <summary>
/// Bounded, authentication-agnostic reassembly for UDP datagrams. It never
/// keeps more than 16 concurrent messages or 78,642,000 partial bytes.
/// </summary>
internal sealed class UdpReassembler
{
    private sealed class Partial(int count)
    {
        public readonly byte[]?[] Parts = new byte[count][];
        public int Received;
        public int Bytes;
        public readonly long Created = Stopwatch.GetTimestamp();
        /// <summary>
        /// LastSeen drives the idle sweep, while Created picks eviction victims.
        /// </summary>
        public long LastSeen = Stopwatch.GetTimestamp();
    }
    private const int MaxPartials = 16, MaxBufferedBytes = 78_642_000;
    private readonly Dictionary<uint, Partial> _partials = new();
    private int _bytes;
    private long _nextSweep;

    public bool TryAdd(ReadOnlySpan<byte> datagram, out byte[] message)
    {
        message = Array.Empty<byte>();
        if (datagram.Length < 8) return false;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(datagram);
        int index = BinaryPrimitives.ReadUInt16LittleEndian(datagram[4..]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(datagram[6..]);
        ReadOnlySpan<byte> chunk = datagram[8..];
        // For example, index 3 with count 3 is rejected, because indexes run 0 to count − 1.
        if (count == 0 || index >= count || chunk.Length == 0 || chunk.Length > 1200) return false;
        long now = Stopwatch.GetTimestamp();
        if (now >= _nextSweep)
        {
            // Anything idle for more than two seconds of Stopwatch ticks is dropped, and the next
            // sweep waits half a second.
            long cutoff = now - Stopwatch.Frequency * 2;
            _nextSweep = now + Stopwatch.Frequency / 2;
            foreach (uint expired in _partials.Where(p => p.Value.LastSeen < cutoff)
                .Select(p => p.Key).ToArray()) Remove(expired);
        }
        // Single-chunk messages skip buffering entirely.
        if (count == 1)
        {
            message = chunk.ToArray();
            return message.Length != 0;
        }
        if (!_partials.TryGetValue(id, out Partial? partial))
        {
            // Makes room for the new id by evicting the earliest-created existing partial.
            if (_partials.Count >= MaxPartials) RemoveOldestExcept(id);
            _partials[id] = partial = new Partial(count);
        }
        // A datagram whose chunk count differs from the pending message's, or
        // that repeats an already received chunk, is ignored. Members of
        // different messages are never interleaved.
        if (partial.Parts.Length != count || partial.Parts[index] is not null) return false;
        while (_bytes + chunk.Length > MaxBufferedBytes) RemoveOldestExcept(id);
        partial.Parts[index] = chunk.ToArray();
        partial.LastSeen = now;
        partial.Bytes += chunk.Length;
        _bytes += chunk.Length;
        // Returns false until every index has been filled once.
        if (++partial.Received < count) return false;
        Remove(id);
        message = new byte[partial.Bytes];
        int offset = 0;
        // Every slot is non-null here, because duplicates are refused and Received equals count.
        // Chunks of 1200, 1200 and 500 bytes give a 2900-byte message.
        foreach (byte[]? part in partial.Parts!)
        {
            part!.CopyTo(message, offset);
            offset += part.Length;
        }
        return true;
    }
    private void RemoveOldestExcept(uint id)
    {
        // Eviction goes by creation time, not by last activity.
        uint oldestId = 0;
        long oldest = long.MaxValue;
        foreach (var partial in _partials)
            if (partial.Key != id && partial.Value.Created < oldest)
                (oldestId, oldest) = (partial.Key, partial.Value.Created);
        Remove(oldestId);
    }
    private void Remove(uint id)
    {
        // Subtracts first so _bytes stays equal to the buffered total.
        _bytes -= _partials[id].Bytes;
        _partials.Remove(id);
    }
    public void Clear()
    {
        _partials.Clear();
        _bytes = 0;
    }
}
