using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorvaVia.Client.Services;

/// <summary>The control connection and whatever <see cref="RemoteClient.Role" /> connects beside it.</summary>
/// <remarks>A connection waiting for a role is given one, a role that goes free is handed out
/// again, and the count never grows past the ceiling.</remarks>
public sealed class ConnectionSet : IAsyncDisposable
{
    private static readonly TimeSpan UnusedAfter = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan WelcomeTimeout = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    private readonly SortedDictionary<int, RemoteClient> _extras = new();
    private readonly Dictionary<RemoteClient, object> _reserved = new();
    private int _max;

    public ConnectionSet(RemoteClient primary, int maxConnections)
    {
        _max = maxConnections;
        Primary = primary;
    }

    public RemoteClient Primary { get; }

    private bool Free(RemoteClient client) => client.IsConnected
        && !client.Role.HasValue && !_reserved.ContainsKey(client);

    /// <summary>A connection not serving a purpose, for a new one to be assigned.</summary>
    /// <remarks>Returns <c>null</c> when the whole set is busy and no further connection can be
    /// opened, or when opening one fails.</remarks>
    public async Task<RemoteClient?> AcquireAsync()
    {
        RemoteClient client;
        lock (_lock)
        {
            if (Free(Primary)) return Reserve(Primary);
            foreach (var extra in _extras.Values)
                if (Free(extra)) return Reserve(extra);

            // The ceiling counts the control connection too, so with a maximum of 4 and three
            // extras open (1 + 3 >= 4) nothing more is opened. Extras are also never opened while
            // the control connection is down.
            if (!Primary.IsConnected || Create is null || Connect is null || 1 + _extras.Count >= _max)
                return null;

            // Takes the lowest free id from 1, so ids left by released extras are used again. The
            // control connection has no entry here.
            int id = 1; while (_extras.ContainsKey(id)) id++;
            client = Create(id);
            _extras[id] = client;
            // Booked inside the lock so that a concurrent AcquireAsync sees it as not free while
            // it is still connecting.
            _reserved[client] = new object(); // booked before anyone else can see it
        }

        try
        {
            await Connect(client);
            // The relay's welcome is asynchronous, so the id has to be in hand before the
            // connection can be handed to anyone.
            var until = DateTime.UtcNow + WelcomeTimeout;
            // Polls every 40 ms for at most 10 seconds, and gives up early if the connection
            // drops.
            while (client.ClientId is null && client.IsConnected && DateTime.UtcNow < until)
                await Task.Delay(40);
            if (client.ClientId is null)
                throw new TimeoutException("The relay did not welcome the extra connection.");
        }
        catch (Exception) // it does not open or does not join: taken back out rather than lost
        {
            // With no reservation given, the release is unconditional: the extra is removed,
            // Removed is raised and it is disposed.
            await ReleaseAsync(client);
            return null;
        }

        return Reserve(client);
    }

    private RemoteClient Reserve(RemoteClient client)
    {
        // Each reservation gets a fresh object, so a timer left over from an earlier reservation
        // of the same client will not match and leaves the newer one alone.
        var reservation = new object();
        lock (_lock) _reserved[client] = reservation;

        // A reservation that is never taken over by a role is released after a while.
        _ = Task.Run(async () =>
        {
            await Task.Delay(UnusedAfter);
            await ReleaseAsync(client, reservation);
        });
        return client;
    }

    public Task ReleaseAsync(RemoteClient client) => ReleaseAsync(client, null);

    private async Task ReleaseAsync(RemoteClient client, object? reservation)
    {
        bool removed = false;
        lock (_lock)
        {
            // A timed release does nothing once a role has been taken, or once the reservation is
            // gone or has been replaced.
            if (reservation is not null &&
                (client.Role.HasValue || !_reserved.TryGetValue(client, out var current) || current != reservation))
                return; // taken over, or handed out again, since it was reserved

            _reserved.Remove(client);
            foreach (var pair in _extras)
                if (ReferenceEquals(pair.Value, client)) { _extras.Remove(pair.Key); removed = true; break; }
        }

        // Only extras are removed and disposed. Releasing the control connection just clears its
        // reservation. Removed is raised outside the lock.
        if (!removed) return;
        Removed?.Invoke(client);
        await client.DisposeAsync();
    }

    /// <summary>Raised with an extra connection just before it is closed, so whatever relies on
    /// it can be stopped rather than hang.</summary>
    public event Action<RemoteClient>? Removed;

    public IReadOnlyList<RemoteClient> All
    {
        get
        {
            lock (_lock)
            {
                var list = new RemoteClient[1 + _extras.Count];
                list[0] = Primary;
                int i = 1;
                foreach (var extra in _extras.Values) list[i++] = extra;
                return list;
            }
        }
    }

    public int Count { get { lock (_lock) return 1 + _extras.Count; } }

    /// <summary>How an extra connection is created.</summary>
    public Func<int, RemoteClient>? Create { get; set; }

    /// <summary>Connects it and joins it to the same session as the control connection.</summary>
    public Func<RemoteClient, Task>? Connect { get; set; }

    public async ValueTask DisposeAsync()
    {
        List<RemoteClient> extras;
        lock (_lock)
        {
            extras = new List<RemoteClient>(_extras.Values);
            _extras.Clear();
            _reserved.Clear();
        }

        foreach (var held in extras)
        {
            Removed?.Invoke(held);
            await held.DisposeAsync();
        }
    }
}
