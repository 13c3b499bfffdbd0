using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

/// <summary>One person the group knows: their ID, how they are named, and whether they give support, so the page can lead with the people who do.</summary>
public sealed record GroupPeer(string Id, string Name, bool Support);

/// <summary>
/// Sends files to group members and receives theirs, relayed through the server both are on. Each member has a link of its own, with its own
/// transfer service, on the server it was reached through.
/// </summary>
public sealed class GroupFileHub
{
    private string _me;
    private Func<string?> _receiveFolder;
    /// <summary>
    /// Guards _clients and _links; events are raised and transfers are run outside it where
    /// possible.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<RemoteClient> _clients = new();
    private readonly Dictionary<string, Link> _links = new();

    /// <param name="receiveFolder">Where received files go; asked per link, so a change of the receive folder needs no rebuild.</param>
    public GroupFileHub(string me, Func<string?> receiveFolder)
    {
        _me = me;
        _receiveFolder = receiveFolder;
    }

    /// <summary>A member joined or left one of the groups.</summary>
    public event Action? MembersChanged;

    /// <summary>A transfer made a step, and the peer it is with, which is the one sent to or the file's sender.</summary>
    public event Action<GroupPeer, FileTransferInfo>? TransferChanged;

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both halves are lowercased, so one group and peer pair in any casing maps to a single link.
    /// </summary>
    private static string Key(string group, string peer) => group.ToLowerInvariant() + "|" + peer.ToLowerInvariant();

    /// <summary>Listen to a server's group membership and let the peers of its groups send to this one.</summary>
    public void Attach(RemoteClient client)
    {
        lock (_lock)
        {
            // Attaching a client twice would subscribe twice, so the second attach is ignored.
            if (_clients.Contains(client)) return;
            _clients.Add(client);
            client.GroupChanged += OnGroupChanged;
            // The lambda captures the client, so an arriving file is tied to the server it came
            // through.
            client.GroupFileArrived = (group, sender, inner) => OnArrived(client, group, sender, inner);
        }
    }

    /// <summary>Stop listening to a server, cancelling what was being sent to its peers through it.</summary>
    public void Detach(RemoteClient client)
    {
        lock (_lock)
        {
            client.GroupChanged -= OnGroupChanged;
            client.GroupFileArrived = null;
            _clients.Remove(client);
            // The list is copied first because Close removes entries from _links.
            foreach (var link in _links.Values.Where(l => l.Via == client).ToList()) Close(link);
        }

        // Raised after the lock is released, so handlers do not run while holding it.
        MembersChanged?.Invoke();
    }

    /// <summary>Stop listening to every server, and cancel every transfer in either direction.</summary>
    public void CloseAll()
    {
        lock (_lock)
        {
            foreach (var client in _clients)
            {
                client.GroupChanged -= OnGroupChanged;
                client.GroupFileArrived = null;
            }

            _clients.Clear();
            foreach (var link in _links.Values.ToList()) Close(link);
        }
    }

    /// <summary>Everyone the caller's groups know between them: who they are and whether they give support, support-givers first. A peer under two of the caller's servers is listed once.</summary>
    public IReadOnlyList<GroupPeer> Members
    {
        get
        {
            // Case-insensitive, so a peer seen through a second server is skipped and the first
            // server's name is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var peers = new List<GroupPeer>();
            lock (_lock)
            {
                foreach (var client in _clients)
                {
                    var group = client.Group;
                    if (group == null) continue;
                    foreach (var member in group.Members)
                    {
                        if (Same(member.Id, _me) || !seen.Add(member.Id)) continue;
                        peers.Add(new GroupPeer(member.Id, member.Name, member.Support));
                    }
                }
            }

            // Support is ordered descending, so support-givers (true) come before the rest.
            return peers.OrderByDescending(p => p.Support).ThenBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        }
    }

    /// <summary>Start sending picked files to one member, over the server they share.</summary>
    public Task SendAsync(GroupPeer peer, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return Task.CompletedTask;
        Link? link = null;
        lock (_lock)
        {
            // Only the link lookup happens under the lock; the send itself runs outside it.
            if (Route(peer.Id) is var (group, client)) link = LinkFor(group, peer, client);
        }

        if (link == null)
        {
            // With no route, each file is reported failed with order 0 and reason "session_ended",
            // so the page still shows an outcome for every file.
            foreach (var path in paths)
                TransferChanged?.Invoke(peer, new FileTransferInfo(0, Path.GetFileName(path), 0, 0, true, FileTransferState.Failed, "session_ended"));
            return Task.CompletedTask;
        }

        return link.Files.SendBatchAsync(paths);
    }

    /// <summary>Stop the transfer with an order number, at either end of whichever link it is on. Returns false where no transfer with that number is active on any of them.</summary>
    public bool CancelTransfer(long order)
    {
        FileTransferService[] all;
        // The services are copied under the lock and cancelled outside it. Any stops at the first
        // service that owns the order.
        lock (_lock) all = _links.Values.Select(link => link.Files).ToArray();
        return all.Any(files => files.CancelTransfer(order));
    }

    /// <summary>
    /// A sender of files to one member that opens each file through the drop host on behalf of the given user, doing nothing once the link is closed.
    /// Null where the member is not reachable through any server of the caller's.
    /// </summary>
    public Func<IReadOnlyList<string>, string?, Task>? CaptureSender(GroupPeer peer)
    {
        lock (_lock)
        {
            if (Route(peer.Id) is not var (group, client)) return null;
            var link = LinkFor(group, peer, client);
            // The link is captured once, and Open is checked on each call, so a sender kept after
            // the link closes sends nothing.
            return (paths, sourceUserSid) => link.Open
                ? link.Files.SendBatchAsync(paths, path => FileDropHostLauncher.OpenRead(path, sourceUserSid))
                : Task.CompletedTask;
        }
    }

    /// <summary>The group, and the server to relay through, of a member: the first server whose group lists them; in the caller's own group, only the server linked to that member.</summary>
    private (string Group, RemoteClient Via)? Route(string peerId)
    {
        foreach (var client in _clients)
        {
            var group = client.Group;
            if (group == null || !group.Members.Any(m => Same(m.Id, peerId))) continue;
            // In the caller's own group, a member is reached only through the client that has a
            // role and is linked to that very peer.
            if (Same(group.Group, _me) && (client.Role is null || !Same(client.PeerId, peerId))) continue;
            return (group.Group, client);
        }

        return null;
    }

    private Link LinkFor(string group, GroupPeer peer, RemoteClient via)
    {
        var key = Key(group, peer.Id);
        if (_links.TryGetValue(key, out var existing))
        {
            // A link is reused only on the same server and while open. Otherwise it is closed and
            // replaced, and its transfers are cancelled.
            if (existing.Via == via && existing.Open)
            {
                // The peer is refreshed so later events carry the current name and support.
                existing.Peer = peer;
                return existing;
            }

            Close(existing);
        }

        // Both ends compare the same lowercased IDs, so they pick opposite roles without asking
        // each other. "abc" against "abd" makes "abc" the initiator.
        var role = string.CompareOrdinal(_me.ToLowerInvariant(), peer.Id.ToLowerInvariant()) < 0 ? SessionRole.Initiator : SessionRole.Responder;
        var link = new Link(group, peer, via);
        var files = new FileTransferService(
            message => via.SendGroupFileAsync(group, peer.Id, message),
            () => link.Open ? role : null) { DefaultFolder = _receiveFolder };
        files.Reset(role);
        // link.Peer is read when the event fires, not when it is subscribed.
        files.Changed += info => TransferChanged?.Invoke(link.Peer, info);
        link.Files = files;
        _links[key] = link;
        return link;
    }

    private void Close(Link link)
    {
        link.Open = false;
        link.Files.CancelAll();
        // The entry is removed only if it is still this link, so closing a replaced link leaves
        // its successor in place.
        if (_links.TryGetValue(Key(link.Group, link.Peer.Id), out var current) && ReferenceEquals(current, link)) _links.Remove(Key(link.Group, link.Peer.Id));
    }

    private void OnArrived(RemoteClient client, string group, string sender, Message inner)
    {
        Link link;
        lock (_lock)
        {
            // Files are dropped if the client is detached or no longer holds that group.
            if (!_clients.Contains(client) || client.Group is not { } current || !Same(current.Group, group)) return;
            // A listed sender brings their name and support; an unlisted one is handled under their ID, giving support where they own the group.
            var member = current.Members.FirstOrDefault(m => Same(m.Id, sender));
            link = LinkFor(group, new GroupPeer(member?.Id ?? sender, member?.Name ?? sender, member?.Support ?? Same(sender, group)), client);
        }

        // Handled outside the lock so transfer work and its events do not hold it.
        link.Files.Handle(inner);
    }

    private void OnGroupChanged(RemoteClient client)
    {
        lock (_lock)
        {
            if (!_clients.Contains(client)) return;
            foreach (var link in _links.Values.Where(l => l.Via == client).ToList())
            {
                var group = client.Group;
                // A link closes when its server left the group or the peer is no longer listed.
                if (group == null || !Same(group.Group, link.Group) || !group.Members.Any(m => Same(m.Id, link.Peer.Id))) Close(link);
            }
        }

        MembersChanged?.Invoke();
    }

    private sealed class Link(string group, GroupPeer peer, RemoteClient via)
    {
        /// <summary>
        /// Volatile because sender lambdas read it from other threads without the lock.
        /// </summary>
        public volatile bool Open = true;
        public string Group { get; } = group;
        public GroupPeer Peer { get; set; } = peer;
        public RemoteClient Via { get; } = via;
        /// <summary>
        /// Set in LinkFor right after construction, before the link is stored.
        /// </summary>
        public FileTransferService Files { get; set; } = null!;
    }
}
