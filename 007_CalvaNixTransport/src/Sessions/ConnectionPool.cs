using System.Collections.Concurrent;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport.Sessions;

/// <summary>
/// Bounds how many simultaneous SSH/SFTP sessions CalvaNix opens to one host. A shared host
/// often allows few concurrent connections per account; over-subscribing turns every
/// connection into a rejection instead of four slow connections.
/// </summary>
public sealed class ConnectionPool
{
    public static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(90);

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _slots
        = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _waiting = new(StringComparer.Ordinal);

    public ConnectionPool(int maxPerHost = TransportLimits.MaxConnectionsPerHost)
    {
        // Values outside 1 to 4 are clamped; 0 would otherwise create a semaphore that never
        // admits anyone.
        MaxPerHost = Math.Clamp(maxPerHost, 1, TransportLimits.MaxConnectionsPerHost);
    }

    public int MaxPerHost { get; }

    /// <summary>
    /// Host is lower-cased so "Example.com" and "example.com" share one set of slots; port stays
    /// part of the key.
    /// </summary>
    public static string KeyFor(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    /// <summary>Waits for a free slot for the host. The returned lease must be disposed.</summary>
    public async Task<ConnectionLease> AcquireAsync(string host, int port, CancellationToken cancellationToken)
    {
        var key = KeyFor(host, port);
        // One semaphore per key, created on first use and never removed, so every lease for a key
        // releases into the same instance.
        var slot = _slots.GetOrAdd(key, _ => new SemaphoreSlim(MaxPerHost, MaxPerHost));

        // The waiting count rises before waiting and drops in finally, so a timeout or
        // cancellation still decrements it.
        _waiting.AddOrUpdate(key, 1, (_, n) => n + 1);
        try
        {
            var acquired = await slot.WaitAsync(AcquireTimeout, cancellationToken).ConfigureAwait(false);
            // A timeout after 90 seconds surfaces as a TransportException; a cancellation throws
            // from WaitAsync before this check.
            if (!acquired)
            {
                throw new TransportException(
                    $"All {MaxPerHost} connections to {host} are in use; close a session or wait for a transfer to finish.");
            }
        }
        finally
        {
            _waiting.AddOrUpdate(key, 0, (_, n) => n - 1);
        }

        return new ConnectionLease(key, slot);
    }

    /// <summary>Takes a slot immediately, or returns <c>false</c> when the host is at capacity.</summary>
    public bool TryAcquire(string host, int port, out ConnectionLease? lease)
    {
        var key = KeyFor(host, port);
        var slot = _slots.GetOrAdd(key, _ => new SemaphoreSlim(MaxPerHost, MaxPerHost));
        if (slot.Wait(0))
        {
            lease = new ConnectionLease(key, slot);
            return true;
        }

        lease = null;
        return false;
    }

    /// <summary>Sessions currently holding a lease against the host.</summary>
    public int ActiveCount(string host, int port)
    {
        _ = _slots.TryGetValue(KeyFor(host, port), out var slot);
        // Derived from free slots, e.g. MaxPerHost 4 with CurrentCount 1 gives 3 active; a host
        // never acquired reports 0.
        return slot is null ? 0 : MaxPerHost - slot.CurrentCount;
    }

    /// <summary>Callers currently waiting for a lease against the host.</summary>
    public int WaitingCount(string host, int port)
    {
        _ = _waiting.TryGetValue(KeyFor(host, port), out var count);
        return count;
    }
}

/// <summary>Releases a pooled connection slot exactly once.</summary>
public sealed class ConnectionLease : IDisposable
{
    private SemaphoreSlim? _slot;

    internal ConnectionLease(string key, SemaphoreSlim slot)
    {
        Key = key;
        _slot = slot;
    }

    public string Key { get; }
    public bool IsReleased => _slot is null;

    public void Dispose()
    {
        // Exchange makes Dispose idempotent and thread-safe: only the first call gets the
        // semaphore and releases it, so a double dispose cannot over-release.
        var slot = Interlocked.Exchange(ref _slot, null);
        slot?.Release();
    }
}
