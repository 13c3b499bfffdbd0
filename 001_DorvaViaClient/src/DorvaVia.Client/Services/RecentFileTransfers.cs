/*
 * Keeps an observable list of transfer rows, updated by Record from each FileTransferInfo and
 * pruned by Dismiss and Clear. Finished orders are tracked in a sorted set capped at Limit.
 * Remember evicts the smallest order, and its finished row, when a new one overflows the set.
 * Dismissed pending orders are remembered separately, so their later progress stays hidden until
 * they finish.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DorvaVia.Client.Services;

/// <summary>
/// Bounded list of recent file transfers: pending rows come first in ascending order,
/// followed by at most <see cref="Limit"/> finished rows, newest first.
/// </summary>
public sealed class RecentFileTransfers
{
    public const int Limit = 10;
    public ObservableCollection<RecentFileRow> Rows { get; } = [];
    /// <summary>
    /// Orders of pending rows the user dismissed; their pending updates are dropped.
    /// </summary>
    private readonly HashSet<long> _hiddenPending = [];
    /// <summary>
    /// Finished orders counted against Limit, including dismissed and hidden ones; Min decides
    /// eviction.
    /// </summary>
    private readonly SortedSet<long> _orders = [];

    public void Dismiss(long order)
    {
        // A dismissed finished row keeps its order in _orders, so Record ignores its later
        // updates.
        var row = Rows.FirstOrDefault(r => r.Order == order);
        if (row is null)
            return;
        if (row.Pending)
            _hiddenPending.Add(order);
        Rows.Remove(row);
    }

    public void Clear()
    {
        _orders.Clear();
        _hiddenPending.Clear();
        Rows.Clear();
    }

    public void Record(FileTransferInfo info, string? peer = null)
    {
        var percent = FileStatus.Percent(info);
        var current = Rows.FirstOrDefault(r => r.Order == info.Order);
        // No row but a remembered order means the finished row was dismissed or evicted.
        if (current is null && _orders.Contains(info.Order))
            return;
        var pending     = !FileStatus.IsFinal(info);
        if (_hiddenPending.Contains(info.Order))
        {
            if (pending)
                return;
            _hiddenPending.Remove(info.Order);
            // A hidden transfer that finishes takes a slot in the window without showing a row.
            Remember(info.Order);
            return;
        }
        // Rows in a final state are never updated again.
        if (current is { State: FileTransferState.Completed or FileTransferState.Failed
                           or FileTransferState.Cancelled or FileTransferState.Declined })
            return;
        if (current is not null)
        {
            // A queued sibling may arrive after the driver's own active/confirming update
            // and must not reset a visible opportunistic transfer.
            if ((current.State != FileTransferState.Queued
                    && info.State == FileTransferState.Queued)
                || (current.InProgress && (info.State == FileTransferState.Confirming
                        || (info.State == FileTransferState.Active
                            && percent < current.Percent))
                    || (current.State == FileTransferState.Confirming && pending)))
                return;
        }
        else if (pending && info.State != (info.Outgoing ? FileTransferState.Waiting : FileTransferState.Confirming)
            && _orders.Count == Limit && info.Order < _orders.Min)
            return;

        // With orders 1–10 remembered, a finishing order 0 evicts itself, so its row is removed
        // rather than shown.
        if (!pending && !Remember(info.Order))
        {
            if (current is not null)
                Rows.Remove(current);
            return;
        }

        var direction = peer is null ? null
            : Loc.T(info.Outgoing ? "Files_Sent" : "Files_Received") + " " + peer;
        var state = info.State switch
        {
            FileTransferState.Queued      => Loc.T("File_Queued"),
            FileTransferState.Confirming  => Loc.T("File_Confirming"),
            FileTransferState.Waiting     => Loc.T("RecentFile_Waiting"),
            FileTransferState.Active      => Loc.T(info.Outgoing ? "RecentFile_Sending" : "RecentFile_Receiving", percent),
            FileTransferState.Completed   => Loc.T(info.Outgoing ? "RecentFile_Sent" : "RecentFile_Received"),
            FileTransferState.Declined    => Loc.T("Files_Declined"),
            FileTransferState.Cancelled   => Loc.T("Files_Cancelled"),
            _ => string.Join(" · ", new[] { Loc.T("Files_Failed"), FileStatus.FailReason(info.Detail) }
                    .Where(s => s.Length > 0)),
        };
        var row = new RecentFileRow(info.Order, Clip(info.Name), Clip(state), direction is null ? null : Clip(direction),
                                    percent, info.State, info.Outgoing);
        if (current is not null)
        {
            // A row that stays pending, or stays finished, is replaced in place; otherwise it is
            // reinserted in the other section.
            if (current.Pending == pending)
            {
                if (row != current)
                    Rows[Rows.IndexOf(current)] = row;
                return;
            }
            Rows.Remove(current);
        }
        var i = 0;
        // Skips pending rows with smaller orders, or every pending row for a finished one, then
        // finished rows with larger orders.
        while (i < Rows.Count && (Rows[i].Pending
            ? (!pending || Rows[i].Order < info.Order)
            : !pending && Rows[i].Order > info.Order))
            i++;
        Rows.Insert(i, row);
    }

    private bool Remember(long order)
    {
        // Re-adding a known order returns true without evicting anything.
        if (!_orders.Add(order) || _orders.Count <= Limit)
            return true;
        var oldest = _orders.Min;
        _orders.Remove(oldest);
        var removed = Rows.FirstOrDefault(r => r.Order == oldest && !r.Pending);
        if (removed is not null)
            Rows.Remove(removed);
        // False only when the new order was itself the oldest and was evicted.
        return oldest != order;
    }

    /// <summary>
    /// A 2000-character value becomes its first 1023 characters plus "…", 1024 in total.
    /// </summary>
    private static string Clip(string value)
        => value.Length <= 1024 ? value
           : value[..1023] + "…";
}
