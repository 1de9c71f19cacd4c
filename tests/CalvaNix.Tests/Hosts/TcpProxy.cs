/*
 * Relays loopback TCP connections to a target port and can cut them all at once. The constructor
 * starts the listener and a background accept loop. Each accepted client gets its own connection
 * to the target and one pump per direction. Both sockets of every pair go into a shared bag, which
 * DropAll and Dispose drain and close.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace CalvaNix.Tests.Hosts;

/// <summary>A loopback TCP relay to a server whose connections can be cut at will, as a dropped network would.</summary>
public sealed class TcpProxy : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; Port reads the chosen one back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentBag<TcpClient> _open = [];

    public TcpProxy(int target)
    {
        _listener.Start();
        // The loop runs in the background, and Stop in Dispose ends it by making the pending
        // accept throw.
        _ = AcceptAsync(target);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// TryTake empties the bag, so each socket is closed once; the pumps then see the closed stream
    /// and close the peer.
    /// </summary>
    public void DropAll()
    {
        while (_open.TryTake(out var client)) client.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        DropAll();
    }

    private async Task AcceptAsync(int target)
    {
        while (true)
        {
            TcpClient client, server = new();
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            await server.ConnectAsync(IPAddress.Loopback, target);
            _open.Add(client);
            _open.Add(server);
            _ = PumpAsync(client, server);
            _ = PumpAsync(server, client);
        }
    }

    /// <summary>
    /// Whichever way the copy ends, the finally closes the other side, so closing one socket of a
    /// pair tears down both directions.
    /// </summary>
    private static async Task PumpAsync(TcpClient from, TcpClient to)
    {
        try { await from.GetStream().CopyToAsync(to.GetStream()); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        finally { to.Close(); }
    }
}
